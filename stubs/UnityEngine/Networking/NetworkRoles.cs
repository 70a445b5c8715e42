// Stand-in for UNet's NetworkServer and NetworkClient (the engine can't be had here): one process is the host, server and client at once.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // True on the host; a test plays a client by StandIn.Net.SetRoles(false, true).
        public static bool active { get; internal set; } = true;
    }

    public class NetworkClient
    {
        public static bool active { get; internal set; } = true;
    }
}
