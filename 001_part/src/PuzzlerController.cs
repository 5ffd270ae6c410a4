/*
 * Turns Input System callbacks for one puzzler into actions on the piece it holds, which
 * PuzzlePieceSelectors assigns to the puzzlePiece field. Pointer, drag, stick and XR hand input
 * move the piece through HandleMove. Releasing a press, pulling a trigger or ending a touch asks
 * the piece whether it snapped in, with an XR haptic pulse on success. Scroll and next/previous
 * actions step through unplaced pieces via PuzzlePieceSelectors, and the peek action toggles a
 * camera layer while blocking movement. Start resolves the owner id, camera and canvas actions for
 * the local player or an agent.
 */
using System;
using System.Collections.Generic;
using PuzzleEQ;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using static ClientUtils;
using static PuzzleEQ.GameManager;
using static PuzzleEQ.PlayerSettings;

public class PuzzleInteration
{
    public bool autoSelectPuzzle;
    public bool explode;
    public bool isPuzzlePiece;
}
/// <summary>
/// Vibration settings passed to a hand's SendHaptic. The Range attribute limits amplitude only in
/// the Inspector, not in code.
/// </summary>
[Serializable] public class HapticConfig
{
    [Range(0,1)]
    public float amplitude;
    public float duration;
}
[Serializable] public class PuzzlerMovement
{
    private float _speed;
    private float _delay;
    /// <summary>
    /// Resolved lazily. A positive saved "speed" preference wins, otherwise the default for the
    /// current input device is used; when no case matches, the value stays 0 and is resolved again
    /// on the next read.
    /// </summary>
    public float speed
    {
        get
        {
            if(_speed == 0)
            {
                if(PlayerPrefs.GetFloat("speed") > 0)
                    _speed = PlayerPrefs.GetFloat("speed");
            }
            if(_speed == 0)
            {
                switch (SetupUI.Singleton.inputDeviceType)
                {
                    case GameManager.InputDeviceType.Mobile:
                        _speed = defaultMobileMoveSpeed;
                        break;
                    case GameManager.InputDeviceType.Desktop:
                        _speed = defaultDesktopMoveSpeed;
                        break;
                    case GameManager.InputDeviceType.XR:
                        _speed = defaultXRMoveSpeed;
                        break;
                }
            }
                
            return _speed;
        }
        set
        {
            // Non-positive values are ignored and larger ones are capped, so setting 35 stores 20
            // and setting -1 keeps the old speed.
            if(value > 0)
            {
                if(value > 20)
                    value = 20;
                _speed = value;
            }
        }
    }
    public float minDelay = 0.5f;
    public float maxDelay = 0.5f;
    /// <summary>
    /// Drawn once from the minDelay to maxDelay range and cached; with both at 0.5 it is always
    /// 0.5. A drawn 0 is not cached, so it is drawn again on the next read.
    /// </summary>
    public float delay
    {
        get
        {
            if(_delay == 0)
            {
                _delay = UnityEngine.Random.Range(minDelay, maxDelay);
            }
            return _delay;
        }
    }
}
//Touch Controls 
public class PuzzlerController : MonoBehaviour
{
    public Animator transition;
    private enum TouchDirection
    {
        NONE,
        TAPPED,
        SWIPELEFT,
        SWIPERIGHT,
        SWIPEUP,
        SWIPEDOWN
    }
    private Vector2 touchStartPosition = Vector2.zero;
    private Vector2 touchEndPosition = Vector2.zero;
    private Vector2 hoverPosition = Vector2.zero;
    [SerializeField] public AgentSettings agentSetting;
    public AudioListener audioListener;
    public Camera mainCamera;
    public bool isAgent = false;
    [Header("Puzzler Settings")]
    public bool enabledNetworkTransform = true;
    private Rigidbody rb;
    private Transform t;
    [SerializeField] public PuzzlerMovement puzzlerMovement = new PuzzlerMovement();
    [SerializeField] public PlayerConfiguration playerConfiguration = new PlayerConfiguration();
    [Range(5, 150)] public float interactorRange = 100;
    public bool lockPlayerMovement = true;
    float snapLeft = 0f;
    float snapRight = 0f;
    Vector2 m_Move;
    float originalZ;
    TouchDirection touchDirection;
    /// <summary>
    /// Layer name checked by the mobile drag; a null value lets the drag go ahead.
    /// </summary>
    string touchMask;
    float m_Push;
    float m_Pull;
    bool m_Charging;
    bool isScrolling;
    public float mouseScrollDelay = 0.135f;
    [Range(5,25)] public float xrControllerSpeed = 15f;
    [HideInInspector] public CanvasActions canvasActions;
    public string matchId;
    public GameManager.InputDeviceType inputDeviceType;

