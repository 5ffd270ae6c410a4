using System.Collections.Generic;
using Net.Helpers;
using Net.Shared;
using PuzzleEQ;
using UnityEngine;

/// <summary>
/// The lobby: clients queue by the mode they asked for, and a full queue gets a game server of its own.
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
            queue = new PlayerQueue { mode = mode, playersPerMatch = mode == GameManager.Mode.BATTLE ? 2 : 3 };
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
        ServerLauncher.Start(SetupUI.Singleton.serverExePath, nextServerPort++, queue.playersPerMatch, mode, SetupUI.Singleton.serverAccessKey);
        queue.clientIds.Clear();
    }
}
