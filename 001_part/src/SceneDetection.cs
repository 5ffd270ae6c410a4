using System.Collections;
using PuzzleEQ;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Moves the player from the running session to another: the network is shut down, then the player connects as a
/// client with the mode (the lobby's port, or the shop's for SHOP, or the game server's port the lobby drops it with).
/// </summary>
public class SceneDetection : MonoBehaviour
{
    // SINGLETON
    public static SceneDetection SharedInstance;
    public static SceneDetection Singleton { get { return SharedInstance; } }

    private void Awake()
    {
        SharedInstance = this;
    }

    private void Start()
    {
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnect;
    }

    /// <summary>
    /// Dropped by the lobby with a game server's port, the player connects there with its mode.
    /// </summary>
    private void OnClientDisconnect(ulong clientId)
    {
        if (ushort.TryParse(NetworkManager.Singleton.DisconnectReason, out ushort port))
        {
            StartCoroutine(Connect(SetupUI.Singleton.mode, port));
        }
    }

    public void Shutdown(GameManager.Mode mode)
    {
        NetworkManager.Singleton.Shutdown();
        StartCoroutine(Connect(mode));
    }

    private IEnumerator Connect(GameManager.Mode mode, ushort port = 0)
    {
        while (NetworkManager.Singleton.ShutdownInProgress)
        {
            yield return null;
        }

        // a game server's port stands in for the lobby's for this connection only
        ushort lobbyPort = SetupUI.Singleton.lobbyPort;
        SetupUI.Singleton.lobbyPort = port == 0 ? lobbyPort : port;
        SetupUI.Singleton.StartClient(mode);
        SetupUI.Singleton.lobbyPort = lobbyPort;
    }
}
