/*
 * Runs one networked puzzle piece, whose identity, solved position and rotation, and placed state
 * live in server-written network variables that Awake snapshots into puzzlePieceConfiguration so
 * OnNetworkDespawn can restore them when the pooled piece is reused. Input reaches the piece
 * through the HandleMove overloads, which only store m_move; FixedUpdate then moves the selected
 * piece within the puzzle's scaled boundaries. CheckDistance snaps a piece that is close enough to
 * its starting position and marks it placed through the server. In DISABLED training mode it also
 * scores the piece and, in BATTLE mode, pops the same piece out of every player's and agent's
 * puzzle. PopPuzzlePiece and Explode undo a placement and throw the piece with physics, and
 * CheckPuzzlePieceStatus later parks any piece nobody picked up. Changes to inPosition recolor the
 * shell through DetectPuzzlePieceInPosition.
 */
using PuzzleEQ;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(MeshCollider))]
[RequireComponent(typeof(Rigidbody))]
public partial class PuzzlePiece : NetworkBehaviour
{

    /// <summary>
    /// Only the server writes these variables and every client reads them; Awake copies the initial
    /// value into puzzlePieceConfiguration, and OnNetworkDespawn writes it back.
    /// </summary>
    public NetworkVariable<FixedString32Bytes> puzzlePrefabId = new NetworkVariable<FixedString32Bytes>(new FixedString32Bytes(),
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Its string form is the name prefix that RemovePuzzlePieceFromPuzzle searches for in other
    /// puzzles, and it is the prefabId used when this piece's pool entry is removed.
    /// </summary>
    public NetworkVariable<FixedString32Bytes> prefabId = new NetworkVariable<FixedString32Bytes>(new FixedString32Bytes(),
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Start compares it against a pooled object's NetworkObjectId, and OnNetworkSpawn compares it
    /// against a pooled object's ownerId; together with matchId it selects this piece's puzzle.
    /// </summary>
    public NetworkVariable<ulong> ownerId;
    public NetworkVariable<Vector3> puzzleScale = new NetworkVariable<Vector3>(Vector3.one, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Solved local position; its z is also the depth plane that moves, snaps and resets are
    /// measured against.
    /// </summary>
    public NetworkVariable<Vector3> startingPosition = new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<Vector3> startingScale = new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<Vector3> startRotationVector3 = new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> point = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Unlike most fields here it has no initializer, and the puzzle property returns null while it
    /// is null.
    /// </summary>
    public NetworkVariable<FixedString64Bytes> matchId;
    /// <summary>
    /// Cleared when the piece is snapped into place and set again when it is knocked loose.
    /// </summary>
    public NetworkVariable<bool> movable = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// CheckDistance refuses to snap until this is true; it is set when the piece is removed from
    /// its place and cleared on despawn.
    /// </summary>
    public NetworkVariable<bool> puzzlebox = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Pending movement. Its meaning depends on which HandleMove overload set it (a raw delta, a
    /// speed-scaled vector or an absolute clamped target) and on whether FixedUpdate takes the XR
    /// or non-XR path.
    /// </summary>
    private Vector3 m_move = Vector3.zero;

    [HideInInspector] public NetworkVariable<Quaternion> startingRotation = new NetworkVariable<Quaternion>(new Quaternion(), NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// OnEnable subscribes DetectPuzzlePieceInPosition to changes of this value.
    /// </summary>
    public NetworkVariable<bool> inPosition = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Gates FixedUpdate; it is cleared when the piece snaps or explodes, and
    /// CheckPuzzlePieceStatus parks the piece only while it is false.
    /// </summary>
    public bool currentlySelectedPuzzlePiece = false;
    /// <summary>
    /// Enable does nothing unless this is true; contact with a PuzzleBase-tagged object and
    /// PopPuzzlePiece both set it.
    /// </summary>
    public bool pieceSelectable = false;

    private float m_speed;
    public bool pieceEnabled = false;
    [HideInInspector] public Mesh sharedMesh;
    [HideInInspector] public PuzzleConfiguration puzzleConfig;
    [HideInInspector] public Vector2 touch_Move;
    [HideInInspector] public bool useTouchController = false;
    public bool isSelectorPiece;
    public bool boundaryHit;

    /// <summary>
    /// Snapshot of the initial network values, taken in Awake and used in OnNetworkDespawn to reset
    /// the pooled piece.
    /// </summary>
    [SerializeField] private PuzzlePieceConfiguration puzzlePieceConfiguration;
    public bool activated = false;
    /// <summary>
    /// Time.time of the last ResetPuzzlePieceConfigurations call; zeroed on despawn.
    /// </summary>
    public float puzzlePieceSetTime;
    [HideInInspector] public GameObject shell;

    /// <summary>
    /// The material's original image and alpha, restored on despawn after UpdateTexture and Fader
    /// have changed them.
    /// </summary>
    private Texture _texture;
    private float _alpha;
    public Rigidbody rb = null;
    private MeshCollider mc = null;
    private Transform t = null;
    private MeshRenderer meshRenderer;
    private PuzzlerControls controls;
    private float rotateSpeed = 120f;
    private float puzzleLookMin = -180f;
    private float puzzleLookMax = 180f;
    private Color puzzlePieceColor;
    private Color originalPuzzlePieceColor;
    private Vector3 lastPosition;
    private Vector2 m_Rotation;
    private Vector2 mouseScroll;
    private Vector3 m_TargetWorldPosition;
    private float m_CurrentAttachEaseTime;
    private float m_rotateLeft;
    private float m_rotateRight;
    private float snapUp;
    private float snapDown;
    private Vector3 m_vector;
    private PuzzleEQ.GameManager.TrainingMode trainingMode;
    private AudioManager audioManager;
    private Quaternion initRotation;
    private Vector3 initScale;

    /// <summary>
    /// Resolved through LevelManager on every access rather than cached, so it always reflects the
    /// current matchId and ownerId.
    /// </summary>
    private Puzzle puzzle
    {
        get
        {
            if (matchId is null)
            {
                return null;
            }

            return LevelManager.Singleton.GetPuzzle(matchId.Value, ownerId.Value);
        }
    }

    private PooledObject ownerPooledObject;

    /// <summary>
    /// Agents read the controller from agentPrefab and players from playerObject. It depends on
    /// ownerPooledObject, which is only assigned in Start.
    /// </summary>
    private PuzzlerController puzzlerController
    {
        get
        {
            if (ownerPooledObject.type == PoolObjectTypes.Agent)
            {
                return ownerPooledObject.networkObject.GetComponent<Puzzlers>().agentPrefab.GetComponent<PuzzlerController>();
            }
            return ownerPooledObject.networkObject.GetComponent<Puzzlers>().playerObject.GetComponent<PuzzlerController>();
        }
    }

    /// <summary>
    /// Copies each network value into the configuration before anything else changes it.
    /// </summary>
    void Awake()
    {
        puzzlePieceConfiguration.ownerId = ownerId.Value;
        puzzlePieceConfiguration.matchId = matchId.Value;
        puzzlePieceConfiguration.pieceSelectable = pieceSelectable;
        puzzlePieceConfiguration.puzzlePrefabId = puzzlePrefabId.Value;
        puzzlePieceConfiguration.puzzleScale = puzzleScale.Value;
        puzzlePieceConfiguration.startingPosition = startingPosition.Value;
        puzzlePieceConfiguration.startingScale = startingScale.Value;
        puzzlePieceConfiguration.startRotationVector3 = startRotationVector3.Value;
        puzzlePieceConfiguration.point = point.Value;
        puzzlePieceConfiguration.movable = movable.Value;
        puzzlePieceConfiguration.inPosition = inPosition.Value;

        rb = GetComponent<Rigidbody>();
        t = GetComponent<Transform>();
        meshRenderer = GetComponent<MeshRenderer>();
        mc = GetComponent<MeshCollider>();
        // Stores the original texture and alpha before any fade or texture swap changes them.
        _texture = GetComponent<Renderer>().material.GetTexture("_puzzleImage");
        _alpha = GetComponent<Renderer>().material.GetFloat("_alpha");
        startingPosition.Value = Vector3.zero;

        initRotation = transform.rotation;
        initScale = transform.localScale;
    }

    private void Start()
    {
        trainingMode = GameManager.trainingMode;
        audioManager = LevelManager.Singleton.audioManager;
        // Finds the pooled player or agent whose network object id matches ownerId. Find returns
        // null when there is no match, and AddPuzzlePieceToSelector checks for that null.
        ownerPooledObject = LevelManager.Singleton.pooledObjects.Find(x => x.networkObject.NetworkObjectId == ownerId.Value);
    }

    /// <summary>
    /// RequireOwnership is false, so any client may ask the server to hide this object from the
    /// given client.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void HidePuzzlePieceServerRpc(ulong clientId)
    {
        GetComponent<NetworkObject>().NetworkHide(clientId);
    }

    // Update is called once per frame
    void Update()
    {

    }
    [ServerRpc(RequireOwnership = false)]
    void AnnounceSpawnedServerRpc(ulong spawnedNetworkObjectId)
    {
        LevelManager.Singleton.SpawnedPooledObject(spawnedNetworkObjectId, true);
    }

    /// <summary>
    /// Moves the piece only while it is selected, the game is not paused, the piece is enabled and
    /// movement is pending.
    /// </summary>
    private void FixedUpdate()
    {
        if (!currentlySelectedPuzzlePiece)
        {
            return;
        }

        if (GameManager.gameState == GameManager.GameStates.Paused)
        {
            return;
        }

        if (pieceEnabled && m_move != Vector3.zero)
        {
            float speed = puzzlerController.isAgent ? puzzlerController.agentSetting.speed : puzzlerController.puzzlerMovement.speed;

            // On XR clients that are not agents, m_move is a target local position offset half a
            // unit toward -z, and the piece eases toward it. m_move is not cleared on this path,
            // so the piece keeps following the last target.
            if (IsClient && currentlySelectedPuzzlePiece && !puzzlerController.isAgent && SetupUI.Singleton.inputDeviceType == GameManager.InputDeviceType.XR)
            {
                CheckBoundaries(m_move);
                transform.localPosition = Vector3.Lerp(transform.localPosition, m_move + new Vector3(0, 0, -0.5f), Time.fixedDeltaTime * puzzlerController.puzzlerMovement.speed);
                return;
            }

            // On other paths m_move is a direction. For example, with speed 10, fixedDeltaTime
            // 0.02 and m_move (1,0,0), the target is 0.02 further along x, and the lerp factor 0.2
            // covers a fifth of the gap each step.
            Vector3 position = transform.localPosition + m_move * Time.fixedDeltaTime * (speed * 0.1f);
            // CheckBoundaries only records boundaryHit; the clamps below are what actually keep
            // the piece inside the area.
            CheckBoundaries(position);
            // Limits are the puzzle's boundaries times its scale; for example, minX -2 with
            // scale.x 1.5 gives -3.
            float x = Mathf.Clamp(position.x, puzzle.puzzScriptable.puzzle.boundaries.minX * puzzle.puzzScriptable.puzzle.puzzleScale.x,
                puzzle.puzzScriptable.puzzle.boundaries.maxX * puzzle.puzzScriptable.puzzle.puzzleScale.x);
            float y = Mathf.Clamp(position.y, puzzle.puzzScriptable.puzzle.boundaries.minY * puzzle.puzzScriptable.puzzle.puzzleScale.y,
            puzzle.puzzScriptable.puzzle.boundaries.maxY * puzzle.puzzScriptable.puzzle.puzzleScale.y);
            // While carried, the piece rides one unit toward -z from its solved depth, whatever z
            // m_move held.
            float z = startingPosition.Value.z - 1;
            position = new Vector3(x, y, z);
            transform.localPosition = Vector3.Lerp(transform.localPosition, position, Time.fixedDeltaTime * speed);
            // Clearing the vector stops the piece until new input arrives.
            m_move = Vector3.zero;
        }
    }
    private void LateUpdate()
    {
    }

    /// <summary>
    /// snapUp restores the starting rotation and recenters the piece via ResetRotation; snapDown
    /// flips x to -180 while keeping the starting y and z angles.
    /// </summary>
    void HandleSnaps()
    {
        if (snapUp == 1)
        {
            ResetRotation();
        }

        if (snapDown == 1)
        {
            transform.rotation = Quaternion.Euler(-180, startingRotation.Value.eulerAngles.y, startingRotation.Value.eulerAngles.z);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    void UpdateServerPuzzlePieceServerRpc(ulong passClientId, FixedString32Bytes puzzlePrefabId)
    {
        UpdateServerPuzzlePiece(passClientId, puzzlePrefabId);
    }

    /// <summary>
    /// Scores the placed piece first. Then, in BATTLE mode only, it removes the piece with the same
    /// mesh name from every player's and agent's puzzle.
    /// </summary>
    void UpdateServerPuzzlePiece(ulong passClientId, FixedString32Bytes puzzlePrefabId)
    {
        puzzle.ScorePuzzlePiece(this, passClientId, NetworkObjectId);

        var clientRpcParams = new ClientRpcParams();
        List<ulong> targetClientIds = new List<ulong>();

        if (LevelManager.Singleton.mode == GameManager.Mode.BATTLE)
        {
            foreach (PooledObject po in LevelManager.Singleton.pooledObjects.FindAll(x => x.type == PoolObjectTypes.Player || x.type == PoolObjectTypes.Agent))
            {
                // Entries with client id 0 are handled directly in the server process instead of
                // through a ClientRpc.
                if (IsServer && po.clientId == 0)
                {
                    RemovePuzzlePieceFromPuzzle(prefabId.Value.ToString(), po.ownerId, passClientId, po.type, puzzlePrefabId);
                    continue;
                }

                try
                {
                    // A fresh list on each pass makes every RPC target exactly one client; a
                    // KeyNotFoundException for one target skips it and continues with the rest.
                    targetClientIds = new List<ulong>();
                    targetClientIds.Add(po.clientId);
                    clientRpcParams.Send.TargetClientIds = targetClientIds;
                    RemovePuzzlePieceFromPuzzleClientRpc(prefabId.Value.ToString(), po.ownerId, passClientId, po.type, puzzlePrefabId, clientRpcParams);
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                    continue;
                }
            }
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void ResetPuzzlePiecePointServerRpc(ulong networkObjectId, ulong clientId)
    {
        puzzle.ResetPuzzlePiecePoint(networkObjectId, clientId);
    }

    /// <summary>
    /// Only pieces that are not yet placed are sent back to their start.
    /// </summary>
    [ClientRpc]
    void AddClientPuzzlePieceToPuzzleClientRpc(ClientRpcParams clientRpcParams = default)
    {
        if (!inPosition.Value)
        {
            ResetPuzzlePiece();
        }
    }

    /// <summary>
    /// poppet picks whose puzzle is searched and popper is passed on to PopPuzzlePiece. A missing
    /// puzzle or no piece whose name starts with meshName makes Find's result null, and the caught
    /// NullReferenceException ends the call silently.
    /// </summary>
    void RemovePuzzlePieceFromPuzzle(string meshName, ulong poppet, ulong popper, PoolObjectTypes poolObjectType, FixedString32Bytes puzzlePrefabId)
    {
        try
        {
            LevelManager.Singleton.GetPuzzle(matchId.Value.ToString(), poppet, puzzlePrefabId)
                .puzzle.Find(x => x.name.StartsWith(meshName)).PopPuzzlePiece(popper);
        }
        catch (System.NullReferenceException)
        {
            return;
        }
    }

    /// <summary>
    /// Has no effect once the whole puzzle is complete or when this piece is not placed.
    /// </summary>
    public void PopPuzzlePiece(ulong popper)
    {
        if (puzzle.allPiecesInPosition.Value)
        {
            return;
        }

        if (inPosition.Value)
        {
            // Only the server may write the network variable, but every side updates its local
            // flag and physics through Explode.
            if (IsServer)
            {
                inPosition.Value = false;
            }
            pieceSelectable = true;
            Explode(-200);

            // A dedicated server (not a host) relays the pop to the match's clients so they run
            // the same local physics.
            if (IsServer && !IsHost)
            {
                PopPuzzlePieceClientRpc(popper, LevelManager.Singleton.GetClientRpcParams(matchId.Value.ToString()));
            }
        }
    }

    [ClientRpc]
    void PopPuzzlePieceClientRpc(ulong popper, ClientRpcParams clientRpcParams = default)
    {
        PopPuzzlePiece(popper);
    }

    /// <summary>
    /// Adds the piece to the owner's PuzzlePieceSelectors list at most once; it does nothing when
    /// the owner or the component is missing.
    /// </summary>
    void AddPuzzlePieceToSelector(PuzzlePiece p)
    {
        if (ownerPooledObject == null)
        {
            return;
        }

        if (ownerPooledObject.networkObject.TryGetComponent<PuzzlePieceSelectors>(out PuzzlePieceSelectors pps))
        {
            if (!pps.puzzlePieces.Contains(p))
            {
                pps.puzzlePieces.Add(p);
            }
        }
    }

    /// <summary>
    /// Returns true when the piece snaps into place. The distance ignores depth because the current
    /// z is replaced with the starting z.
    /// </summary>
    public bool CheckDistance(ulong clientId)
    {
        if (!puzzlebox.Value)
        {
            return false;
        }

        Vector3 currentPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, startingPosition.Value.z);
        float distance = Vector3.Distance(startingPosition.Value, currentPosition);

        if (IsClient && SetupUI.Singleton.inputDeviceType == GameManager.InputDeviceType.XR)
        {
            Vector3 localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, startingPosition.Value.z);
            distance = Vector3.Distance(startingPosition.Value, localPosition);
        }

        // The snap radius is 0.5 in PUZZLE training and 0.05 otherwise. For example, a start of
        // (1,2) and a current position of (1.03,2.04) give a distance of 0.05, which snaps in
        // every mode.
        float snapDistance = trainingMode == GameManager.TrainingMode.PUZZLE ? 0.5f : 0.05f;

        if (distance <= snapDistance)
        {
            if (IsServer)
            {
                SetPuzzlePieceInPosition(true);
            }
            else
            {
                SetPuzzlePieceInPositionServerRpc(true);
            }

            // Places the piece exactly on its solved position and stops it from being moved or
            // selected.
            transform.localPosition = startingPosition.Value;
            pieceEnabled = false;
            pieceSelectable = false;
            puzzle.hasPuzzlePieceEnabled = false;

            // PUZZLE only freezes the piece. DISABLED also plays audio for human players and
            // scores and propagates the placement. PUZZLEPIECE leaves the piece's physics as they
            // are.
            switch (trainingMode)
            {
                case GameManager.TrainingMode.PUZZLE:
                    // Remote clients also ask the server to reset its copy, while the local reset
                    // runs everywhere.
                    if (IsClient && !IsHost)
                    {
                        ResetPuzzlePieceConfigurationsServerRpc();
                    }

                    ResetPuzzlePieceConfigurations();
                    break;
                case GameManager.TrainingMode.DISABLED:
                    if (IsClient && !IsHost)
                    {
                        ResetPuzzlePieceConfigurationsServerRpc();
                    }

                    ResetPuzzlePieceConfigurations();

                    if (!puzzlerController.isAgent)
                    {
                        audioManager.PlayAudioSource();
                    }

                    if (IsServer)
                    {
                        UpdateServerPuzzlePiece(clientId, puzzle.puzzlePrefabId.Value);
                    }
                    else
                    {
                        UpdateServerPuzzlePieceServerRpc(clientId, puzzle.puzzlePrefabId.Value);
                    }
                    break;
                case GameManager.TrainingMode.PUZZLEPIECE:
                    break;
                default:
                    break;
            }

            return true;
        }

        return false;
    }

    [ServerRpc(RequireOwnership = false)]
    void SetPuzzlePieceInPositionServerRpc(bool isInPosition)
    {
        SetPuzzlePieceInPosition(isInPosition);
    }

    /// <summary>
    /// Server-side only, because it writes network variables. Removal marks the piece movable and
    /// takes it out of the owner's scoring; placement clears movable and selection. The puzzle then
    /// re-evaluates all its pieces.
    /// </summary>
    void SetPuzzlePieceInPosition(bool isInPosition)
    {
        inPosition.Value = isInPosition;

        if (!isInPosition)
        {
            puzzlebox.Value = true;
            movable.Value = true;
            puzzle.RemovePuzzlePiece(ownerId.Value, NetworkObjectId);
        }
        else
        {
            movable.Value = false;
            currentlySelectedPuzzlePiece = false;
        }

        puzzle.CheckPuzzlePiecePositions();
    }

    /// <summary>
    /// Bounds are inclusive, so touching a limit counts as a hit. The x check returns before y is
    /// tested.
    /// </summary>
    private void CheckBoundaries(Vector3 position)
    {
        boundaryHit = false;

        if (position.x <= (puzzle.puzzScriptable.puzzle.boundaries.minX * puzzle.puzzScriptable.puzzle.puzzleScale.x) ||
            position.x >= (puzzle.puzzScriptable.puzzle.boundaries.maxX * puzzle.puzzScriptable.puzzle.puzzleScale.x))
        {
            boundaryHit = true;
            return;
        }

        if (position.y <= (puzzle.puzzScriptable.puzzle.boundaries.minY * puzzle.puzzScriptable.puzzle.puzzleScale.y) ||
            position.y >= (puzzle.puzzScriptable.puzzle.boundaries.maxY * puzzle.puzzScriptable.puzzle.puzzleScale.y))
        {
            boundaryHit = true;
            return;
        }
    }

    /// <summary>
    /// Stores the raw delta; FixedUpdate treats it as a direction on non-XR input and as a target
    /// position on XR.
    /// </summary>
    public void HandleMove(Vector2 deltaMove)
    {
        m_move = deltaMove;
    }

    /// <summary>
    /// Scales the input by the controller speed times 0.5; for example, move (1,0) at speed 4 gives
    /// x 2. Zero input clears m_move, so FixedUpdate skips movement.
    /// </summary>
    public void HandleMove(Vector2 move, bool isKinematic)
    {
        float turnSpeed = 0.5f;
        float speed = puzzlerController.isAgent ? puzzlerController.agentSetting.speed : puzzlerController.puzzlerMovement.speed;

        if (move == Vector2.zero)
        {
            m_move = Vector3.zero;
            return;
        }

        m_move = new Vector3(
                move.x * speed * turnSpeed,
                move.y * speed * turnSpeed,
                startingPosition.Value.z
            );
    }

    /// <summary>
    /// Stores an absolute target, clamped to the scaled boundaries, at the solved depth.
    /// </summary>
    public void HandleMove(Vector3 move)
    {
        float x = Mathf.Clamp(move.x, puzzle.puzzScriptable.puzzle.boundaries.minX * puzzle.puzzScriptable.puzzle.puzzleScale.x,
                puzzle.puzzScriptable.puzzle.boundaries.maxX * puzzle.puzzScriptable.puzzle.puzzleScale.x);
        float y = Mathf.Clamp(move.y, puzzle.puzzScriptable.puzzle.boundaries.minY * puzzle.puzzScriptable.puzzle.puzzleScale.y,
                puzzle.puzzScriptable.puzzle.boundaries.maxY * puzzle.puzzScriptable.puzzle.puzzleScale.y);
        float z = startingPosition.Value.z;
        m_move = new Vector3(x, y, z);
    }

    public void HandleRotate(Vector2 look)
    {
    }

    /// <summary>
    /// Applies the highlight material if the puzzle configuration asks for it. Only selectable
    /// pieces are then enabled: physics come from the configuration, the owner id is sent to the
    /// server, and the piece appears at the center half a unit toward -z. A
    /// MissingReferenceException raised during this is swallowed.
    /// </summary>
    public void Enable(PuzzlePieceConfiguration c)
    {
        try
        {
            if (puzzleConfig.useHighlight)
            {
                meshRenderer.material = puzzle.highlightMaterial;
            }

            if (pieceSelectable)
            {
                pieceEnabled = c.isPlayerPiece;
                rb.useGravity = c.gravity;
                rb.isKinematic = c.isKinematic;
                currentlySelectedPuzzlePiece = true;

                PuzzlePieceConfigServerRpc(c.ownerId);

                meshRenderer.enabled = true;
                ResetLocationRotation(Vector3.zero);
            }
        }
        catch (MissingReferenceException) { }
    }

    [ServerRpc(RequireOwnership = false)]
    void PuzzlePieceConfigServerRpc(ulong _ownerId)
    {
        ownerId.Value = _ownerId;
    }

    /// <summary>
    /// Placed pieces are left alone. Others are hidden and dropped under gravity, and after 3
    /// seconds the coroutine parks any that are still unselected.
    /// </summary>
    public void DisableSelectorPiece()
    {
        if (inPosition.Value)
        {
            return;
        }

        StartCoroutine(CheckPuzzlePieceStatus(3));
        pieceEnabled = false;
        rb.isKinematic = false;
        rb.useGravity = true;
        meshRenderer.enabled = false;

    }

    #region RESET
    public void ResetPuzzlePiece()
    {
        ResetPosition();
        ResetPuzzlePieceConfigurations();
    }

    [ServerRpc(RequireOwnership = false)]
    void ResetPuzzlePieceConfigurationsServerRpc()
    {
        ResetPuzzlePieceConfigurations();
    }

    /// <summary>
    /// Freezes the piece kinematically and records when that happened.
    /// </summary>
    void ResetPuzzlePieceConfigurations()
    {
        pieceEnabled = false;
        pieceSelectable = false;
        rb.isKinematic = true;
        rb.useGravity = false;
        puzzlePieceSetTime = Time.time;
    }

    /// <summary>
    /// Toggles the renderer and the collider together, so a hidden piece cannot be hit either.
    /// </summary>
    public void PuzzlePieceSelectable(bool enabled)
    {
        GetComponent<MeshRenderer>().enabled = enabled;
        GetComponent<MeshCollider>().enabled = enabled;
    }

    public void CenterPuzzlePiece()
    {
        transform.localPosition = new Vector3(0, 0, transform.localPosition.z);
    }

    public void ResetPosition()
    {
        transform.localPosition = startingPosition.Value;
        transform.rotation = startingRotation.Value;
    }

    public void ResetRotation()
    {
        ResetRotation(Vector3.zero);
    }

    public void ResetRotation(Vector3 position)
    {
        transform.rotation = startingRotation.Value;
        transform.localPosition = new Vector3(position.x, position.y, startingPosition.Value.z);
    }

    /// <summary>
    /// Only the z component of inset is used, to push the piece off its solved depth.
    /// </summary>
    public void ResetRotation(Vector3 position, Vector3 inset)
    {
        transform.rotation = startingRotation.Value;
        transform.localPosition = (new Vector3(position.x, position.y, startingPosition.Value.z + inset.z));
    }

    /// <summary>
    /// Holds the piece half a unit toward -z, in front of its solved depth.
    /// </summary>
    public void ResetLocationRotation(Vector3 position)
    {
        transform.rotation = startingRotation.Value;
        transform.localPosition = new Vector3(position.x, position.y, (startingPosition.Value.z - 0.5f));
    }
    #endregion

    public void Activate(PuzzleConfiguration _config)
    {
        puzzleConfig = _config;
        activated = true;
    }

    public void ResetDropPosition()
    {
        rb.useGravity = false;
        rb.isKinematic = true;
        boundaryHit = false;
        transform.localPosition = Vector3.zero;
    }

    /// <summary>
    /// Gives the piece 5 seconds to fall before CheckPuzzlePieceStatus may park it.
    /// </summary>
    public void Drop()
    {
        StartCoroutine(CheckPuzzlePieceStatus(5));
    }

    /// <summary>
    /// Marks the piece as not placed, directly on the server or through the server RPC elsewhere,
    /// then releases every constraint so it can tumble.
    /// </summary>
    public void Explode(float force = -200)
    {
        if (IsServer)
        {
            SetPuzzlePieceInPosition(false);
        }
        else
        {
            SetPuzzlePieceInPositionServerRpc(false);
        }

        pieceEnabled = true;
        rb.useGravity = true;
        rb.isKinematic = false;
        rb.constraints = RigidbodyConstraints.None;
        currentlySelectedPuzzlePiece = false;
        // The origin is offset from the solved position by (0.5, 1.5, -5.5); with a radius of 0
        // the force applies regardless of distance.
        rb.AddExplosionForce(force, startingPosition.Value + new Vector3(0.5f, 1.5f, -5.5f), 0);

        // Makes sure the piece appears exactly once in its owner's puzzle list.
        if (!LevelManager.Singleton.GetPuzzle(matchId.Value, ownerId.Value).puzzle.Contains(this))
        {
            LevelManager.Singleton.GetPuzzle(matchId.Value, ownerId.Value).puzzle.Add(this);
        }

        AddPuzzlePieceToSelector(this);

        // Only the owner schedules the parking check.
        if (IsOwner)
        {
            StartCoroutine(CheckPuzzlePieceStatus(3));
        }
    }

    /// <summary>
    /// After the wait, it freezes rotation. If the piece is neither selected nor placed, it moves
    /// to the puzzle's drop position, stops all motion and is hidden.
    /// </summary>
    IEnumerator CheckPuzzlePieceStatus(float wait)
    {
        yield return new WaitForSeconds(wait);
        rb.constraints = RigidbodyConstraints.FreezeRotation;

        if (!currentlySelectedPuzzlePiece && !inPosition.Value)
        {
            transform.localPosition = puzzle.dropPosition.localPosition;
            rb.useGravity = false;
            rb.isKinematic = true;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            meshRenderer.enabled = false;
        }
    }

    /// <summary>
    /// A null texture is ignored; otherwise the piece is shown, its image replaced and its alpha
    /// faded to 1 over 0.35 seconds.
    /// </summary>
    public void UpdateTexture(Texture2D texture)
    {
        if (texture == null)
        {
            return;
        }

        PuzzlePieceSelectable(true);
        GetComponent<Renderer>().material.SetTexture("_puzzleImage", texture);
        StartCoroutine(Fader(1f, 0.35f));
    }

    public IEnumerator Fader(float fade, float duration = 0.5f)
    {
        float intensity = 0;

        if (IsClient)
        {
            switch (SetupUI.Singleton.mode)
            {
                case GameManager.Mode.BATTLE:
                case GameManager.Mode.BATTLE_JIGSAW:
                    // In battle modes a connected client fades server-owned pieces, and a host
                    // fades agent pieces, only to 0.5 and gives them intensity 0.3; all other
                    // cases end at intensity 0.
                    if ((NetworkManager.IsConnectedClient && NetworkObject.IsOwnedByServer) || (IsHost && ownerPooledObject.type == PoolObjectTypes.Agent))
                    {
                        fade = 0.5f;
                        intensity = 0.3f;
                    }
                    break;
                default:
                    break;
            }
        }

        float from = GetComponent<Renderer>().material.GetFloat("_alpha");
        // Lerps from the current alpha; for example, from 0 to 1 over 0.35 s the alpha is 0.5 at
        // 0.175 s. The loop stops before t reaches duration, so the final assignment sets the
        // exact target.
        for (float t = 0; t < duration; t += Time.deltaTime)
        {
            GetComponent<Renderer>().material.SetFloat("_alpha", Mathf.Lerp(from, fade, t / duration));
            yield return null;
        }
        GetComponent<Renderer>().material.SetFloat("_alpha", fade);
        GetComponent<Renderer>().material.SetFloat("_intensity", intensity);
    }

    /// <summary>
    /// Resting on a PuzzleBase-tagged object makes the piece selectable again.
    /// </summary>
    private void OnCollisionStay(Collision collision)
    {
        switch (collision.gameObject.tag)
        {
            case "PuzzleBase":
                pieceSelectable = true;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Handler for inPosition changes. A placed piece lights its shell in the owner's highlight
    /// color, and in battle modes clients hide it unless its owner is the local player. A removed
    /// piece gets a dim yellow shell and is shown again in battle modes. Any exception, such as a
    /// missing shell or owner, is swallowed.
    /// </summary>
    void DetectPuzzlePieceInPosition(bool previousValue, bool newValue)
    {
        try
        {

            if (newValue) // changed to true
            {
                shell.GetComponent<MeshRenderer>().material.SetColor("_color", ownerPooledObject.networkObject.GetComponent<Puzzlers>().highlight);
                shell.GetComponent<MeshRenderer>().material.SetFloat("_intensity", 1);

                if (IsClient && ownerPooledObject.ownerId != NetworkManager.SpawnManager.GetLocalPlayerObject().NetworkObjectId)
                {
                    switch (SetupUI.Singleton.mode)
                    {
                        case GameManager.Mode.BATTLE:
                        case GameManager.Mode.BATTLE_JIGSAW:
                            GetComponent<Renderer>().enabled = false;
                            break;
                        default:
                            break;
                    }
                }
            }
            else
            {
                switch (SetupUI.Singleton.mode)
                {
                    case GameManager.Mode.BATTLE:
                    case GameManager.Mode.BATTLE_JIGSAW:
                        shell.GetComponent<MeshRenderer>().material.SetColor("_color", Color.yellow);
                        shell.GetComponent<MeshRenderer>().material.SetFloat("_intensity", 0.15f);
                        GetComponent<Renderer>().enabled = true;
                        break;
                    default:
                        break;
                }

            }
        }
        catch (System.Exception) { }
    }

    private void OnEnable()
    { 
        inPosition.OnValueChanged += DetectPuzzlePieceInPosition;
    }

    /// <summary>
    /// Unsubscribing here keeps a reused pooled piece from collecting duplicate handlers.
    /// </summary>
    private void OnDisable()
    {
        inPosition.OnValueChanged -= DetectPuzzlePieceInPosition;
    }

    /// <summary>
    /// The server parents the piece under its owner's player or agent object; clients instead
    /// register the piece in their own pool list.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsServer)
        {
            PooledObject po = LevelManager.Singleton.pooledObjects.Find(x => (x.type == PoolObjectTypes.Player || x.type == PoolObjectTypes.Agent) && x.ownerId == ownerId.Value);
            gameObject.transform.parent = po.networkObject.transform;
        }
        else
        {
            PooledObject po = new PooledObject
            {
                networkObject = GetComponent<NetworkObject>(),
                type = PoolObjectTypes.PuzzlePiece,
                prefabId = gameObject.name,
                ownerId = ownerId.Value,
                matchId = matchId.Value.ToString()
            };

            LevelManager.Singleton.AddPooledObject(po);
        }

        Render();
    }

    /// <summary>
    /// Returns the piece to its pooled default state: no mesh, hidden, collider off and original
    /// material values restored.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        activated = false;
        puzzlePieceSetTime = 0;
        pieceSelectable = puzzlePieceConfiguration.pieceSelectable;
        GetComponent<Rigidbody>().useGravity = false;
        GetComponent<Rigidbody>().isKinematic = true;

        GetComponent<MeshFilter>().mesh = null;
        GetComponent<MeshCollider>().sharedMesh = null;
        GetComponent<Renderer>().enabled = false;
        GetComponent<MeshCollider>().enabled = false;
        GetComponent<Renderer>().material.SetTexture("_puzzleImage", _texture);
        GetComponent<Renderer>().material.SetFloat("_alpha", _alpha);

        LevelManager.Singleton.RemovePooledObject(new PooledObject
        {
            networkObject = NetworkObject,
            type = PoolObjectTypes.PuzzlePiece,
            prefabId = prefabId.Value.ToString(),
            ownerId = ownerId.Value,
            matchId = matchId.Value.ToString()
        });

        // The server restores the snapshot values and clears puzzlebox, so CheckDistance cannot
        // snap the reused piece until it is knocked loose again.
        if (IsServer)
        {
            ownerId.Value = puzzlePieceConfiguration.ownerId;
            matchId.Value = puzzlePieceConfiguration.matchId;
            puzzlePrefabId.Value = puzzlePieceConfiguration.puzzlePrefabId;
            puzzleScale.Value = puzzlePieceConfiguration.puzzleScale;
            startingPosition.Value = puzzlePieceConfiguration.startingPosition;
            startingScale.Value = puzzlePieceConfiguration.startingScale;
            startRotationVector3.Value = puzzlePieceConfiguration.startRotationVector3;
            point.Value = puzzlePieceConfiguration.point;
            movable.Value = puzzlePieceConfiguration.movable;
            inPosition.Value = puzzlePieceConfiguration.inPosition;
            puzzlebox.Value = false;
        }
    }
}
