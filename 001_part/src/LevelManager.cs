using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PuzzleEQ;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Runs a scene's levels: the bookkeeping of the pooled objects, match making, a puzzle for each puzzler of a
/// match, and the next level once a puzzle has all its pieces in position.
/// </summary>
public class LevelManager : NetworkBehaviour
{
    // SINGLETON
    public static LevelManager SharedInstance;
    public static LevelManager Singleton { get { return SharedInstance; } }

    public List<PooledObject> pooledObjects = new List<PooledObject>();
    public GameObject puzzleEnvironment;
    public PuzzScriptable puzzlePoints;
    public AudioManager audioManager;
    [HideInInspector]
    public bool episodeComplete;
    [HideInInspector]
    public PuzzleAudioInformation audioInformation = new PuzzleAudioInformation();

    public GameManager.Mode mode { get { return SetupUI.Singleton.mode; } }
    public int serverPvP { get { return (int)SetupUI.Singleton.serverPvP; } }

    /// <summary>
    /// The local player's canvas actions.
    /// </summary>
    public CanvasActions canvasActions
    {
        get { return NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().GetComponent<Puzzlers>().canvasActions; }
    }

    private bool agentsPending;

    private void Awake()
    {
        SharedInstance = this;

        // the player outlives the scene: a new game plays at once, though the last one was left paused
        if (SceneManager.GetActiveScene().name == "Host" && GameManager.gameState == GameManager.GameStates.Paused)
        {
            canvasActions.ClosePauseMenu();
            GameManager.gameState = GameManager.GameStates.Playing;
        }
    }

    private void Start()
    {
        switch (SceneManager.GetActiveScene().name)
        {
            case "Host":
                NetworkObject player = NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject();
                AddPooledObject(new PooledObject
                {
                    prefabId = "Players",
                    clientId = player.OwnerClientId,
                    type = PoolObjectTypes.Player,
                    networkObject = player,
                    ownerId = player.NetworkObjectId,
                    spawned = true
                });
                DetectMatchMaking(true);
                break;
            case "Trainee":
                foreach (Puzzlers agent in FindObjectsOfType<Puzzlers>().Where(x => x.isAgent))
                {
                    AddPooledObject(new PooledObject
                    {
                        prefabId = "Players",
                        type = PoolObjectTypes.Agent,
                        networkObject = agent.NetworkObject,
                        ownerId = agent.NetworkObjectId,
                        spawned = true
                    });
                }
                break;
        }
    }

    /// <summary>
    /// A puzzle with all its pieces in position ends its episode when training, else its level moves on.
    /// </summary>
    private void Update()
    {
        if (!IsServer)
        {
            return;
        }

        foreach (PooledObject pooledObject in pooledObjects.FindAll(x => x.type == PoolObjectTypes.Puzzle && x.networkObject.IsSpawned))
        {
            Puzzle puzzle = pooledObject.networkObject.GetComponent<Puzzle>();
            if (!puzzle.allPiecesInPosition.Value)
            {
                continue;
            }

            if (GameManager.trainingMode != GameManager.TrainingMode.DISABLED)
            {
                episodeComplete = true;
                continue;
            }

            audioManager.PlayAudioSource(audioInformation.levelComplete);
            NextLevel(pooledObject.ownerId);
        }
    }

    private void OnDestroy()
    {
        // the level's puzzles, pieces and agents go with the scene
        foreach (PooledObject pooledObject in pooledObjects.FindAll(x => x.type != PoolObjectTypes.Player && x.networkObject != null))
        {
            if (pooledObject.networkObject.IsSpawned)
            {
                pooledObject.networkObject.Despawn(true);
            }
        }
    }

    public void AddPooledObject(PooledObject pooledObject)
    {
        if (!pooledObjects.Exists(x => x == pooledObject || (pooledObject.networkObject != null && x.networkObject == pooledObject.networkObject)))
        {
            pooledObjects.Add(pooledObject);
        }
    }

    public void RemovePooledObject(PooledObject pooledObject)
    {
        pooledObjects.RemoveAll(x => x == pooledObject || (pooledObject.networkObject != null && x.networkObject == pooledObject.networkObject));
    }

    public void SpawnedPooledObject(ulong networkObjectId, bool spawned)
    {
        PooledObject pooledObject = pooledObjects.Find(x => x.networkObject != null && x.networkObject.NetworkObjectId == networkObjectId);
        if (pooledObject != null)
        {
            pooledObject.spawned = spawned;
        }
    }