    NetworkObject _puzzlerNetworkObject;
    public ulong ownerId;
    public List<PlayerPositionScriptable> playerPositionPresets = new List<PlayerPositionScriptable> { };
    public bool usePlayerPresets;
    bool peekEnabled = false;
    bool touched = false;
    bool modifier;
    public PuzzlerHand puzzlerHand;
    public PuzzlerHand leftHand;
    public PuzzlerHand rightHand;
    public HapticConfig hapticSnappedIn = new HapticConfig {duration = .05f, amplitude = .123f};

    /// <summary>
    /// Cached on first read from the parent's Puzzlers component, so this object must be a child of
    /// a Puzzlers object.
    /// </summary>
    NetworkObject puzzlerNetworkObject
    {
        get
        {
            if(_puzzlerNetworkObject == null)
            {
                _puzzlerNetworkObject = transform.parent.GetComponent<Puzzlers>().GetComponent<NetworkObject>();
            }
            return _puzzlerNetworkObject;
        }
    }

    [Range(0,2)]public float minDistanceBetween = 2;
    /// <summary>
    /// Null until matchId is set; otherwise looked up on every read by match and by the parent
    /// Puzzlers' network id.
    /// </summary>
    Puzzle puzzle
    {
        get
        {
            if(matchId == null)
                return null;
            return LevelManager.Singleton.GetPuzzle(matchId, transform.parent.GetComponent<Puzzlers>().NetworkObjectId);
        }
    }

    TrainingMode trainingMode;
    bool selectorEnabled;
    public PuzzlePieceSelectors puzzlePieceSelectors;
    [HideInInspector] public PuzzlePiece puzzlePiece;

    void Awake()
    {
        // Having a PuzzlerAgent component marks this controller as an agent, which Start uses to
        // choose the owner id.
        if(GetComponent<PuzzlerAgent>())
        {
            isAgent = true;
        }
    }

    void OnApplicationFocus(bool hasFocus)
    {
        try
        {
            // While a piece is held, the cursor is locked; otherwise it is confined only when the
            // cursorLock setting is on. Any NullReferenceException is swallowed and the cursor
            // stays as it was.
            if(puzzlePiece != null)
            {
                LevelManager.Singleton.SetCursorLock(CursorLockMode.Locked, hasFocus);
                return;
            }
            if(SetupUI.Singleton.cursorLock)
            {
                LevelManager.Singleton.SetCursorLock(CursorLockMode.Confined, hasFocus);
            }
        }
        catch(NullReferenceException) {}

    }

    void Start()
    {
        trainingMode = GameManager.trainingMode;
        if(puzzlerNetworkObject.IsLocalPlayer)
        {
            // Reading speed resolves the saved preference or the device default, and writing it
            // back keeps that value in PlayerPrefs.
            PlayerPrefs.SetFloat("speed",puzzlerMovement.speed);
        }
        if(usePlayerPresets)
        {
            for(int i = 0; i < playerPositionPresets.Count; i++)
            {

                // Every enabled preset is applied in list order, so the last enabled one decides
                // the final pose.
                if(playerPositionPresets[i].enabled)
                {
                    transform.position = playerPositionPresets[i].position;
                    transform.rotation = playerPositionPresets[i].rotation;
                    
                }
            }
        }
        if(isAgent)
        {
            // Agents use their own puzzler network object id as owner id.
            ownerId = puzzlerNetworkObject.NetworkObjectId;
        }
        else if(puzzlerNetworkObject.NetworkManager.IsClient && !isAgent)
        {
            // Controllers of other clients' puzzlers stop here, leaving ownerId, the camera and
            // canvasActions unset on this client.
            if(NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().OwnerClientId != puzzlerNetworkObject.OwnerClientId)
            {
                return;
            }
                
            
            // The owner id is the local player object's NetworkObjectId, not its client id.
            ownerId = NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().NetworkObjectId;
            
            mainCamera = GetComponent<PlayerInput>().camera;
            canvasActions = GetComponent<CanvasActions>();
        }
    }

