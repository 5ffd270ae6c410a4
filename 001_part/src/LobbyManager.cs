using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using Net.Helpers;
using Net.Shared;
using PuzzleEQ;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// The lobby: clients queue by the mode they asked for, and a full queue gets a game server of its own, where its
/// players are handed on.
/// </summary>
public class LobbyManager : MonoBehaviour
{
    // SINGLETON
    public static LobbyManager SharedInstance;
    public static LobbyManager Singleton { get { return SharedInstance; } }

    /// <summary>
    /// The client that entered the lobby last.
    /// </summary>
    public ulong serverClientId;

    private readonly Dictionary<ulong, GameManager.Mode> requests = new Dictionary<ulong, GameManager.Mode>();
    private readonly List<PlayerQueue> queues = new List<PlayerQueue>();
    private ushort nextServerPort;

    private void Awake()
    {
        SharedInstance = this;
    }

    private void Start()
    {
        NetworkManager.Singleton.OnClientDisconnectCallback += LeaveQueue;
    }

    private void OnDestroy()
    {
        NetworkManager.Singleton.OnClientDisconnectCallback -= LeaveQueue;
    }

    /// <summary>
    /// Notes the mode a connecting client asks for; it queues once it has entered the lobby.
    /// </summary>
    public void AddPlayerToQueue(ulong clientId, GameManager.Mode mode)
    {
        requests[clientId] = mode;
    }

    /// <summary>
    /// Queues the client by its mode; a queue with its players is given a game server and emptied.
    /// </summary>
    public void EnterLobby(ulong clientId)
    {
        if (!requests.TryGetValue(clientId, out GameManager.Mode mode))
        {
            return;
        }

        serverClientId = clientId;
        requests.Remove(clientId);
        PlayerQueue queue = queues.Find(x => x.mode == mode);
        if (queue == null)
        {
            // as SetupUI.InitializeGameMode sets the players of the battle modes
            queue = new PlayerQueue { mode = mode, playersPerMatch = (int)(mode == GameManager.Mode.BATTLE ? GameManager.PlayersPerMatch.TWO_PLAYER : GameManager.PlayersPerMatch.THREE_PLAYER) };
            queues.Add(queue);
        }

        queue.clientIds.Add(clientId);
        if (!queue.isFull)
        {
            return;
        }

        if (nextServerPort == 0)
        {
            nextServerPort = (ushort)(SetupUI.Singleton.lobbyPort + 1);
        }

        Debug.Log($"Starting a {mode} server on port {nextServerPort} for {queue.clientIds.Count} players");
        ServerLauncher.Start(SetupUI.Singleton.serverExePath, nextServerPort, queue.playersPerMatch, mode, SetupUI.Singleton.serverAccessKey);
        StartCoroutine(HandOn(new List<ulong>(queue.clientIds), nextServerPort++));
        queue.clientIds.Clear();
    }

    /// <summary>
    /// A client that leaves the lobby leaves its queue.
    /// </summary>
    private void LeaveQueue(ulong clientId)
    {
        requests.Remove(clientId);
        queues.ForEach(x => x.clientIds.Remove(clientId));
    }

    /// <summary>
    /// Once the game server listens, the lobby drops its players with the server's port as the reason; they connect there.
    /// </summary>
    private IEnumerator HandOn(List<ulong> clientIds, ushort port)
    {
        while (!Listening(port))
        {
            yield return new WaitForSeconds(0.5f);
        }

        foreach (ulong clientId in clientIds)
        {
            NetworkManager.Singleton.DisconnectClient(clientId, port.ToString());
        }
    }

    private static bool Listening(ushort port)
    {
        try
        {
            new TcpClient("127.0.0.1", port).Dispose();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
