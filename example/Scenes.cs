// What the game's Unity scenes and prefabs hold, made in code: the Bootstrap scene (SetupUI with the network
// manager and the lasting services), each game scene's managers, and the Players, Puzzle and Puzzle Piece prefabs
// with their components and children. None of the game's logic is here.
using System;
using System.IO;
using PuzzleEQ;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;

/// <summary>
/// Register builds each prefab once and keeps it in these static fields. The scene builders
/// registered with SceneManager read those fields later, when their scene loads.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// These must be set by Register before any scene loads, because Bootstrap and Managers read
    /// them.
    /// </summary>
    public static GameObject players, puzzle, puzzlePiece, puzzleBox, puzzleBoxPiece;

    /// <summary>
    /// Makes the prefabs and registers every scene; loading "Bootstrap" then starts the game with the settings.
    /// </summary>
    public static void Register(Action<SetupUI> settings)
    {
        // The shop's box and piece prefabs come first, because Players builds the rigs whose menus
        // (ShopMenu) take these two fields.
        puzzleBox = PuzzleBox();
        puzzleBoxPiece = PuzzleBoxPiece();
        // Players precedes the registrations because Bootstrap sets it as the network player
        // prefab and Managers adds it to the pool.
        players = Players();
        puzzle = Puzzle();
        puzzlePiece = PuzzlePiece();
        // The settings callback is captured here and runs only when Bootstrap is loaded, after the
        // SetupUI defaults are set.
        SceneManager.Register("Bootstrap", () => Bootstrap(settings));
        // Every SceneToLoad name, Server and Menu included, gets the same manager set. Managers
        // adds extras only for Lobby and Trainee.
        foreach (string scene in Enum.GetNames(typeof(SceneToLoad)))
        {
            // The foreach variable is fresh on each pass, so each lambda keeps its own scene name.
            SceneManager.Register(scene, () => Managers(scene));
        }
    }

    /// <summary>
    /// Parents a new object under parent. Passing active false leaves it inactive until something
    /// enables it.
    /// </summary>
    static GameObject Child(GameObject parent, string name, bool active = true)
    {
        GameObject child = new GameObject(name);
        child.transform.parent = parent.transform;
        child.SetActive(active);
        return child;
    }

    static void Bootstrap(Action<SetupUI> settings)
    {
        GameObject setup = new GameObject("Setup");
        setup.AddComponent<NetworkObject>();
        NetworkManager networkManager = setup.AddComponent<NetworkManager>();
        networkManager.NetworkConfig.PlayerPrefab = players;
        setup.AddComponent<UnityTransport>();
        SetupUI setupUI = setup.AddComponent<SetupUI>();
        // These defaults come before settings(setupUI), so a matching "--name value" on the
        // command line overrides them.
        setupUI.trainingMode = GameManager.TrainingMode.DISABLED;
        setupUI.enigmaTimeout = 30;
        setupUI.blockchain = "http://127.0.0.1:8545";
        // The command-line settings are applied before the services below are added to the same
        // object.
        settings(setupUI);
        setup.AddComponent<SceneDetection>();
        setup.AddComponent<Enigma>();
        setup.AddComponent<PZLRContract>();
        setup.AddComponent<PUZZLRContract>();
        setup.AddComponent<EventSystem>();

        // The fader is built inactive, so SceneFader's Awake waits until the fader is activated
        // below, after its fields are assigned.
        GameObject fader = Child(setup, "Scene Fader", false);
        SceneFader sceneFader = fader.AddComponent<SceneFader>();
        // The canvas and camera faders stay inactive even after their parent is activated.
        sceneFader.canvasFader = Child(fader, "Canvas Fader", false);
        sceneFader.canvasTransition = sceneFader.canvasFader.AddComponent<Animator>();
        sceneFader.cameraFader = Child(fader, "Camera Fader", false);
        fader.SetActive(true);
    }

    /// <summary>
    /// Each scene load builds one Managers object holding the score, level, match, pool, web and
    /// audio managers.
    /// </summary>
    static void Managers(string scene)
    {
        GameObject managers = new GameObject("Managers");
        managers.AddComponent<NetworkObject>();
        managers.AddComponent<ScoreManager>();
        LevelManager levelManager = managers.AddComponent<LevelManager>();
        managers.AddComponent<MatchManager>();
        ObjectPool objectPool = managers.AddComponent<ObjectPool>();
        // The pool holds the three networked prefabs that ObjectPool.GetNetworkObject finds by
        // name.
        objectPool.pooledPrefabs.AddRange(new[] { players, puzzle, puzzlePiece });
        managers.AddComponent<WebMaster>();
        AudioManager audioManager = managers.AddComponent<AudioManager>();
        audioManager.menuAudioClip = Resources.Load<AudioClip>("AudioClips/menu");
        levelManager.audioManager = audioManager;
        // The points puzzle data and the menu clip come from Resources by path.
        levelManager.puzzlePoints = Resources.Load<PuzzScriptable>("GameObjects/Puzz/points");
        levelManager.puzzleEnvironment = new GameObject("Puzzle Environment");
        switch (scene)
        {
            case "Lobby":
                managers.AddComponent<LobbyManager>();
                break;
            case "Trainee":
                // Trainee makes one local Players instance flagged as an agent, without spawning
                // it on the network; Play.Shown finds it by that flag.
                UnityEngine.Object.Instantiate(players).GetComponent<Puzzlers>().isAgent = true;
                break;
        }
    }

    static GameObject Players()
    {
        // The root carries Puzzlers and one PuzzlePieceSelectors that all three rigs below share.
        GameObject root = GameObject.Prefab("Players");
        root.AddComponent<NetworkObject>();
        Puzzlers puzzlers = root.AddComponent<Puzzlers>();
        puzzlers.highlight = new Color(0.2f, 0.8f, 0.2f);
        PuzzlePieceSelectors selectors = root.AddComponent<PuzzlePieceSelectors>();

        // Player, Agent and XR are inactive children; each is a complete rig that starts disabled.
        puzzlers.playerPrefab = Child(root, "Player", false);
        Rig(puzzlers.playerPrefab, selectors);

        puzzlers.agentPrefab = Child(root, "Agent", false);
        // The agent gets no Rig, so it has no camera, canvases or input events, only AgentSettings
        // and PuzzlerAgent.
        PuzzlerController agent = puzzlers.agentPrefab.AddComponent<PuzzlerController>();
        agent.agentSetting = ScriptableObject.CreateInstance<AgentSettings>();
        agent.puzzlePieceSelectors = selectors;
        puzzlers.agentPrefab.AddComponent<PuzzlerAgent>();

        puzzlers.XRPrefab = Child(root, "XR", false);
        PuzzlerController xr = Rig(puzzlers.XRPrefab, selectors);
        // The hands sit 0.3 units left and right of the XR rig's origin.
        xr.leftHand = Hand(puzzlers.XRPrefab, "Left Hand", PreferredController.LEFT, new Vector3(-0.3f, 0, 0));
        xr.rightHand = Hand(puzzlers.XRPrefab, "Right Hand", PreferredController.RIGHT, new Vector3(0.3f, 0, 0));
        // The preferred hand is read from PlayerSettings once, when the prefab is built; changing
        // the setting later doesn't change this prefab.
        xr.puzzlerHand = PlayerSettings.controller == PreferredController.LEFT ? xr.leftHand : xr.rightHand;
        return root;
    }

    /// <summary>
    /// A player's rig: controller, canvases, camera, and the input events wired to the controller's handlers.
    /// </summary>
    static PuzzlerController Rig(GameObject rig, PuzzlePieceSelectors selectors)
    {
        PuzzlerController controller = rig.AddComponent<PuzzlerController>();
        controller.puzzlePieceSelectors = selectors;
        CanvasActions canvasActions = rig.AddComponent<CanvasActions>();
        PlayerInput playerInput = rig.AddComponent<PlayerInput>();
        controller.audioListener = rig.AddComponent<AudioListener>();

        GameObject camera = Child(rig, "Main Camera");
        camera.tag = "MainCamera";
        camera.transform.localPosition = new Vector3(0, 0, -30);
        // One Camera serves both the controller and PlayerInput, on a child placed 30 units back
        // along z.
        controller.mainCamera = playerInput.camera = camera.AddComponent<Camera>();

        // The two arrays pair by index: "peek" maps to OnPuzzlePeak and "point" to OnMouseOver.
        // They must keep the same length and order, and the names match PuzzlerControls' action
        // map.
        string[] actions = { "settings", "pressed", "trigger", "next", "previous", "scroll", "peek", "xr", "move", "drag", "point" };
        string[] handlers = { "OnSettingsAction", "OnPressedAction", "OnTriggerAction", "OnNextAction", "OnPreviousAction", "OnScrollAction",
            "OnPuzzlePeak", "OnXRAction", "OnMoveAction", "OnDragAction", "OnMouseOver" };
        for (int i = 0; i < actions.Length; i++)
        {
            playerInput.actionEvents.Add(new PlayerInput.ActionEvent { actionName = actions[i], target = controller, methodName = handlers[i] });
        }

        // Both canvases start inactive. The main canvas's Menu gets the shop panel built by
        // ShopMenu.
        canvasActions.mainCanvas = Child(rig, "Main Canvas", false);
        canvasActions.mainCanvas.AddComponent<Menu>().puzzleBoxMenu = ShopMenu(canvasActions.mainCanvas);
        canvasActions.gameCanvas = Child(rig, "Game Canvas", false);
        canvasActions.loadingBar = Child(canvasActions.gameCanvas, "Loading Bar", false).AddComponent<Slider>();
        canvasActions.PauseMenu = Child(canvasActions.gameCanvas, "Pause Menu", false);
        canvasActions.canvasSettingsButton = Child(canvasActions.gameCanvas, "Settings Button", false);
        canvasActions.canvasActionText = Child(canvasActions.gameCanvas, "Action Text").AddComponent<TextMeshProUGUI>();
        canvasActions.canvasActionNotes = Child(canvasActions.gameCanvas, "Action Notes").AddComponent<TextMeshProUGUI>();
        canvasActions.canvasScorePlayer = Child(canvasActions.gameCanvas, "Score Player");
        // GameViewer writes the player's score into the Score text under Score Player.
        canvasActions.canvasScorePlayer.AddComponent<GameViewer>().score = Child(canvasActions.canvasScorePlayer, "Score").AddComponent<TextMeshProUGUI>();
        canvasActions.canvasScoreHighest = Child(canvasActions.gameCanvas, "Score Highest");
        return controller;
    }

    /// <summary>
    /// The shop's panel: its boxes (the shop's data), the current box's pieces and the Buy button.
    /// </summary>
    static GameObject ShopMenu(GameObject canvas)
    {
        GameObject menu = Child(canvas, "Puzzle Box Menu", false);
        PuzzleBox box = menu.AddComponent<PuzzleBox>();
        // The JSON overwrites only the fields it names. The prefab and transform fields are set
        // after it, so the file can't replace them.
        JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(Resources.root, "Shop/PuzzleBox.json")), box);
        box.puzzleBoxPrefab = puzzleBox;
        box.puzzleBoxPiecePrefab = puzzleBoxPiece;
        box.puzzleBoxTransform = Child(menu, "Boxes").transform;
        box.puzzleBoxPiecesTransform = Child(menu, "Pieces").transform;
        GameObject buy = Child(menu, "Buy");
        box.buyButton = buy.AddComponent<Button>();
        // The Buy button calls the box's BuyPUZZLR, which Play's "buy" line invokes.
        box.buyButton.onClick.AddPersistentListener(box, "BuyPUZZLR");
        box.buyButtonText = Child(buy, "Label").AddComponent<TextMeshProUGUI>();
        // The label starts as "Cart (0)"; Play.Status prints its current text.
        box.buyButtonText.text = "Cart (0)";
        return menu;
    }

    static GameObject PuzzleBox()
    {
        GameObject root = GameObject.Prefab("Puzzle Box");
        PuzzleViewer viewer = root.AddComponent<PuzzleViewer>();
        viewer.rawImage = root.AddComponent<RawImage>();
        viewer.puzzleText = Child(root, "Text").AddComponent<TextMeshProUGUI>();
        // A box click calls the viewer's FilterAvailableTokens; Play's "box n" invokes this
        // onClick.
        root.AddComponent<Button>().onClick.AddPersistentListener(viewer, "FilterAvailableTokens");
        return root;
    }

    static GameObject PuzzleBoxPiece()
    {
        GameObject root = GameObject.Prefab("Puzzle Box Piece");
        PuzzleBoxPiece piece = root.AddComponent<PuzzleBoxPiece>();
        piece.rawImage = Child(root, "Image").AddComponent<RawImage>();
        GameObject button = Child(root, "Button");
        // This Image's colour is what Play.Status reads, where green marks a piece as in the cart.
        button.AddComponent<Image>();
        piece.button = button.AddComponent<Button>();
        // A piece click calls BuyPUZZLR; Play's "piece n" invokes it only while the button is
        // interactable.
        piece.button.onClick.AddPersistentListener(piece, "BuyPUZZLR");
        return root;
    }

    static PuzzlerHand Hand(GameObject xr, string name, PreferredController controller, Vector3 position)
    {
        GameObject hand = Child(xr, name);
        hand.transform.localPosition = position;
        PuzzlerHand puzzlerHand = hand.AddComponent<PuzzlerHand>();
        puzzlerHand.controller = controller;
        // The tracked reference is the hand's own transform, so Play's "point x y" moves the hand
        // object itself.
        puzzlerHand.trackedReference = hand.transform;
        hand.AddComponent<LineRenderer>();
        hand.AddComponent<XRController>();
        return puzzlerHand;
    }

    static GameObject Puzzle()
    {
        GameObject root = GameObject.Prefab("Puzzle");
        root.tag = "Puzzle";
        root.layer = LayerMask.NameToLayer("Puzzle");
        root.AddComponent<NetworkObject>();
        Puzzle puzzle = root.AddComponent<Puzzle>();
        puzzle.scoreText = Child(root, "Score").AddComponent<TextMeshPro>();
        puzzle.cameraPosition = Child(root, "Camera Position").transform;
        puzzle.dropPosition = Child(root, "Drop Position").transform;
        // Pieces drop to a point 20 units below the puzzle's root.
        puzzle.dropPosition.localPosition = new Vector3(0, -20, 0);
        puzzle.puzzleShell = Child(root, "Puzzle Shell");
        puzzle.peekShell = Child(root, "Peek Shell");
        puzzle.highlightMaterial = new Material { name = "Highlight" };
        puzzle.shellMaterial = new Material { name = "Shell" };
        // Five puzzle positions spaced 40 units along x: 0, 40, -40, 80 and -80.
        puzzle.puzzlePositions.AddRange(new[] { Vector3.zero, new Vector3(40, 0, 0), new Vector3(-40, 0, 0), new Vector3(80, 0, 0), new Vector3(-80, 0, 0) });
        return root;
    }

    static GameObject PuzzlePiece()
    {
        GameObject root = GameObject.Prefab("Puzzle Piece");
        root.tag = "PuzzlePiece";
        root.layer = LayerMask.NameToLayer("Puzzle Piece");
        root.AddComponent<NetworkObject>();
        PuzzlePiece piece = root.AddComponent<PuzzlePiece>();
        piece.inPosition.Value = true; // the prefab's pieces stand in position until they are exploded
        // Each piece starts with an empty named mesh; PuzzlePiece.Render copies the filter's mesh
        // into the MeshCollider.
        root.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Puzzle Piece" };
        MeshRenderer meshRenderer = root.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterial.SetTexture("_puzzleImage", Resources.Load<Texture2D>("Textures/default"));
        meshRenderer.sharedMaterial.SetFloat("_alpha", 0);
        return root;
    }
}