    public void OnGUI()
    {
    }
    void Update()
    {
    }

    void FixedUpdate(){

    }

    /// <summary>
    /// Handles only the first touch. While a piece is held, its Rigidbody is made non-kinematic for
    /// the whole touch.
    /// </summary>
    private void HandleTouchInteractions()
    {
        if(puzzlePiece == null)
            return;
        if (Input.touchCount > 0)
        {
            Touch touch = Input.GetTouch(0);
            
            puzzlePiece.GetComponent<Rigidbody>().isKinematic = false;

            switch (touch.phase)
            {
                default:

                    if (!touched)
                    {
                        break;
                    }


                    // Only a touch that registered a press ends in a snap check, and only when it
                    // ends or is cancelled.
                    if (touched && (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled))
                    {
                        OnTouchEnded(touch.position);
                    }
                    break;
            }

            // Drag over investigated object
            if (touched && touch.phase == TouchPhase.Moved)
            {
                OnTouchDrag(touch.position);
            }
        }
    }

    public void OnSettingsAction(InputAction.CallbackContext context)
    {
        try
        {
            switch (context.phase)
            {
                case InputActionPhase.Performed:
                    // The pause menu is not opened in the Menu scene. A missing canvasActions, as
                    // on controllers that returned early in Start, is swallowed by the catch.
                    if(SceneManager.GetActiveScene().name == "Menu")
                        return;
                    canvasActions.OpenPauseMenu();
                    break;
                default:
                    break;

            }
        }
        catch(NullReferenceException){}
    }

    public void OnPressedAction(InputAction.CallbackContext context)
    {
        switch (context.phase)
        {
            case InputActionPhase.Performed:
                touched = true;
                break;
            case InputActionPhase.Canceled:
                
                // Releasing a press triggers the snap check only if the press was registered and a
                // piece is held.
                if(touched)
                {
                    if(puzzlePiece != null)
                        CheckDistance(ownerId);
                }
                touched = false;
                break;
            default:
                break;

        }

    }

    public void OnTriggerAction(InputAction.CallbackContext context)
    {
        if(context.phase == InputActionPhase.Performed)
        {
            CheckDistance(ownerId);
        }
    }

    void CheckDistance(ulong _clientId)
    {
        // Snap checks run only where the NetworkManager is a client, so a dedicated server returns
        // here.
        if(!puzzlerNetworkObject.NetworkManager.IsClient)
            return;
        if(puzzlePiece == null)
            return;
        // The piece decides and reports whether it snapped in for this owner id; only a snap sends
        // the XR haptic.
        bool snappedIn = puzzlePiece.CheckDistance(_clientId);
        if(snappedIn)
        {
            if(SetupUI.Singleton.inputDeviceType == GameManager.InputDeviceType.XR)
            {
                SendHaptic(hapticSnappedIn);
            }
        }
    }

    public void OnNextAction(InputAction.CallbackContext context)
    {
        switch (context.phase)
        {
            case InputActionPhase.Performed:
                NextPuzzlePiece();
                break;
            default:
                break;

        }
    }

    public void OnPreviousAction(InputAction.CallbackContext context)
    {
        switch (context.phase)
        {
            case InputActionPhase.Performed:
                PreviousPuzzlePiece();
                break;
            default:
                break;

        }
    }

