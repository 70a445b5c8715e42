// Stand-in for UNet's NetworkBehaviour (the engine can't be had here): roles, net id, dirty bits and the OnSerialize/OnDeserialize pair that StandIn.Net.Mirror drives.
using System;

namespace UnityEngine.Networking
{
    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] internal uint dirtyBits;

        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();

        public NetworkInstanceId netId
        {
            get { var identity = netIdentity; return identity ? identity.netId : NetworkInstanceId.Invalid; }
        }

        public bool isServer { get { var identity = netIdentity; return identity && identity.isServer; } }
        public bool isClient { get { var identity = netIdentity; return identity && identity.isClient; } }
        public bool hasAuthority { get { var identity = netIdentity; return identity && identity.hasAuthority; } }
        public bool isLocalPlayer { get { var identity = netIdentity; return identity && identity.isLocalPlayer; } }

        protected uint syncVarDirtyBits => dirtyBits;

        public void SetDirtyBit(uint dirtyBit) => dirtyBits |= dirtyBit;

        public void ClearAllDirtyBits() => dirtyBits = 0u;

        // Nothing is sent over a wire here: StandIn.Net.Mirror hands the bytes from one behaviour to another.
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;

        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }
}
