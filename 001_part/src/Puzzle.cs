/*
 * Runs one networked puzzle board: on spawn it decodes its compressed JSON configuration, and on
 * the server it builds pooled puzzle-piece network objects for the owning puzzler (or for every
 * agent in training), decides by mode which pieces are movable, and records every piece in the
 * shared Match. It then requests a texture, which FillPuzzle applies to the owner's pieces before
 * building a shell and a local peek copy for each one. During play, ScorePuzzlePiece,
 * RemovePuzzlePiece and ResetPuzzlePiecePoint change the match's piece list, recompute the owner's
 * score for the match's clients and, in timed modes, restart a popper coroutine that knocks placed
 * pieces back out. A false-to-true change of isActivated makes the owner explode its unspawned
 * pieces. On despawn, every piece, shell and peek object is torn down and the server resets the
 * network variables so the pooled object can be reused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;
using PuzzleEQ;

/// <summary>
/// Unity adds a BoxCollider and a PuzzleAnimation automatically when this component is attached.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
[RequireComponent(typeof(PuzzleAnimation))]

public class Puzzle : NetworkBehaviour
{

    // reference to TextMeshPro objects
    public TextMeshPro scoreText;

    /// <summary>
    /// Only the server can write this value; every client can read it.
    /// </summary>
    public NetworkVariable<GameManager.Mode> mode = new NetworkVariable<GameManager.Mode>(GameManager.Mode.JIGSAW, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    [Header("Network Variables")]

    public NetworkVariable<FixedString32Bytes> puzzlePrefabId;
    /// <summary>
    /// InitializePuzzle compares this with each pooled entry's NetworkObjectId to find the owning
    /// puzzler, while the other lookups compare it with pooled ownerId values; DisablePuzzle resets
    /// it to 0.
    /// </summary>
    public NetworkVariable<ulong> puzzleOwnerId;

    public NetworkVariable<FixedString64Bytes> puzzleId;
    /// <summary>
    /// Key used to find this puzzle's Match in MatchManager and its scoreboard in ScoreManager.
    /// </summary>
    public NetworkVariable<FixedString64Bytes> matchId;
    /// <summary>
    /// Holds the compressed configuration text; puzzleConfiguration decompresses and parses it on
    /// first access.
    /// </summary>
    public NetworkVariable<FixedString4096Bytes> configuration;

    /// <summary>
    /// Slot in puzzlePositions used for this puzzle outside the battle modes.
    /// </summary>
    public NetworkVariable<int> counter = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Together with currentPuzzleIndex, selects the entry in sceneInformation[...].puzzles[...]
    /// that supplies the scriptable, the fill percentage and the texture URL.
    /// </summary>
    public NetworkVariable<int> currentSceneIndex = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> currentPuzzleIndex = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Once true, PopPuzzlePiece stops popping and CheckPuzzlePiecePositions returns early.
    /// </summary>
    public NetworkVariable<bool> allPiecesInPosition = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// A change from false to true runs DetectPuzzleActivation on each instance that is subscribed.
    /// </summary>
    public NetworkVariable<bool> isActivated = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Local flag, not synced; ScorePuzzlePiece sets it and DisablePuzzle clears it.
    /// </summary>
    public bool puzzleCompleted;

    public Transform cameraPosition;
    public Transform dropPosition;

    [Header("------------------")]
    public List<Vector3> puzzlePositions = new List<Vector3>();

    public Material highlightMaterial;
    /// <summary>
    /// Template material for the shells; each shell then gets its colour set on its own renderer's
    /// material.
    /// </summary>
    public Material shellMaterial;

    /// <summary>
    /// Parent of every shell that CreatePuzzlePieceShell creates; DisablePuzzle destroys its
    /// children.
    /// </summary>
    public GameObject puzzleShell;
    /// <summary>
    /// Parent of the peek copies; DisablePuzzle destroys its children as well.
    /// </summary>
    public GameObject peekShell;

    /// <summary>
    /// Seconds PuzzlePiecePopper waits before each pop. InitializePuzzle replaces these four values
    /// with the scriptable's values, and DisablePuzzle restores the Inspector values that Awake
    /// saved.
    /// </summary>
    public float popperSpeed = 5;
    public float popperSpeedIncrement = 0.1f;
    public float popperSpeedMin = 5;
    public float popperSpeedMax = 5;

    [Range(0, 5)]
    public float explosionWait = 1;

    /// <summary>
    /// Seconds Explode waits before it initializes the owner's puzzle-piece selectors.
    /// </summary>
    [Range(0, 5)]
    public float selectorWait = 3;

    [Range(12, 30)]
    public float pieceAddToNearClipPlane = 24;

    [Range(0, 10)]
    public float puzzlePercentage = 5;

    public Vector3 puzzlePieceOffset = new Vector3(0, 0, -0.05f);

    [SerializeField]
    public List<PuzzlePiece> puzzle = new List<PuzzlePiece>();

    public bool hasPuzzlePieceEnabled;
    bool isSelectable = true;

    int materialIndex = 1;

    /// <summary>
    /// Set by InitializePuzzle. CheckPuzzlePiecePositions, FillPuzzle, ActivatePuzzlePieces and
    /// DisablePuzzle all dereference it, so InitializePuzzle has to run before any of them.
    /// </summary>
    private PooledObject puzzleOwnerPooledObject;

    /// <summary>
    /// Tracks the popper coroutines so HandlePopperSpeed can stop them before it starts a
    /// replacement; PuzzlePiecePopper appends each successor it starts.
    /// </summary>
    private List<IEnumerator> puzzlePiecePopperCoroutines = new List<IEnumerator>();

    /// <summary>
    /// Scoring and the three-argument RemovePuzzlePiece take this lock around their reads and edits
    /// of match.puzzlePieces.
    /// </summary>
    private readonly object matchLock = new object();

    private PuzzleConfiguration _puzzleConfiguration;

    /// <summary>
    /// Parses on first access and keeps the result until DisablePuzzle clears it, so the
    /// configuration variable must be filled before anything reads this property.
    /// </summary>
    public PuzzleConfiguration puzzleConfiguration
    {
        get
        {
            if (_puzzleConfiguration == null)
            {
                _puzzleConfiguration = JsonUtility.FromJson<PuzzleConfiguration>(SecurityManager.Singleton.Decompress(configuration.Value.ToString()));
            }

            return _puzzleConfiguration;
        }
    }

    [Header("------------------")]
    private string _puzzlePrefabId;

    private float _popperSpeed;
    private float _popperSpeedIncrement;
    private float _popperSpeedMin;
    private float _popperSpeedMax;

    private bool materialUpdateIsRunning;
    private bool debugged;

    private int puzzlePieceAudioIndex;

    private ClientRpcParams clientRpcParams;

    private PuzzScriptable _puzzScriptable;

    /// <summary>
    /// Reloads the asset only when puzzlePrefabId has changed since the last access; the value of
    /// _puzzlePrefabId acts as the cache key. Resources.Load returns null when no asset exists at
    /// that path.
    /// </summary>
    public PuzzScriptable puzzScriptable
    {
        get
        {
            if (_puzzlePrefabId != puzzlePrefabId.Value.ToString())
            {
                _puzzScriptable = Resources.Load<PuzzScriptable>("GameObjects/Puzz/" + puzzlePrefabId.Value.ToString());
                _puzzlePrefabId = puzzlePrefabId.Value.ToString();
            }

            return _puzzScriptable;
        }
    }

    private ObjectPool networkObjectPool;

    private GameObject puzzleEnvironment;
    private IEnumerator puzzlePiecePopperCoroutine;

    private Texture2D puzzleTexture;

    private Camera mainCamera;

    private PuzzlerController _puzzlerController;

    /// <summary>
    /// Takes the controller from the owner's Puzzlers component, using the agent prefab or the
    /// player prefab depending on isAgent. It caches the first result it finds and returns null
    /// while puzzleOwnerPooledObject is still unset, because the NullReferenceException is caught.
    /// </summary>
    private PuzzlerController puzzlerController
    {
        get
        {
            try
            {
                if(_puzzlerController == null && puzzleOwnerPooledObject.networkObject.TryGetComponent(out Puzzlers puzzlers))
                {
                    if(puzzlers.isAgent)
                    {
                        _puzzlerController = puzzlers.agentPrefab.GetComponent<PuzzlerController>();
                    }
                    else
                    {
                        _puzzlerController = puzzlers.playerPrefab.GetComponent<PuzzlerController>();
                    }
                }

                return _puzzlerController;
            }
            catch (NullReferenceException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Saves the Inspector popper settings, because InitializePuzzle overwrites the public fields
    /// and DisablePuzzle needs the originals to restore them.
    /// </summary>
    private void Awake()
    {
        puzzleEnvironment = LevelManager.Singleton.puzzleEnvironment;
        _popperSpeed = popperSpeed;
        _popperSpeedIncrement = popperSpeedIncrement;
        _popperSpeedMin = popperSpeedMin;
        _popperSpeedMax = popperSpeedMax;
    }

    /// <summary>
    /// Only client instances take the main camera and decide, from the setup, whether the score
    /// text is shown.
    /// </summary>
    private void Start()
    {
        if(IsClient)
        {
            mainCamera = Camera.main;
            scoreText.enabled = SetupUI.Singleton.displayScore;
        }
    }

    /// <summary>
    /// RequireOwnership = false lets any client ask the server to hide this object from the given
    /// client.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void HidePuzzleServerRpc(ulong clientId)
    {
        GetComponent<NetworkObject>().NetworkHide(clientId);
    }

    /// <summary>
    /// For each piece defined in the scriptable, this takes a pooled network object, sets its
    /// network variables, renders it, adds it to puzzle, and registers a PooledObject under the
    /// ownerId argument. Each piece's own ownerId variable is set from puzzleOwnerId instead, so
    /// during training the two values can differ.
    /// </summary>
    public void CreatePuzzlePieces(
        ulong ownerId,
        PoolObjectTypes poolObjectType,
        FixedString64Bytes matchId,
        PuzzScriptable puzzScriptable
    )
    {

        foreach (PuzzPiece puzzlePiece in puzzScriptable.puzzle.puzzPieces)
        {

            // convert from vector3 to quaternion
            Quaternion rotation = Quaternion.Euler(puzzlePiece.rotation.x, puzzlePiece.rotation.y, puzzlePiece.rotation.z);
            Vector3 position = puzzlePiece.position;

            // Each iteration takes a separate object from the pool, so a puzzle with N defined
            // pieces uses N pooled objects per puzzler.
            NetworkObject networkObject = ObjectPool.Singleton.GetNetworkObject("Puzzle Piece");
            PuzzlePiece instantiatedPuzzlePiece = networkObject.gameObject.GetComponent<PuzzlePiece>();

            instantiatedPuzzlePiece.prefabId.Value = new(puzzlePiece.prefabId);
            instantiatedPuzzlePiece.startingPosition.Value = position;
            instantiatedPuzzlePiece.startingRotation.Value = rotation;
            instantiatedPuzzlePiece.startingScale.Value = puzzlePiece.scale;
            instantiatedPuzzlePiece.puzzleScale.Value = puzzScriptable.puzzle.puzzleScale;
            instantiatedPuzzlePiece.startRotationVector3.Value = puzzlePiece.rotation;
            instantiatedPuzzlePiece.puzzlePrefabId.Value = new(puzzScriptable.puzzle.prefabId);
            // The point value comes from LevelManager's point table, matched by prefabId. If no
            // entry has that prefabId, Find returns null and reading point throws.
            instantiatedPuzzlePiece.point.Value = LevelManager.Singleton.puzzlePoints.puzzle.puzzPieces.Find(x => x.prefabId.Equals(puzzlePiece.prefabId)).point;

            instantiatedPuzzlePiece.ownerId.Value = puzzleOwnerId.Value;
            instantiatedPuzzlePiece.matchId.Value = new(matchId.Value);

            instantiatedPuzzlePiece.Render();

            // add to puzzle
            if (!puzzle.Contains(instantiatedPuzzlePiece))
            {
                puzzle.Add(instantiatedPuzzlePiece);
            }

            // spawned starts as false. DetectPuzzleActivation later explodes only the entries
            // whose flag is still false.
            PooledObject pooledObject = new()
            {
                networkObject = networkObject,
                type = PoolObjectTypes.PuzzlePiece,
                prefabId = puzzlePiece.prefabId,
                ownerId = ownerId,
                matchId = matchId.Value,
                spawned = false,
            };

            // Registering the entry here is what lets the later FindAll queries by ownerId and
            // PuzzlePiece type reach these objects.
            LevelManager.Singleton.AddPooledObject(pooledObject);
        }

    }

    private void FixedUpdate()
    {
    }

    private void Update()
    {
    }

    /// <summary>
    /// Returns early when no piece has puzzlebox set, which includes an empty list, or when the
    /// flag is already true. Otherwise the flag becomes true only if no piece reports inPosition
    /// false. These variables can only be written by the server.
    /// </summary>
    public void CheckPuzzlePiecePositions()
    {
        if (puzzle.FirstOrDefault(x => x.puzzlebox.Value == true) == null || allPiecesInPosition.Value) return;

        allPiecesInPosition.Value = puzzle.FirstOrDefault(x => x.inPosition.Value == false) == null;

        // mark each of the owner's puzzles as having all its pieces in position
        if (allPiecesInPosition.Value && LevelManager.Singleton.pooledObjects.FindAll(x => x.ownerId == puzzleOwnerPooledObject.ownerId && x.type == PoolObjectTypes.Puzzle).Count > 0)
        {
            foreach (PooledObject pooledPuzzle in LevelManager.Singleton.pooledObjects.FindAll(x => x.ownerId == puzzleOwnerPooledObject.ownerId && x.type == PoolObjectTypes.Puzzle))
            {
                if (pooledPuzzle.networkObject.IsSpawned && pooledPuzzle.networkObject.GetComponent<Puzzle>().allPiecesInPosition.Value == false)
                {
                    pooledPuzzle.networkObject.GetComponent<Puzzle>().allPiecesInPosition.Value = true;
                }
            }
        }
    }

    /// <summary>
    /// Reruns InitializePuzzle on the clients named in clientRpcParams.
    /// </summary>
    [ClientRpc]
    private void InitializePuzzleClientRpc(ClientRpcParams clientRpcParams = default)
    {
        InitializePuzzle();
    }

    /// <summary>
    /// Both sides find the match, refresh the owner's score and resolve the owner's pooled entry.
    /// The server then builds and activates the pieces, while a client copies the owner's pooled
    /// pieces into its local Match. Finally a texture is requested for the owner.
    /// </summary>
    public void InitializePuzzle()
    {
        Match match = MatchManager.Singleton.matches.Find(x => x.matchId == matchId.Value);

        // Called before puzzleOwnerPooledObject is resolved; it only needs the match and the owner
        // id.
        UpdateClientScore(match, puzzleOwnerId.Value);

        puzzleOwnerPooledObject = LevelManager.Singleton.pooledObjects.Find(x => x.networkObject.NetworkObjectId == puzzleOwnerId.Value);

        if (IsServer)
        {

            // The same scene and puzzle indexes select the entry that CreatePuzzlePieceShell and
            // the texture lookup use.
            PuzzScriptable puzzleScriptable =
                puzzleConfiguration.sceneInformation[currentSceneIndex.Value]
                .puzzles[currentPuzzleIndex.Value]
                .puzzScriptable;

            // These overrides last until DisablePuzzle restores the saved Inspector values.
            popperSpeed = puzzleScriptable.puzzle.popperSpeed;
            popperSpeedIncrement = puzzleScriptable.puzzle.popperSpeedIncrement;
            popperSpeedMin = puzzleScriptable.puzzle.popperSpeedMin;
            popperSpeedMax = puzzleScriptable.puzzle.popperSpeedMax;

            // set the local scale of the Puzzle using puzzScriptable.puzzle.puzzleScale
            transform.localScale = puzzleScriptable.puzzle.puzzleScale;

            // get the puzzlers to make puzzle pieces for: the one that owns this puzzle, or every agent when training
            List<PooledObject> pooledObjects = new List<PooledObject>();

            if (SetupUI.Singleton.trainingMode == GameManager.TrainingMode.DISABLED)
            {
                // Picks the pooled entries that share the owner's ownerId and pool type.
                pooledObjects = LevelManager.Singleton.pooledObjects.FindAll(x => x.ownerId == puzzleOwnerPooledObject.ownerId && x.type == puzzleOwnerPooledObject.type);
            }
            else
            {
                pooledObjects = LevelManager.Singleton.pooledObjects.FindAll(x => x.type == PoolObjectTypes.Agent);
            }

            // get the percentage of the puzzle that should be filled
            float completeFillPercentage = (puzzleConfiguration.sceneInformation[currentSceneIndex.Value]
                .puzzles[currentPuzzleIndex.Value]
                .fillPercentage) * 10;

            foreach (PooledObject pooledObject in pooledObjects)
            {
                // Battle modes stack every puzzle at slot 0; the other modes use the slot held in
                // counter.
                switch(SetupUI.Singleton.mode)
                {
                    case GameManager.Mode.BATTLE:
                    case GameManager.Mode.BATTLE_JIGSAW:
                    transform.localPosition = puzzlePositions[0];
                    break;
                    default:
                    transform.localPosition = puzzlePositions[counter.Value];
                    break;
                }
                // Pieces are created for each selected puzzler, and all of them are added to this
                // puzzle's list.
                CreatePuzzlePieces(pooledObject.ownerId, pooledObject.type, matchId.Value, puzzleScriptable);

                // Activation runs once per owner id, so each puzzler's fill percentage is counted
                // over that puzzler's own pieces.
                ActivatePuzzlePieces(completeFillPercentage, pooledObject.ownerId);
            }

            // On a dedicated server, when the owner is an agent, the owner's Puzzle pool entry is
            // marked as spawned.
            if (!IsHost)
            {
                List<ulong> clientIds = new List<ulong>();

                switch(puzzleOwnerPooledObject.type)
                {
                    case PoolObjectTypes.Player:
                    break;
                    case PoolObjectTypes.Agent:
                    LevelManager.Singleton.pooledObjects.Find(x => x.ownerId == puzzleOwnerPooledObject.ownerId && x.type == PoolObjectTypes.Puzzle).spawned = true;
                    break;
                }
            }
        }
        else
        {
            // add puzzlePieces to the match
            foreach (PooledObject pooledObject in LevelManager.Singleton.pooledObjects.FindAll(x => x.ownerId == puzzleOwnerId.Value && x.type == PoolObjectTypes.PuzzlePiece))
            {
                PuzzlePiece puzzlePiece = pooledObject.networkObject.gameObject.GetComponent<PuzzlePiece>();

                // The client's copy of the Match gets one entry per owned piece, so
                // UpdateClientScore can sum points locally the same way the server does.
                match.puzzlePieces.Add(new MatchPuzzlePiece()
                {
                    ownerId = pooledObject.ownerId,
                    networkObjectId = pooledObject.networkObject.NetworkObjectId,
                    point = puzzlePiece.point.Value
                });
            }
        }

        // A server that is not also a client requests the fixed image under the setup's base URL
        // instead of the puzzle's texture, then returns. A NullReferenceException from the
        // singletons is swallowed.
        try
        {
            if (!IsClient)
            {
                WebMaster.Singleton.GetPuzzleTexture($"{SetupUI.Singleton.enigmaUrl}/assets/images/clear.png", matchId.Value, puzzleOwnerId.Value);
                return;
            }
        }
        catch (NullReferenceException e)
        {
            // do nothing
        }

        try
        {
            // Clients and hosts request the texture URL of the current scene and puzzle entry.
            PuzzleInformation puzzleInformation = puzzleConfiguration.sceneInformation[currentSceneIndex.Value]
                .puzzles[currentPuzzleIndex.Value];

            WebMaster.Singleton.GetPuzzleTexture(puzzleInformation.textureURL, matchId.Value, puzzleOwnerId.Value);
        }
        catch (NullReferenceException e)
        {
            // Logs the configuration object when the lookup fails.
            Debug.Log($"puzzleConfiguration is {puzzleConfiguration}");
        }
    }

    /// <summary>
    /// Reapplies the scale, stores the texture, then for each of the owner's pieces applies the
    /// texture, resets its position, activates it and builds a shell. Needs puzzleOwnerPooledObject
    /// from InitializePuzzle. A client then tells the server that this puzzle has spawned.
    /// </summary>
    public void FillPuzzle(Texture2D texture)
    {

        transform.localScale = puzzScriptable.puzzle.puzzleScale;
        puzzleTexture = texture;

        // update all pooled objects that are puzzle pieces
        foreach (PooledObject pooledObject in LevelManager.Singleton.pooledObjects.FindAll(x => x.ownerId == puzzleOwnerPooledObject.ownerId && x.type == PoolObjectTypes.PuzzlePiece))
        {
            pooledObject.networkObject.gameObject.GetComponent<PuzzlePiece>().UpdateTexture(puzzleTexture);
            pooledObject.networkObject.gameObject.GetComponent<PuzzlePiece>().ResetPosition();
            pooledObject.networkObject.gameObject.GetComponent<PuzzlePiece>().Activate(puzzleConfiguration);

            // create a shell for each puzzle piece
            switch (pooledObject.networkObject.gameObject.tag)
            {
                // Only objects tagged PuzzlePiece get a shell and a peek copy.
                case "PuzzlePiece":
                    CreatePuzzlePieceShell(
                        pooledObject.networkObject.gameObject.GetComponent<PuzzlePiece>(),
                        LayerMask.LayerToName(pooledObject.networkObject.gameObject.layer)
                    );
                    break;
            }
        }

        if (IsClient)
        {
            // The server records this puzzle's NetworkObjectId as spawned through LevelManager.
            AnnounceSpawnedServerRpc(NetworkObjectId);
        }
    }

    /// <summary>
    /// RequireOwnership = false lets a client that does not own this object make the announcement.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void AnnounceSpawnedServerRpc(ulong spawnedNetworkObjectId)
    {
        LevelManager.Singleton.SpawnedPooledObject(spawnedNetworkObjectId, true);
    }

    /// <summary>
    /// For each of the owner's pieces, this sets movability by mode, activates the piece, spawns it
    /// if needed and adds its point to the match. In NORMAL and the timed modes, pieces are enabled
    /// while the enabled share stays below the cutoff and under
    /// PuzzleSettings.maxPuzzlePiecesToEnable.
    /// </summary>
    private void ActivatePuzzlePieces(float completeFillPercentage, ulong ownerId)
    {

        Match match = MatchManager.Singleton.matches.Find(x => x.matchId == matchId.Value);

        // get pooled objects that are puzzle pieces and belong to the player that owns this puzzle
        // enable movable for the first few pooled objects
        int enabledObjects = 0;

        float fillPercentageUpdate = 0;

        List<PooledObject> pooledObjects = LevelManager.Singleton.pooledObjects.FindAll(x => x.ownerId == ownerId && x.type == PoolObjectTypes.PuzzlePiece);
        foreach (PooledObject pooledObject in pooledObjects)
        {
            // The share is measured before this piece is counted. With 10 pieces and a cutoff of
            // 50, the shares run 0, 10, 20, 30 and 40 for the first five pieces, which are
            // enabled; the sixth sees 50 and is left unmovable.
            fillPercentageUpdate = (((float)enabledObjects / pooledObjects.Count) * 100);

            PuzzlePiece puzzlePiece = pooledObject.networkObject.gameObject.GetComponent<PuzzlePiece>();

            switch(LevelManager.Singleton.mode)
            {
                // The jigsaw modes make every piece movable, whatever the percentage.
                case GameManager.Mode.JIGSAW:
                    case GameManager.Mode.BATTLE_JIGSAW:
                    puzzlePiece.movable.Value = true;
                    break;
                case GameManager.Mode.NORMAL:
                case GameManager.Mode.TIMED:
                    case GameManager.Mode.BATTLE_TIMED:
                if (fillPercentageUpdate < completeFillPercentage && enabledObjects < PuzzleSettings.maxPuzzlePiecesToEnable)
                {
                    puzzlePiece.movable.Value = true;
                    enabledObjects++;
                }
                break;
                default:

                                    // Instead of this piece, every other pooled piece in the level
                                    // whose name differs is made movable, and the count still goes
                                    // up by one.
                                    if (fillPercentageUpdate < completeFillPercentage && enabledObjects < PuzzleSettings.maxPuzzlePiecesToEnable)
                {
                    UpdatePuzzlePieceAttributes(puzzlePiece.gameObject.name);
                    enabledObjects++;
                }

                break;
            }
            

            puzzlePiece.Activate(puzzleConfiguration);

            if (!pooledObject.networkObject.IsSpawned)
            {
                // The visibility delegate returns false for every client, so the spawn is not sent
                // to any client when it happens.
                pooledObject.networkObject.CheckObjectVisibility = ((clientId) => { return false; });
                switch(puzzleOwnerPooledObject.type)
                {
                    case PoolObjectTypes.Player:
                    // A player's pieces are spawned with ownership given to that player's client;
                    // an agent's pieces are owned by the server.
                    pooledObject.networkObject.SpawnWithOwnership(puzzleOwnerPooledObject.clientId);
                    break;
                    case PoolObjectTypes.Agent:
                    pooledObject.networkObject.Spawn();
                    break;
                }
            }

            // Every piece gets a match entry with its point, whether or not it is movable.
            match.puzzlePieces.Add(new MatchPuzzlePiece()
            {
                ownerId = ownerId,
                networkObjectId = pooledObject.networkObject.NetworkObjectId,
                point = puzzlePiece.point.Value
            });
        }
    }

    /// <summary>
    /// Selection uses only the pooled type and the GameObject name; ownership is not checked.
    /// </summary>
    private void UpdatePuzzlePieceAttributes(string puzzlePieceName)
    {

        // get all pooled objects that are type PoolObjectType.PuzzlePiece and not belong to the player that owns this puzzle
        List<PooledObject> pooledObjects = LevelManager.Singleton.pooledObjects.FindAll(x => x.type == PoolObjectTypes.PuzzlePiece && x.networkObject.gameObject.name != puzzlePieceName);

        // update the movable property of the puzzle pieces in the pooled objects
        foreach (PooledObject pooledObject in pooledObjects)
        {
            pooledObject.networkObject.gameObject.GetComponent<PuzzlePiece>().movable.Value = true;
        }
    }

    /// <summary>
    /// Lets clients route a removal through the server, which holds the authoritative Match.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void RemovePuzzlePieceServerRpc(ulong ownerId, ulong networkObjectId)
    {
        RemovePuzzlePiece(ownerId, networkObjectId);
    }

    /// <summary>
    /// Removes the entry that matches both the owner and the network id, and does nothing when
    /// there is none. Unlike the three-argument overload, it changes neither the score nor the
    /// popper.
    /// </summary>
    public void RemovePuzzlePiece(ulong ownerId, ulong networkObjectId)
    {
        // find the match with the matchId
        Match match = MatchManager.Singleton.matches.Find(x => x.matchId == matchId.Value);

        // get the puzzle piece from the match.puzzlePieces where ownerId and networkObjectId belong to the puzzlePiece
        MatchPuzzlePiece matchPuzzlePiece = match.puzzlePieces.FindAll(x => x.ownerId == ownerId).Find(x => x.networkObjectId == networkObjectId);

        // remove the puzzle piece from the match
        if (matchPuzzlePiece != null)
        {
            match.puzzlePieces.Remove(matchPuzzlePiece);
        }
    }

    /// <summary>
    /// Only movable pieces are exploded and removed from the match, directly on the server or
    /// through an RPC from a client. The selector coroutine starts on the server for a server-owned
    /// puzzle, and on a client (including a host) for a client-owned one.
    /// </summary>
    public void Explode(List<PooledObject> pooledObjects)
    {
        // only explode puzzlePieces where movable property is true
        foreach (PooledObject pooledObject in pooledObjects.FindAll(x => x.networkObject.gameObject.GetComponent<PuzzlePiece>().movable.Value.Equals(true)))
        {
            pooledObject.networkObject.gameObject.GetComponent<PuzzlePiece>().Explode(-500);

            if (IsServer)
            {
                RemovePuzzlePiece(pooledObject.ownerId, pooledObject.networkObject.NetworkObjectId);
            }
            else
            {
                RemovePuzzlePieceServerRpc(pooledObject.ownerId, pooledObject.networkObject.NetworkObjectId);
            }
        }

        // start coroutine to
        // render the puzzlePieceSelectors after a delay for the client
        if( (IsServer && this.NetworkObject.IsOwnedByServer) || (IsClient && !this.NetworkObject.IsOwnedByServer))
        {
            StartCoroutine(EnablePuzzlePieceSelector(selectorWait));
        }
    }

    /// <summary>
    /// After the wait, initializes the owner's selectors for this match. Missing or null
    /// references, such as an owner destroyed during the wait, are swallowed.
    /// </summary>
    private IEnumerator EnablePuzzlePieceSelector(float wait)
    {
        yield return new WaitForSeconds(wait);

        try
        {
            if(puzzleOwnerPooledObject.networkObject.TryGetComponent(out PuzzlePieceSelectors puzzlePieceSelectors))
            {
                puzzlePieceSelectors.InitPuzzlePieceSelector(matchId.Value);
            }
        }
        catch (MissingReferenceException e)
        {
            // do nothing
        }
        catch(NullReferenceException e)
        {
            // do nothing
        }
    }

    /// <summary>
    /// Resets the owner's selectors; only MissingReferenceException is swallowed here.
    /// </summary>
    private void DisablePuzzlePieceSelector()
    {
        try
        {
            if(puzzleOwnerPooledObject.networkObject.TryGetComponent(out PuzzlePieceSelectors puzzlePieceSelectors))
            {
                puzzlePieceSelectors.ResetPuzzlePieceSelector();
            }
        }
        catch (MissingReferenceException e)
        {
            // do nothing
        }
    }

    private void OnGUI()
    {
    }

    /// <summary>
    /// Builds a plain GameObject under puzzleShell that copies the piece's mesh, uses shellMaterial
    /// and has a convex trigger collider, then builds the peek copy. Its scale keeps each axis's
    /// sign at magnitude 100, so (-0.5, 2, 1) becomes (-100, 100, 100); a zero axis gives 0/0,
    /// which is NaN.
    /// </summary>
    private void CreatePuzzlePieceShell(PuzzlePiece p, string layerName)
    {
        PuzzScriptable puzzleScriptable =
            puzzleConfiguration.sceneInformation[currentSceneIndex.Value]
            .puzzles[currentPuzzleIndex.Value]
            .puzzScriptable;

        p.shell = new GameObject(p.prefabId.Value.ToString() + "_shell");
        p.shell.transform.parent = puzzleShell.transform;
        p.shell.tag = "PuzzleShell";
        p.shell.layer = LayerMask.NameToLayer("Puzzle Shell");
        // The shell sits 0.02 further along world z than the piece.
        p.shell.transform.position = p.transform.position + new Vector3(0f, 0f, 0.02f);
        p.shell.transform.rotation = p.transform.rotation;
        // scale to 100 on each axis, keeping the sign of the original scale
        p.shell.transform.localScale = new Vector3(
            p.transform.localScale.x / Mathf.Abs(p.transform.localScale.x) * 100,
            p.transform.localScale.y / Mathf.Abs(p.transform.localScale.y) * 100,
            p.transform.localScale.z / Mathf.Abs(p.transform.localScale.z) * 100
        );

        // The renderer, collider and filter are added bare and then configured below.
        p.shell.AddComponent(typeof(MeshRenderer));
        p.shell.AddComponent(typeof(MeshCollider));
        p.shell.AddComponent(typeof(MeshFilter));

        // get the mesh filter for the shell
        p.shell.GetComponent<MeshFilter>().sharedMesh = p.GetComponent<MeshFilter>().sharedMesh;

        // Reading meshRenderer.material after the assignment gives this renderer its own copy, so
        // the colour set below affects only this shell and not the shellMaterial asset.
        if (p.shell.TryGetComponent(out MeshRenderer meshRenderer))
        {
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            meshRenderer.material = shellMaterial;

            switch(SetupUI.Singleton.mode)
            {
                case GameManager.Mode.JIGSAW:
                case GameManager.Mode.BATTLE:
                case GameManager.Mode.BATTLE_JIGSAW:
                // Jigsaw and battle shells are yellow; in the other modes the shell takes the
                // owner's highlight colour if the owner has a Puzzlers component.
                meshRenderer.material.SetColor("_color", Color.yellow);
                break;
                default:
                                    if(puzzleOwnerPooledObject.networkObject.TryGetComponent(out Puzzlers puzzlers))
                {
                    meshRenderer.material.SetColor("_color", puzzlers.highlight);
                }
                break;
            }
        }

        // Unity supports triggers on mesh colliders only when they are convex, so the shell
        // detects overlaps without blocking anything.
        if (p.shell.TryGetComponent(out MeshCollider meshCollider))
        {
            meshCollider.enabled = true;
            meshCollider.convex = true;
            meshCollider.isTrigger = true;
            // The collider uses the piece's sharedMesh member, while the filter above copies the
            // MeshFilter's mesh.
            meshCollider.sharedMesh = p.sharedMesh;
        }

        CreatePuzzlePiecePeek(p, layerName);
    }

    /// <summary>
    /// Creates a shadowless copy under peekShell that has no collider, but only for the local
    /// player's own puzzle outside training. Any NullReferenceException, such as one from a missing
    /// local player object, is swallowed.
    /// </summary>
    private void CreatePuzzlePiecePeek(PuzzlePiece p, string layerName)
    {
        try
        {
            // Puzzles owned by other puzzlers, and every puzzle during training, get no peek copy.
            if (puzzleOwnerId.Value != NetworkManager.SpawnManager.GetLocalPlayerObject().NetworkObjectId || SetupUI.Singleton.trainingMode != GameManager.TrainingMode.DISABLED) return;
            // create new gameobject named PuzzlePiece_peek under peekShell

            GameObject puzzlePiecePeek = new GameObject($"{p.name}_peek")
            {
                layer = LayerMask.NameToLayer("Puzzle Peek"),
                transform = {
                    parent = peekShell.transform,
                    position = p.transform.position,
                    rotation = p.transform.rotation,
                    // scale to 100 on each axis, keeping the sign of the original scale
                    localScale = new Vector3(
                        p.transform.localScale.x / Mathf.Abs(p.transform.localScale.x) * 100,
                        p.transform.localScale.y / Mathf.Abs(p.transform.localScale.y) * 100,
                        p.transform.localScale.z / Mathf.Abs(p.transform.localScale.z) * 100
                    ),
                }
            };

            puzzlePiecePeek.AddComponent(typeof(MeshRenderer));

            MeshRenderer meshRenderer = puzzlePiecePeek.GetComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Shares the piece's material instead of copying it.
            meshRenderer.material = p.GetComponent<MeshRenderer>().sharedMaterial;

            puzzlePiecePeek.AddComponent(typeof(MeshFilter));

            puzzlePiecePeek.GetComponent<MeshFilter>().sharedMesh = p.GetComponent<MeshFilter>().sharedMesh;
        }
        catch (System.NullReferenceException e)
        {
            // do nothing
        }
    }

    /// <summary>
    /// Lets a client that does not own this object reset a piece's point on the server.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void ResetPuzzlePiecePointServerRpc(ulong networkObjectId, ulong ownerId)
    {
        ResetPuzzlePiecePoint(networkObjectId, ownerId);
    }

    /// <summary>
    /// Removes the owner's entry for this network id. Only when an entry was found does it slow the
    /// popper (REMOVE) and resend the score.
    /// </summary>
    public void ResetPuzzlePiecePoint(ulong networkObjectId, ulong ownerId)
    {
        Debug.Log("ResetPuzzlePiecePoint");

        Match match = MatchManager.Singleton.matches.Find(x => x.matchId == matchId.Value);
        MatchPuzzlePiece matchPuzzlePiece = match.puzzlePieces.FindAll(x => x.ownerId == ownerId).Find(x => x.networkObjectId == networkObjectId);

        if (matchPuzzlePiece != null)
        {
            match.puzzlePieces.Remove(matchPuzzlePiece);
            HandlePopperSpeed(PuzzlePiecePointType.REMOVE);
            UpdateClientScore(match, ownerId);
        }
    }

    /// <summary>
    /// Under matchLock, returns when the owner has no entries at all. Otherwise it removes the
    /// matching entry if there is one, and always resends the score and slows the popper.
    /// </summary>
    public void RemovePuzzlePiece(PuzzlePiece puzzlePiece, ulong ownerId, ulong networkObjectId)
    {
        Match match = MatchManager.Singleton.matches.Find(x => x.matchId == matchId.Value);

        lock (matchLock)
        {
            if (match.puzzlePieces.FindAll(x => x.ownerId == ownerId).Count == 0)
            {
                return;
            }
            MatchPuzzlePiece matchPuzzlePiece = match.puzzlePieces.FindAll(x => x.ownerId == ownerId).Find(x => x.networkObjectId == networkObjectId);

            if (matchPuzzlePiece != null)
            {
                match.puzzlePieces.Remove(matchPuzzlePiece);
            }

            UpdateClientScore(match, ownerId);
            HandlePopperSpeed(PuzzlePiecePointType.REMOVE);
        }
    }

    /// <summary>
    /// Under matchLock, this adds an entry for the owner and network id if none exists, resends the
    /// score and speeds up the popper. It marks the puzzle completed when the owner's entry count
    /// equals the number of movable pieces; with 4 movable pieces, that happens at 4 entries.
    /// </summary>
    public void ScorePuzzlePiece(PuzzlePiece puzzlePiece, ulong ownerId, ulong networkObjectId)
    {
        Match match = MatchManager.Singleton.matches.Find(x => x.matchId == matchId.Value);

        lock (matchLock)
        {

            // if the puzzle piece does not exist within match.puzzlePieces, add it as a new entry, else update the existing one
            if (match.puzzlePieces.FindAll(x => x.ownerId == ownerId) == null)
            {
                match.puzzlePieces.Add(new MatchPuzzlePiece(){
                    ownerId = ownerId,
                    networkObjectId = networkObjectId,
                    point = puzzlePiece.point.Value
                });
                return;
            }
            else
            {
                // The duplicate check means scoring the same piece twice leaves a single entry.
                if (match.puzzlePieces.FindAll(x => x.ownerId == ownerId).Find(x => x.networkObjectId == networkObjectId) == null)
                {
                    match.puzzlePieces.Add(new MatchPuzzlePiece(){
                        ownerId = ownerId,
                        networkObjectId = networkObjectId,
                        point = puzzlePiece.point.Value
                    });
                }
            }

            UpdateClientScore(match, ownerId);

            HandlePopperSpeed(PuzzlePiecePointType.ADD);

            if (match.puzzlePieces.FindAll(x => x.ownerId == ownerId).Count == puzzle.FindAll(x => x.movable.Value == true).Count)
            {
                puzzleCompleted = true;
            }
        }
    }

    /// <summary>
    /// Acts only in the timed modes. The step is popperSpeedIncrement plus the puzzler's speed /
    /// 100; with 0.1 and 5 that gives 0.15. ADD shortens the wait (5 becomes 4.85), REMOVE
    /// lengthens it, and the result is clamped to [popperSpeedMin, popperSpeedMax]. Every tracked
    /// popper is stopped and a fresh one starts with the new wait.
    /// </summary>
    public void HandlePopperSpeed(PuzzlePiecePointType puzzlePiecePointType)
    {
        float speed = puzzlerController.isAgent ? puzzlerController.agentSetting.speed : puzzlerController.puzzlerMovement.speed;
        float incrementation = popperSpeedIncrement + (speed / 100);

        switch(LevelManager.Singleton.mode)
        {
            case GameManager.Mode.TIMED:
            case GameManager.Mode.BATTLE_TIMED:
            switch (puzzlePiecePointType)
            {
                case PuzzlePiecePointType.ADD:
                popperSpeed = popperSpeed - incrementation;
                break;
                case PuzzlePiecePointType.REMOVE:
                popperSpeed = popperSpeed + incrementation;
                break;
            }

            popperSpeed = Mathf.Clamp(popperSpeed, popperSpeedMin, popperSpeedMax);

            // StopCoroutine takes the same IEnumerator instance that was started; a coroutine that
            // has already finished is simply not running.
            foreach (IEnumerator puzzlePiecePopperCoroutine in puzzlePiecePopperCoroutines)
            {
                StopCoroutine(puzzlePiecePopperCoroutine);
            }

            puzzlePiecePopperCoroutines.Clear();

            puzzlePiecePopperCoroutines.Add(PuzzlePiecePopper(popperSpeed));
            StartCoroutine(puzzlePiecePopperCoroutines.Last());
            break;
        }
    }

    /// <summary>
    /// The score is the sum of the points of the owner's match entries, and the displayed total
    /// adds totalScore. For example, points 10, 20 and 5 give 35, and with a totalScore of 100 the
    /// total is 135. Missing scoreboards or scores end the method through the caught exceptions.
    /// </summary>
    public void UpdateClientScore(Match match, ulong ownerId)
    {
        try
        {

            List<ulong> clientIds = new List<ulong>();
            // This local value hides the clientRpcParams field.
            ClientRpcParams clientRpcParams = new ClientRpcParams();

            Score score = ScoreManager.Singleton.GetScoreboard(match.matchId).scores.Find(x => x.ownerId == ownerId);

            score.score = match.puzzlePieces.FindAll(x => x.ownerId.Equals(ownerId)).Sum(x => x.point);
            int total = score.totalScore + score.score;

            if (IsHost)
            {
                // The 000000000 format pads to nine digits, so 135 is shown as 000000135.
                scoreText.SetText($"{total:000000000}");
            }
            // and to the match's clients, a host's remote ones too
            {
                foreach (PooledObject puzzler in LevelManager.Singleton.pooledObjects.FindAll(x => x.matchId == match.matchId && (x.type == PoolObjectTypes.Agent || x.type == PoolObjectTypes.Player)))
                {
                    // Agent entries contribute their clientId as well.
                    clientIds.Add(puzzler.clientId);
                }

                clientRpcParams.Send.TargetClientIds = clientIds.ToArray();

                UpdateCanvasScoreClientRpc(total, clientRpcParams);
            }
        }
        catch (NullReferenceException e)
        {
            // do nothing
        }
        catch(KeyNotFoundException e)
        {

        }
    }

    /// <summary>
    /// Shows the same nine-digit total on the targeted clients.
    /// </summary>
    [ClientRpc]
    void UpdateCanvasScoreClientRpc(int value = 0, ClientRpcParams clientRpcParams = default)
    {
        scoreText.SetText($"{value:000000000}");
    }

    /// <summary>
    /// After the wait, the server pops one piece. If any piece is still in position, it starts a
    /// successor with the current popperSpeed and tracks it, so the chain ends once no piece is
    /// placed.
    /// </summary>
    private IEnumerator PuzzlePiecePopper(float wait)
    {

        yield return new WaitForSeconds(wait);

        if (IsServer)
        {
            PopPuzzlePiece();

            if (puzzle.Count(x => x.inPosition.Value == true) > 0)
            {
                puzzlePiecePopperCoroutines.Add(PuzzlePiecePopper(popperSpeed));
                StartCoroutine(puzzlePiecePopperCoroutines.Last());
            }
        }
    }

    /// <summary>
    /// Does nothing once all pieces are in position. Otherwise it shuffles a copy of the list, so
    /// the order of puzzle is left unchanged, and pops the first placed piece it finds, then
    /// removes it from the match, which updates the score and the popper.
    /// </summary>
    private void PopPuzzlePiece()
    {
        if (allPiecesInPosition.Value) return;

        // shuffle the puzzle pieces and pop one of them
        List<PuzzlePiece> puzzlePieces = PuzzleEQ.GameUtils.Shuffle(new List<PuzzlePiece>(puzzle));
        PuzzlePiece puzzlePiece = puzzlePieces.Find(x => x.inPosition.Value);

        if (puzzlePiece != null)
        {
            puzzlePiece.PopPuzzlePiece(puzzleOwnerId.Value);
            RemovePuzzlePiece(puzzlePiece, puzzleOwnerId.Value, puzzlePiece.NetworkObjectId);
        }
    }

    /// <summary>
    /// Runs PopPuzzlePiece on the targeted clients.
    /// </summary>
    [ClientRpc]
    void PopPuzzlePieceClientRpc(ClientRpcParams clientRpcParams = default)
    {
        PopPuzzlePiece();
    }

    /// <summary>
    /// Acts only on a change from false to true. A non-host owning client places its own
    /// Puzzle-tagged objects at slot 0 and the others at slots 1, 2 and so on, in the order
    /// FindGameObjectsWithTag returns them; with three puzzles that uses slots 0 to 2. The owner
    /// then explodes this owner's unspawned pieces.
    /// </summary>
    private void DetectPuzzleActivation(bool previousValue, bool newValue)
    {
        if (previousValue == false)
        {
            if (newValue == true)
            {
                if (!IsHost)
                {
                    if (IsClient && IsOwner)
                    {
                        foreach (GameObject puzzle in GameObject.FindGameObjectsWithTag("Puzzle"))
                        {
                            if (puzzle.GetComponent<NetworkObject>().IsOwner)
                            {
                                puzzle.transform.localPosition = puzzlePositions[0];
                            }
                        }

                        int index = 1;
                        foreach (GameObject puzzle in GameObject.FindGameObjectsWithTag("Puzzle"))
                        {
                            if (!puzzle.GetComponent<NetworkObject>().IsOwner)
                            {
                                puzzle.transform.localPosition = puzzlePositions[index];
                                index++;
                            }

                        }
                    }
                }

                if (IsOwner)
                {
                    List<PooledObject> pooledObjects = LevelManager.Singleton.pooledObjects.FindAll(x => x.type == PoolObjectTypes.PuzzlePiece && x.ownerId == puzzleOwnerId.Value && x.spawned == false);

                    Explode(pooledObjects);
                }
            }
        }
    }

    private void DetectAllPiecesInPosition(bool previousValue, bool newValue)
    {
    }

    /// <summary>
    /// Every instance, server or client, runs InitializePuzzle at spawn, then posts an ACTION
    /// canvas message.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        InitializePuzzle();
        LevelManager.Singleton.DisplayCanvasMessage("", CanvasMessageType.ACTION);
    }

    /// <summary>
    /// A NullReferenceException raised during teardown is swallowed.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        try
        {
            DisablePuzzle();
        }
        catch(NullReferenceException e)
        {
            // do nothing
        }
    }

    /// <summary>
    /// Subscribing in OnEnable and removing in OnDisable keeps each handler attached only once
    /// across pooled reuse.
    /// </summary>
    void OnEnable()
    {
        isActivated.OnValueChanged += DetectPuzzleActivation;
        allPiecesInPosition.OnValueChanged += DetectAllPiecesInPosition;
    }

    void OnDisable()
    {
        isActivated.OnValueChanged -= DetectPuzzleActivation;
        allPiecesInPosition.OnValueChanged -= DetectAllPiecesInPosition;
    }

    /// <summary>
    /// Despawns and unregisters the pieces, destroys the shells and peek copies, stops the
    /// coroutines and restores the local state; the server also resets the replicated variables.
    /// </summary>
    void DisablePuzzle()
    {

        if (IsServer)
        {
            isActivated.Value = false;
        }

        puzzleCompleted = false;

        // && binds tighter than ||, so this selects the owner's puzzle pieces plus whichever pool
        // entry holds this puzzle's own GameObject.
        List<PooledObject> pooledObjects = LevelManager.Singleton.pooledObjects.FindAll(x => x.ownerId == puzzleOwnerPooledObject.ownerId && x.type == PoolObjectTypes.PuzzlePiece || x.networkObject.gameObject == gameObject);

        DisablePuzzlePieceSelector();

        foreach (PooledObject pooledObject in pooledObjects)
        {
            if (IsServer && pooledObject.networkObject.IsSpawned)
            {
                // Only the server despawns; passing true also destroys the object.
                pooledObject.networkObject.Despawn(true);
            }

            LevelManager.Singleton.RemovePooledObject(pooledObject);
        }

        // Destroy takes effect at the end of the frame, so destroying children while iterating
        // over the transform does not skip any of them.
        foreach (Transform child in puzzleShell.transform)
        {
            Destroy(child.gameObject);
        }

        foreach (Transform child in peekShell.transform)
        {
            Destroy(child.gameObject);
        }

        StopAllCoroutines();

        puzzle.Clear();

        // Clearing the cache makes the next spawn parse the new configuration string.
        _puzzleConfiguration = null;

        popperSpeed = _popperSpeed;
        popperSpeedIncrement = _popperSpeedIncrement;
        popperSpeedMin = _popperSpeedMin;
        popperSpeedMax = _popperSpeedMax;

        // These resets replicate to clients, so a reused pooled puzzle starts from default values.
        if(IsServer)
        {
            puzzleOwnerId.Value = 0;
            allPiecesInPosition.Value = false;
            isActivated.Value = false;
            currentPuzzleIndex.Value = 0;
            currentSceneIndex.Value = 0;
            matchId.Value = "";
            puzzlePrefabId.Value = "";
            configuration.Value = default;
        }
    }
}