    public void OnScrollAction(InputAction.CallbackContext context)
    {
        switch (context.phase)
        {
            case InputActionPhase.Performed:
                if (context.valueType == typeof(Vector2))
                {
                    HandleMouseScroll(context.ReadValue<Vector2>());
                }
                break;
            // Cancel passes zero, which HandleMouseScroll ignores, so releasing the scroll does
            // not step.
            case InputActionPhase.Canceled:
                HandleMouseScroll(Vector2.zero);
                break;
            default:
                break;

        }
    }
    public void OnPuzzlePeak(InputAction.CallbackContext context)
    {
        if(GameManager.gameState == GameManager.GameStates.Paused)
            return;
        switch (context.phase)
        {
            case InputActionPhase.Performed:
                peekEnabled = true;
                // Adds the "Puzzle Peek" layer bit to the camera mask while held and clears it on
                // release; meanwhile peekEnabled blocks move, drag and XR input.
                mainCamera.cullingMask |= (1 << LayerMask.NameToLayer("Puzzle Peek"));
                break;
            case InputActionPhase.Canceled:
                peekEnabled = false;
                mainCamera.cullingMask &= ~(1 << LayerMask.NameToLayer("Puzzle Peek"));
                break;
            default:
                break;
        }
    }
    public void OnXRAction(InputAction.CallbackContext context)
    {
        if(puzzlerHand == null)
            return;
        if(puzzlePiece == null)
            return;

        if(peekEnabled)
            return;

        switch (context.phase)
        {
            case InputActionPhase.Performed:
                // Passes the tracked hand position to the piece each time the action performs.
                puzzlePiece.HandleMove(puzzlerHand.trackedReference.position);
                break;
            default:
                break;
        }
    }
    public void OnMoveAction(InputAction.CallbackContext context)
    {
        
        if(peekEnabled)
            return;

        if(puzzlePiece == null)
            return;
    
        switch (context.phase)
            {
                case InputActionPhase.Performed:
                    // Stick or key input goes through the two-argument HandleMove with false, and
                    // cancel sends a zero vector.
                    puzzlePiece.HandleMove(context.ReadValue<Vector2>(), false);
                    break;
                case InputActionPhase.Canceled:
                    puzzlePiece.HandleMove(Vector2.zero, false);
                    break;
                default:
                    break;

            }
    }

    public void OnDragAction(InputAction.CallbackContext context)
    {
        if(peekEnabled)
            return;

        if(puzzlePiece == null)
            return;
    
        switch (context.phase)
            {
                case InputActionPhase.Performed:
                    // Unlike OnMoveAction, drag uses the single-argument HandleMove and has no
                    // cancel case.
                    puzzlePiece.HandleMove(context.ReadValue<Vector2>());
                    break;
                default:
                    break;

            }
    }

    public void ChoosePuzzleBoxPiece(PuzzlePiece _puzzlePiece)
    {
        Debug.Log("ChoosePuzzleBoxPiece");
        try
        {
            // Selects only when nothing is held, or when the chosen box piece is a selector piece
            // whose name differs from the held one.
            if(puzzlePiece == null || (puzzlePiece.name != _puzzlePiece.name && _puzzlePiece.isSelectorPiece))
            {
                // The name is matched against the puzzle's unplaced pieces, then passed to
                // PuzzlePieceSelector, which turns it into an index in its own view.
                PuzzlePiece pieceToSelect = puzzle.puzzle.Find(x => x.name.Equals(_puzzlePiece.name) && !x.inPosition.Value);
                
                if(pieceToSelect != null)
                {
                    puzzlePieceSelectors.PuzzlePieceSelector(0, 0, pieceToSelect.name);
                }
            }
        }
        catch(NullReferenceException)
        {
            // A null puzzle or piece list lands here and is only logged.
            Debug.Log("error : " + _puzzlePiece.name);
        }
    }

    public void OnMouseOver(InputAction.CallbackContext context)
    {
        try
        {
            // Dedicated servers return at once; hosts and clients continue.
            if(puzzlerNetworkObject.NetworkManager.IsServer && !puzzlerNetworkObject.NetworkManager.IsHost)
                return;
            if(puzzle == null || GameManager.gameState == GameManager.GameStates.Paused || GameManager.gameState == GameManager.GameStates.None)
                return;
            Ray ray = mainCamera.ScreenPointToRay(context.ReadValue<Vector2>());
            switch (context.phase)
            {
                case InputActionPhase.Performed:
                    RaycastHit hit;
                    if (Physics.Raycast(ray, out hit))
                    {
                        
                        // Only the Movable layer is named, and its case does nothing, so a hit has
                        // no effect.
                        switch (LayerMask.LayerToName(hit.collider.gameObject.layer))
                        {
                            case "Movable":                
                                break;
                        }
                    }
                    break;
                case InputActionPhase.Started:

                    break;
                case InputActionPhase.Canceled:
                default:

                    break;
            }
        }
        catch(NullReferenceException) {}
    }
    