    public Puzzle GetPuzzle(FixedString64Bytes matchId, ulong ownerId)
    {
        PooledObject pooledObject = pooledObjects.Find(x => x.type == PoolObjectTypes.Puzzle && x.matchId == matchId.Value && x.ownerId == ownerId);
        return pooledObject == null ? null : pooledObject.networkObject.GetComponent<Puzzle>();
    }

    public Puzzle GetPuzzle(FixedString64Bytes matchId, ulong ownerId, FixedString32Bytes puzzlePrefabId)
    {
        Puzzle puzzle = GetPuzzle(matchId, ownerId);
        return puzzle != null && puzzle.puzzlePrefabId.Value == puzzlePrefabId ? puzzle : null;
    }

    /// <summary>
    /// Targets the clients of a match's players.
    /// </summary>
    public ClientRpcParams GetClientRpcParams(string matchId)
    {
        ClientRpcParams clientRpcParams = new ClientRpcParams();
        clientRpcParams.Send.TargetClientIds = pooledObjects.FindAll(x => x.matchId == matchId && x.type == PoolObjectTypes.Player).Select(x => x.clientId).ToArray();
        return clientRpcParams;
    }

    /// <summary>
    /// Makes a match of the players waiting for one: at once when forced (the host's player), else once a match's
    /// players are there. With useAgents, agents take the places still free, unforced after the player detection timeout.
    /// </summary>
    public void DetectMatchMaking(bool force)
    {
        int playersPerMatch = Mathf.Clamp((int)SetupUI.Singleton.playersPerMatch, (int)GameManager.PlayersPerMatch.ONE_PLAYER, (int)GameManager.PlayersPerMatch.FIVE_PLAYER);
        List<PooledObject> waiting = pooledObjects.FindAll(x => x.type == PoolObjectTypes.Player && string.IsNullOrEmpty(x.matchId) && x.networkObject != null);

        if (waiting.Count == 0)
        {
            return;
        }

        if (waiting.Count >= playersPerMatch || force)
        {
            List<PooledObject> puzzlers = waiting.Take(playersPerMatch).ToList();
            if (SetupUI.Singleton.useAgents)
            {
                while (puzzlers.Count < playersPerMatch)
                {
                    puzzlers.Add(MatchManager.Singleton.SpawnAgent());
                }
            }
            MatchManager.Singleton.CreateMatch(puzzlers);
            DetectMatchMaking(force);
            return;
        }

        if (SetupUI.Singleton.useAgents && !agentsPending)
        {
            agentsPending = true;
            StartCoroutine(FillWithAgents(SetupUI.Singleton.playerDetectionTimeout));
        }
    }

    private IEnumerator FillWithAgents(float wait)
    {
        yield return new WaitForSeconds(wait);
        agentsPending = false;
        DetectMatchMaking(true);
    }

    /// <summary>
    /// Spawns a puzzle for each puzzler of the match, with the configuration, from its first scene and puzzle.
    /// </summary>
    public void LoadLevel(PuzzleConfiguration configuration, Match match)
    {
        audioInformation = configuration.audioConfiguration ?? new PuzzleAudioInformation();
        string compressed = SecurityManager.Singleton.Compress(JsonUtility.ToJson(configuration));
        int counter = 0;

        foreach (PooledObject puzzler in pooledObjects.FindAll(x => x.matchId == match.matchId && (x.type == PoolObjectTypes.Player || x.type == PoolObjectTypes.Agent)))
        {
            SpawnPuzzle(compressed, configuration, match.matchId, puzzler, 0, 0, counter++);
        }
    }

    private void SpawnPuzzle(string compressed, PuzzleConfiguration configuration, string matchId, PooledObject puzzler, int sceneIndex, int puzzleIndex, int counter)
    {
        NetworkObject networkObject = ObjectPool.Singleton.GetNetworkObject("Puzzle");
        if (puzzleEnvironment != null)
        {
            networkObject.transform.parent = puzzleEnvironment.transform;
        }

        Puzzle puzzle = networkObject.GetComponent<Puzzle>();
        puzzle.configuration.Value = compressed;
        puzzle.matchId.Value = matchId;
        puzzle.puzzleOwnerId.Value = puzzler.ownerId;
        puzzle.currentSceneIndex.Value = sceneIndex;
        puzzle.currentPuzzleIndex.Value = puzzleIndex;
        puzzle.puzzlePrefabId.Value = configuration.sceneInformation[sceneIndex].puzzles[puzzleIndex].puzzlePrefabId;
        puzzle.mode.Value = mode;
        puzzle.counter.Value = counter;

        AddPooledObject(new PooledObject
        {
            prefabId = "Puzzle",
            networkObject = networkObject,
            type = PoolObjectTypes.Puzzle,
            ownerId = puzzler.ownerId,
            clientId = puzzler.clientId,
            matchId = matchId
        });

        networkObject.Spawn();
        puzzle.isActivated.Value = true;
    }

