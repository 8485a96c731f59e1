// Stand-in for Unity Netcode's NetworkManager: which side this process runs as, with no transport.
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager Singleton { get; private set; }

    public bool IsServer { get; private set; }

    public bool StartHost() => SetRole(true);

    public bool StartClient() => SetRole(false);

    private bool SetRole(bool server)
    {
        Singleton = this;
        IsServer = server;
        return true;
    }
}