    /// <summary>
    /// Treats the position as viewport coordinates. For example, viewport (0.5, 0.5) on a 1920x1080
    /// screen becomes (960, 540) before the Vector2 overload runs.
    /// </summary>
    void OnTouchDrag(Vector3 touchPosition)
    {
        Vector3 screenPosition = mainCamera.ViewportToScreenPoint(new Vector3(touchPosition.x, touchPosition.y, 0));
        OnTouchDrag(new Vector2(screenPosition.x,screenPosition.y));
    }

    void OnTouchDrag(Vector2 touchPosition)
    {
        if(peekEnabled)
            return;
        
        if(puzzlePiece == null)
            return;

        switch (SetupUI.Singleton.inputDeviceType)
        {
            case GameManager.InputDeviceType.Mobile:
                // On mobile, dragging goes ahead only when touchMask is null, Movable or Puzzle
                // Shell.
                if(touchMask != "Movable" && touchMask != "Puzzle Shell" && touchMask != null)
                    return;
                break;
        }

        touched = true;
        
        // Projects the screen point into world space at the near clip plane plus the puzzle's
        // offset, so the piece moves on that depth plane.
        Vector3 worldPosition = mainCamera.ScreenToWorldPoint(new Vector3(touchPosition.x, touchPosition.y, mainCamera.nearClipPlane + puzzle.pieceAddToNearClipPlane));
        puzzlePiece.HandleMove(worldPosition);
    }

    void OnTouchEnded(Vector3 touchPosition)
    {
        if(puzzlePiece == null)
            return;


        // Both overloads run the same snap check and clear touched; the position argument is not
        // used.
        CheckDistance(ownerId);
        touched = false;
    }

    void OnTouchEnded(Vector2 touchPosition)
    {
        if(puzzlePiece == null)
            return;


        CheckDistance(ownerId);
        touched = false;
    }

    void NextPuzzlePiece()
    {
        // Stepping is ignored until a piece is held, even though PuzzlePieceSelectors can pick
        // from an empty hand.
        if(puzzlePiece == null)
            return;
        puzzlePieceSelectors.NextPuzzlePiece();
    }
    void PreviousPuzzlePiece()
    {
        if(puzzlePiece == null)
            return;
        puzzlePieceSelectors.PreviousPuzzlePiece();

    }
    void HandleMouseScroll(Vector2 mouseScroll)
    {
        // Only the local player's controller reacts to scrolling.
        if(!puzzlerNetworkObject.IsLocalPlayer)
            return;
            
        if(puzzlePieceSelectors == null)
            return;
            
        if(mouseScroll == Vector2.zero)
            return;

        if (puzzlePiece != null)
        {
            // Saves the held piece's position so the next one appears in the same spot, offset by
            // SetPlayerPuzzlePiece, and plays the change sound.
            puzzlePieceSelectors.puzzlePiecePosition = puzzlePiece.transform.localPosition;
            PlayAudioSource(LevelManager.Singleton.audioInformation.puzzlePieceChange);
        }
        // Negative y steps back; any other non-zero scroll, including a purely horizontal one,
        // steps forward.
        if (mouseScroll.y < 0)
        {
            PreviousPuzzlePiece();
            return;
        }
        NextPuzzlePiece();
    }
    public void PlayAudioSource(AudioClip audioClip)
    {
        LevelManager.Singleton.audioManager.PlayAudioSource(audioClip);
    }

    public void SendHaptic(HapticConfig hapticConfig)
    {

        // Routes the pulse to the preferred hand; any other controller setting sends nothing.
        switch (playerConfiguration.controller)
        {
            case PreferredController.RIGHT:
                rightHand.SendHaptic(hapticConfig);
                break;
            case PreferredController.LEFT:
                leftHand.SendHaptic(hapticConfig);
                break;
        }
    }
}