    /// <summary>
    /// The owner's next puzzle: the one after its current puzzle in the configuration, round again after the last
    /// (in piece training the current one again).
    /// An owner without a puzzle gets its match made, or its match's configuration loaded again.
    /// </summary>
    public void NextLevel(ulong ownerId)
    {
        episodeComplete = false;
        PooledObject current = pooledObjects.Find(x => x.type == PoolObjectTypes.Puzzle && x.ownerId == ownerId);

        if (current == null)
        {
            PooledObject puzzler = pooledObjects.Find(x => x.ownerId == ownerId && (x.type == PoolObjectTypes.Player || x.type == PoolObjectTypes.Agent));
            Match match = MatchManager.Singleton.matches.Find(x => x.matchId == puzzler.matchId);
            if (match == null)
            {
                MatchManager.Singleton.CreateMatch(new List<PooledObject> { puzzler });
            }
            else
            {
                WebMaster.Singleton.LoadGameConfigurations(match, SetupUI.Singleton.prefabLimit);
            }
            return;
        }

        Puzzle puzzle = current.networkObject.GetComponent<Puzzle>();
        PuzzleConfiguration configuration = puzzle.puzzleConfiguration;
        string compressed = puzzle.configuration.Value.ToString();
        int sceneIndex = puzzle.currentSceneIndex.Value;
        // piece training plays again the puzzle that holds the training piece
        bool pieceTraining = GameManager.trainingMode == GameManager.TrainingMode.PUZZLEPIECE;
        int puzzleIndex = puzzle.currentPuzzleIndex.Value + (pieceTraining ? 0 : 1);
        int counter = puzzle.counter.Value;
        string matchId = current.matchId;

        if (puzzleIndex >= configuration.sceneInformation[sceneIndex].puzzles.Count)
        {
            puzzleIndex = 0;
            sceneIndex = (sceneIndex + 1) % configuration.sceneInformation.Count;
        }

        PooledObject owner = pooledObjects.Find(x => x.ownerId == ownerId && (x.type == PoolObjectTypes.Player || x.type == PoolObjectTypes.Agent));
        current.networkObject.Despawn(true);
        RemovePooledObject(current);
        if (pieceTraining)
        {
            // the episode begins with the training piece held anew, from the drop position, once the new puzzle's
            // selector runs
            PuzzlePieceSelectors selectors = owner.networkObject.GetComponent<PuzzlePieceSelectors>();
            selectors.StopAllCoroutines();
            selectors.puzzlePiece = null;
            selectors.puzzlePiecePosition = Vector3.zero;
            owner.networkObject.GetComponent<Puzzlers>().playerObject.GetComponent<PuzzlerController>().puzzlePiece = null;
        }
        SpawnPuzzle(compressed, configuration, matchId, owner, sceneIndex, puzzleIndex, counter);
    }

    /// <summary>
    /// Leaves the game for the menu; the scene's level objects go with it.
    /// </summary>
    public void ExitGame(string matchId = null)
    {
        Match match = MatchManager.Singleton.matches.Find(x => x.matchId == matchId);
        if (match != null)
        {
            MatchManager.Singleton.EndMatch(match);
        }

        SetupUI.Singleton.LoadScene(SceneToLoad.Menu, LoadSceneMode.Single);
    }

    public void DisconnectClient(ulong clientId)
    {
        NetworkManager.Singleton.DisconnectClient(clientId);
    }

    /// <summary>
    /// Removes a client's queue position and its player from the level.
    /// </summary>
    public void RemovePlayerFromQueue(ulong clientId)
    {
        SetupUI.Singleton.queuePositions.RemoveAll(x => x.clientId == clientId);
        pooledObjects.RemoveAll(x => x.type == PoolObjectTypes.Player && x.clientId == clientId);
    }

    public void DisplayCanvasMessage(string message, CanvasMessageType canvasMessageType)
    {
        try
        {
            switch (canvasMessageType)
            {
                case CanvasMessageType.ACTION:
                    canvasActions.canvasActionText.SetText(message);
                    break;
            }
        }
        catch (System.NullReferenceException)
        {
            // no local player to show it to
        }
    }

    public void SetCursorLock(CursorLockMode cursorLockMode, bool hasFocus = true)
    {
        Cursor.lockState = hasFocus ? cursorLockMode : CursorLockMode.None;
    }

    public void OpenShopMenu()
    {
        canvasActions.OpenShopMenu();
    }
}
