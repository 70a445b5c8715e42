// Stand-in for UNet's NetworkIdentity and NetworkInstanceId (the engine can't be had here): a live object's net id, lookup by id, authority on the one-process host.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        // 0 is "no id": a prefab's identity, a null GameObject on the wire.
        public static readonly NetworkInstanceId Invalid = default;

        private readonly uint value;

        public NetworkInstanceId(uint value) { this.value = value; }

        public uint Value => value;

        public bool Equals(NetworkInstanceId other) => value == other.value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;
        public override string ToString() => value.ToString();
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        private static uint lastId;
        private static readonly Dictionary<uint, NetworkIdentity> live = new Dictionary<uint, NetworkIdentity>();

        [NonSerialized] private NetworkInstanceId id;
        // Set through StandIn.Net: the local client owns this object (a player's body), or it is the local player's object.
        [NonSerialized] internal bool clientAuthority;
        [NonSerialized] internal bool localPlayer;

        // Given when the object becomes live (Awake, or the first read on a live object); a prefab has none.
        public NetworkInstanceId netId
        {
            get { AssignId(); return id; }
        }

        public bool isServer => NetworkServer.active && netId.Value != 0;
        public bool isClient => NetworkClient.active && netId.Value != 0;
        // The server has authority over everything but what a client was given; here that client is this process too.
        public bool hasAuthority => netId.Value != 0 && (clientAuthority ? NetworkClient.active : NetworkServer.active);
        public bool isLocalPlayer => localPlayer && NetworkClient.active && netId.Value != 0;

        private void Awake() => AssignId();

        private void OnDestroy()
        {
            if (id.Value != 0 && live.TryGetValue(id.Value, out var found) && ReferenceEquals(found, this)) live.Remove(id.Value);
        }

        private void AssignId()
        {
            if (id.Value != 0 || destroyed || gameObjectRef == null || gameObjectRef.destroyed) return;
            if (transform.root.gameObjectRef.isPrefab) return;
            id = new NetworkInstanceId(++lastId);
            live[id.Value] = this;
        }

        internal static NetworkIdentity Find(uint netId)
        {
            if (netId == 0 || !live.TryGetValue(netId, out var found)) return null;
            if (found) return found;
            live.Remove(netId);
            return null;
        }
    }
}
