using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// The matches being played: making one for its puzzlers, agents to fill places, and ending one.
/// </summary>
public class MatchManager : MonoBehaviour
{
    // SINGLETON
    public static MatchManager SharedInstance;
    public static MatchManager Singleton { get { return SharedInstance; } }

    public List<Match> matches = new List<Match>();

    private void Awake()
    {
        SharedInstance = this;
    }

    /// <summary>
    /// Puts the puzzlers in a new match, scores it and loads its configuration, which then loads its level.
    /// </summary>
    public Match CreateMatch(List<PooledObject> puzzlers)
    {
        Match match = new Match();
        matches.Add(match);

        foreach (PooledObject puzzler in puzzlers)
        {
            puzzler.matchId = match.matchId;
            Puzzlers puzzlerComponent = puzzler.networkObject.GetComponent<Puzzlers>();
            puzzlerComponent.matchId.Value = match.matchId;
            puzzlerComponent.playerObject.GetComponent<PuzzlerController>().matchId = match.matchId;
        }

        ScoreManager.Singleton.InitScoreboard(match);
        WebMaster.Singleton.LoadGameConfigurations(match, SetupUI.Singleton.prefabLimit);
        return match;
    }

    /// <summary>
    /// An agent from the pool, spawned on the server.
    /// </summary>
    public PooledObject SpawnAgent()
    {
        NetworkObject agent = ObjectPool.Singleton.GetNetworkObject("Players");
        agent.GetComponent<Puzzlers>().isAgent = true;
        agent.Spawn();

        PooledObject pooledObject = new PooledObject
        {
            prefabId = "Players",
            clientId = NetworkManager.Singleton.LocalClientId,
            type = PoolObjectTypes.Agent,
            networkObject = agent,
            ownerId = agent.NetworkObjectId,
            spawned = true
        };
        LevelManager.Singleton.AddPooledObject(pooledObject);
        return pooledObject;
    }

    /// <summary>
    /// Takes the client's player out of its match; a match left with no player ends.
    /// </summary>
    public void DisconnectFromMatch(ulong clientId)
    {
        PooledObject player = LevelManager.Singleton.pooledObjects.Find(x => x.type == PoolObjectTypes.Player && x.clientId == clientId);
        if (player == null)
        {
            return;
        }

        LevelManager.Singleton.RemovePooledObject(player);
        Match match = matches.Find(x => x.matchId == player.matchId);
        if (match != null && !LevelManager.Singleton.pooledObjects.Exists(x => x.type == PoolObjectTypes.Player && x.matchId == match.matchId))
        {
            EndMatch(match);
        }
    }

    /// <summary>
    /// Despawns the match's puzzles (their pieces go with them) and agents, and forgets its scores.
    /// </summary>
    public void EndMatch(Match match)
    {
        foreach (PooledObject pooledObject in LevelManager.Singleton.pooledObjects.FindAll(x => x.matchId == match.matchId && x.type != PoolObjectTypes.Player))
        {
            if (pooledObject.networkObject.IsSpawned)
            {
                pooledObject.networkObject.Despawn(true);
            }
            LevelManager.Singleton.RemovePooledObject(pooledObject);
        }

        ScoreManager.Singleton.RemoveScoreboard(match.matchId);
        matches.Remove(match);
    }
}
