// The stand-in's own control of UNet's roles, authority and sync (no part of the engine): tests play a client and mirror one behaviour into another.
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    public static class Net
    {
        /// <summary>Sets NetworkServer.active and NetworkClient.active (both true by default: the host).</summary>
        public static void SetRoles(bool server, bool client)
        {
            NetworkServer.active = server;
            NetworkClient.active = client;
        }

        /// <summary>Marks the object as the local client's player object (isLocalPlayer), as the player controller does.</summary>
        public static void SetLocalPlayer(GameObject player, bool isLocalPlayer) => Identity(player).localPlayer = isLocalPlayer;

        /// <summary>Gives the local client authority over the object (a player's body), or hands it back to the server.</summary>
        public static void SetClientAuthority(GameObject go, bool clientAuthority) => Identity(go).clientAuthority = clientAuthority;

        /// <summary>The live object with that net id, or null.</summary>
        public static GameObject Find(uint netId)
        {
            var identity = NetworkIdentity.Find(netId);
            return identity ? identity.gameObject : null;
        }

        /// <summary>
        /// One sync, as if sent over a wire: from.OnSerialize into a writer, its bytes through a reader into to.OnDeserialize;
        /// then from's dirty bits are cleared. Bytes left unread are logged as an error. Returns what OnSerialize returned.
        /// </summary>
        public static bool Mirror(NetworkBehaviour from, NetworkBehaviour to, bool initialState)
        {
            var writer = new NetworkWriter();
            bool changed = from.OnSerialize(writer, initialState);
            from.ClearAllDirtyBits();
            var reader = new NetworkReader(writer.ToArray());
            to.OnDeserialize(reader, initialState);
            if (reader.Position != reader.Length)
                Debug.LogError("StandIn.Net.Mirror: " + to.GetType().Name + ".OnDeserialize read " + reader.Position + " of " + reader.Length + " bytes");
            return changed;
        }

        private static NetworkIdentity Identity(GameObject go) => go.GetComponent<NetworkIdentity>() ?? go.AddComponent<NetworkIdentity>();
    }
}
