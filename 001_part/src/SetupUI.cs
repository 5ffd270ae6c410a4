/*
 * Keeps one persistent SetupUI across scene loads and, in Start, uses the selected scene to start
 * the Netcode NetworkManager as a local host, lobby server, shop server, match server or client,
 * then loads that scene through the networked scene manager. The server roles read encrypted key
 * files from keyPath and decrypt them through SecurityManager. They start only when a "-access"
 * command-line value matches the decrypted key or useTestServer is set, and otherwise quit. A
 * client sends a JSON Message carrying its mode, address and encrypted access key as connection
 * data, and ApprovalCheck decrypts that key, compares it with clientAccessKey and acts according
 * to the active scene. The connect and disconnect callbacks route to LobbyManager, LevelManager
 * and MatchManager, and a client that loses its server goes back to the Menu scene and restarts as
 * a local host.
 */
using PuzzleEQ;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Awake fetches this SecurityManager with GetComponent, so the attribute ensures the component is
/// present on the same GameObject.
/// </summary>
[RequireComponent(typeof(SecurityManager))]
public class SetupUI : NetworkBehaviour
{
    /// <summary>
    /// StartClient sends this mode. Start resets it to NONE unless useTestServer is set,
    /// StartServer can overwrite it from "-mode", and InitializeGameMode sets it from its argument.
    /// </summary>
    [HideInInspector]
    public GameManager.Mode mode = GameManager.Mode.NORMAL;
    [HeaderAttribute("------------Server Settings------------")]
    public ushort lobbyPort = 7777;
    public ushort hostPort = 7776;
    public ushort shopPort = 7775;
    public int gameTimeout = 10000;
    public string serverExePath = @"G:\Builds\Puzz\server\PuzzLR.exe";
    /// <summary>
    /// Prefix joined directly to the file names "key", "shop", "server" and "lobby", so a directory
    /// value needs its trailing separator. An empty value resolves those names against the working
    /// directory.
    /// </summary>
    public string keyPath = "";
    public bool useAgents = true;
    /// <summary>
    /// StartServer uses this value for every mode except NORMAL, BATTLE and JIGSAW.
    /// </summary>
    public float maxPlayerDetectionTimeout = 10f;
    public int shopCacheRefreshTimeout = 30000; // 30 seconds
    [HideInInspector]
    public float playerDetectionTimeout = 1f;
    [HeaderAttribute("------------Enigma Settings------------")]
    public string blockchain = "http://10.0.0.46:8545"; // Address to the blockchain (L2, sidechain, testnet, etc)
    public int earliestTokenId = 10000;
    public int latestTokenId = 11056;
    public string clientAccessKey = "";
    /// <summary>
    /// Filled by StartLobby from the decrypted "lobby" file. While it stays empty, no "-access"
    /// value can approve the lobby, because the check also requires a non-empty key.
    /// </summary>
    [HideInInspector]
    public string lobbyAccessKey = "";
    /// <summary>
    /// Filled from the decrypted "server" file by StartLobby and StartServer, and compared only by
    /// StartServer.
    /// </summary>
    [HideInInspector]
    public string serverAccessKey = "";
    /// <summary>
    /// Filled from the decrypted "shop" file by StartShopServer, and compared against "-access"
    /// there.
    /// </summary>
    [HideInInspector]
    public string shopAccessKey = "";
    [HideInInspector]
    public string enigmaAccount = "";
    /// <summary>
    /// Set only by StartShopServer, from the decrypted "key" file.
    /// </summary>
    [HideInInspector]
    public string enigmaPrivateKey = "";
    [HideInInspector]
    public List<QueuePosition> queuePositions = new List<QueuePosition>();
    [Range(1, 100)]
    public int gameCycles = 5;
    public int prefabLimit = 12;
    [HeaderAttribute("------------Score Settings------------")]
    public bool displayScore = true;
    public bool enabledScoring = true;

    /// <summary>
    /// The first instance to run Awake claims this reference and survives scene loads. Singleton
    /// simply returns it.
    /// </summary>
    public static SetupUI SharedInstance;
    [HideInInspector]
    public SecurityManager securityManager;

    public static SetupUI Singleton { get { return SharedInstance; } }

    private static ILogger logger = Debug.unityLogger;

    private void Awake()
    {
        securityManager = GetComponent<SecurityManager>();
        // A later copy, for example one in a reloaded scene, destroys its whole GameObject, so
        // only the first instance and its SecurityManager stay active.
        if (SharedInstance == null)
        {
            DontDestroyOnLoad(gameObject);
            SharedInstance = this;
        }
        else if (SharedInstance != this)
        {
            Destroy(gameObject);
        }
    }

    [SerializeField]
    [HeaderAttribute("------------Scene Settings------------")]
    public SceneToLoad sceneToLoad;

    [HeaderAttribute("------------Test Settings------------")]
    public bool useTestServer = false;
    public ushort testServerListenPort = 7777;
    [SerializeField]
    public GameManager.PlayersPerMatch playersPerMatch = GameManager.PlayersPerMatch.ONE_PLAYER;
    // Enigma, Token, & Shop Settings:
    public string enigmaUrl;
    public int enigmaTimeout;
    public bool isShopServer = false;
    [HideInInspector]
    public string shopCache = "";

    [SerializeField]
    public ContractAddresses contractAddresses;
    [HeaderAttribute("------------PZLR Settings------------")]
    public bool enablePZLR = false;
    public bool allowPZLRMode = false;
    [HeaderAttribute("------------UI Settings------------")]
    public bool cursorLock = false;
    public GameManager.InputDeviceType inputDeviceType = GameManager.InputDeviceType.Desktop;
    [HeaderAttribute("------------Player Settings------------")]
    public string address;
    /// <summary>
    /// Start sets this to player.dat under persistentDataPath. Before Start it is null, and
    /// File.Exists(null) returns false, so GetPlayerData then returns a fresh PlayerData.
    /// </summary>
    private string dataFile;
    public string canvasDescription;
    public string canvasText;
    public string notificationText;
    [HideInInspector]
    public GameManager.GameStates gameState; // Hold the gameState before loading the scene

    [HeaderAttribute("------------Training Settings------------")]
    public GameManager.TrainingMode trainingMode = GameManager.TrainingMode.PUZZLEPIECE;
    [SerializeField]
    public GameManager.TrainingPuzzlePiece trainingPuzzlePiece;

    /// <summary>
    /// Maps the match size to a puzzle piece count. DISABLED and ONE_PLAYER both fall to the
    /// default ONE_PLAYER.
    /// </summary>
    public GameManager.PuzzlePieceCount serverPvP
    {
        get
        {
            switch (playersPerMatch)
            {
                case GameManager.PlayersPerMatch.TWO_PLAYER:
                    return GameManager.PuzzlePieceCount.TWO_PLAYER;
                case GameManager.PlayersPerMatch.THREE_PLAYER:
                    return GameManager.PuzzlePieceCount.THREE_PLAYER;
                case GameManager.PlayersPerMatch.FOUR_PLAYER:
                    return GameManager.PuzzlePieceCount.FOUR_PLAYER;
                case GameManager.PlayersPerMatch.FIVE_PLAYER:
                    return GameManager.PuzzlePieceCount.FIVE_PLAYER;
                default:
                    return GameManager.PuzzlePieceCount.ONE_PLAYER;
            }

        }
    }

    private void Start()
    {
        // Debug.Log writes through this same unityLogger, so after this line the Debug.Log calls
        // in this class are filtered out and only errors and exceptions appear.
        logger.filterLogType = LogType.Error;
        Application.targetFrameRate = 60;
        shopCache = Application.persistentDataPath + "/chain.json";
        dataFile = Application.persistentDataPath + "/player.dat";
        // In test mode the shop and the lobby share one port. Otherwise mode and match size are
        // cleared, so a client started from Start sends Mode.NONE.
        if (useTestServer)
        {
            shopPort = testServerListenPort;
            lobbyPort = testServerListenPort;
        }
        else
        {
            mode = GameManager.Mode.NONE;
            playersPerMatch = GameManager.PlayersPerMatch.DISABLED;
        }

        // If NetworkManager.Singleton or another singleton used below is null, the exception is
        // swallowed and no network role starts.
        try
        {

            // The approval and connect callbacks are registered before any Start* call so the
            // first connection is already handled. StartHost later turns approval back off.
            NetworkManager.Singleton.NetworkConfig.ConnectionApproval = true;
            NetworkManager.Singleton.ConnectionApprovalCallback += ApprovalCheck;
            NetworkManager.Singleton.OnClientConnectedCallback += onClientConnected;
            NetworkManager.Singleton.OnClientDisconnectCallback += onClientDisconnect;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            // Host, Menu and Trainee all start a local host. Trainee first copies its training
            // settings into GameManager's static fields.
            switch (sceneToLoad)
            {
                case SceneToLoad.Host:
                    StartHost(true, sceneToLoad);
                    break;
                case SceneToLoad.Menu:
                    StartHost(true, sceneToLoad);
                    break;
                case SceneToLoad.Trainee:
                    GameManager.trainingMode = trainingMode;
                    GameManager.trainingPuzzlePiece = trainingPuzzlePiece;
                    StartHost(true, sceneToLoad);
                    break;
                case SceneToLoad.Lobby:
                    StartLobby();
                    break;
                case SceneToLoad.Shop:
                    StartShopServer();
                    break;
                case SceneToLoad.Server:
                    StartServer();
                    break;
                case SceneToLoad.Client:
                    StartClient(mode);
                    break;
            }
        }
        catch (NullReferenceException)
        {
        }
    }

    /// <summary>
    /// Decrypts the shop credentials, checks "-access" and starts a dedicated server on shopPort at
    /// 30 fps. isShopServer is set only on that path.
    /// </summary>
    public void StartShopServer()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        bool approve = false;
        Application.targetFrameRate = 30;

        string encryptedKey;
        // A missing file leaves the matching field at its current value. The "key" file feeds
        // enigmaPrivateKey and the "shop" file feeds shopAccessKey.
        if (File.Exists(keyPath + "key"))
        {
            using (StreamReader sr = File.OpenText(keyPath + "key"))
            {
                encryptedKey = sr.ReadToEnd();
            }
            enigmaPrivateKey = SecurityManager.Singleton.AESDecryption(encryptedKey);
        }
        if (File.Exists(keyPath + "shop"))
        {
            using (StreamReader sr = File.OpenText(keyPath + "shop"))
            {
                encryptedKey = sr.ReadToEnd();
            }
            shopAccessKey = SecurityManager.Singleton.AESDecryption(encryptedKey);
        }

        // Any "-access" followed by the decrypted key approves, whatever its position. For
        // example, "-access abc" approves when the "shop" file decrypts to "abc".
        for (int i = 0; i < args.Length; i++)
        {

            switch (args[i])
            {
                case "-access":
                    if (args[i + 1] == shopAccessKey && !string.IsNullOrEmpty(shopAccessKey))
                    {
                        approve = true;
                    }
                    break;
            }
        }

        if (useTestServer)
        {
            approve = true;
        }
        if (approve)
        {
            isShopServer = true;
            NetworkManager.Singleton.NetworkConfig.ConnectionApproval = true;
            NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.Port = shopPort;
            NetworkManager.Singleton.StartServer();
            LoadScene(sceneToLoad, LoadSceneMode.Single);
        }
        else
        {
            // Without approval the process exits and no transport is started.
            Application.Quit();
        }
    }

    /// <summary>
    /// Follows the same pattern as StartShopServer on lobbyPort. It also decrypts the "server"
    /// file, but approval compares only against lobbyAccessKey.
    /// </summary>
    public void StartLobby()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        bool approve = false;
        Application.targetFrameRate = 30;

        string encryptedKey;
        if (File.Exists(keyPath + "server"))
        {
            using (StreamReader sr = File.OpenText(keyPath + "server"))
            {
                encryptedKey = sr.ReadToEnd();
            }
            serverAccessKey = SecurityManager.Singleton.AESDecryption(encryptedKey);
        }

        if (File.Exists(keyPath + "lobby"))
        {
            using (StreamReader sr = File.OpenText(keyPath + "lobby"))
            {
                encryptedKey = sr.ReadToEnd();
            }
            lobbyAccessKey = SecurityManager.Singleton.AESDecryption(encryptedKey);
        }

        for (int i = 0; i < args.Length; i++)
        {

            switch (args[i])
            {
                case "-access":
                    if (args[i + 1] == lobbyAccessKey && !string.IsNullOrEmpty(lobbyAccessKey))
                    {
                        approve = true;
                    }
                    break;
            }
        }

        if (useTestServer)
        {
            approve = true;
        }
        if (approve)
        {
            NetworkManager.Singleton.NetworkConfig.ConnectionApproval = true;
            NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.Port = lobbyPort;
            NetworkManager.Singleton.StartServer();
            LoadScene(sceneToLoad, LoadSceneMode.Single);
        }
        else
        {
            Application.Quit();
        }
    }

    /// <summary>
    /// Reads the match settings from the command line. For example, "-port 9000 -players 3 -mode
    /// BATTLE -access k" gives port 9000, THREE_PLAYER and BATTLE with a one-second detection
    /// timeout, provided k equals the decrypted "server" key.
    /// </summary>
    public void StartServer()
    {
        Application.targetFrameRate = 30;
        string[] args = System.Environment.GetCommandLineArgs();
        // If no "-port" is given, the transport is set to port 0.
        ushort port = 0;
        int players = 0;
        bool approve = false;

        string encryptedKey;
        if (File.Exists(keyPath + "server"))
        {
            using (StreamReader sr = File.OpenText(keyPath + "server"))
            {
                encryptedKey = sr.ReadToEnd();
            }
            serverAccessKey = SecurityManager.Singleton.AESDecryption(encryptedKey);
        }

        for (int i = 0; i < args.Length; i++)
        {

            switch (args[i])
            {
                case "-port":
                    port = (ushort)int.Parse(args[i + 1]);
                    break;
                case "-players":
                    players = int.Parse(args[i + 1]);
                    // Any count other than 2 to 5, including 1 or 0, falls back to ONE_PLAYER.
                    switch (players)
                    {
                        case 2:
                            playersPerMatch = GameManager.PlayersPerMatch.TWO_PLAYER;
                            break;
                        case 3:
                            playersPerMatch = GameManager.PlayersPerMatch.THREE_PLAYER;
                            break;
                        case 4:
                            playersPerMatch = GameManager.PlayersPerMatch.FOUR_PLAYER;
                            break;
                        case 5:
                            playersPerMatch = GameManager.PlayersPerMatch.FIVE_PLAYER;
                            break;
                        default:
                            playersPerMatch = GameManager.PlayersPerMatch.ONE_PLAYER;
                            break;
                    }
                    break;
                case "-mode":
                    // Enum.Parse is case-sensitive here and throws ArgumentException for a name
                    // that is not a Mode member.
                    mode = (GameManager.Mode)Enum.Parse(typeof(GameManager.Mode), args[i + 1]);
                    break;
                case "-access":
                    if (args[i + 1] == serverAccessKey && !string.IsNullOrEmpty(serverAccessKey))
                    {
                        approve = true;
                    }
                    break;
            }
        }
        // Test mode overrides both the "-port" value and the access check.
        if (useTestServer)
        {
            port = testServerListenPort;
            approve = true;
        }

        switch (mode)
        {
            case GameManager.Mode.NORMAL:
            case GameManager.Mode.BATTLE:
            case GameManager.Mode.JIGSAW:
                playerDetectionTimeout = 1f;
                break;
            default:
                playerDetectionTimeout = maxPlayerDetectionTimeout;
                break;
        }
        if (approve)
        {
            NetworkManager.Singleton.NetworkConfig.ConnectionApproval = true;
            NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.Port = port;
            NetworkManager.Singleton.StartServer();
            LoadScene(sceneToLoad, LoadSceneMode.Single);
        }
        else
        {
            Application.Quit();
        }
    }

    /// <summary>
    /// Approval is turned off, so ApprovalCheck is not consulted and the host's own player connects
    /// directly. The sceneToLoad parameter shadows the field of the same name.
    /// </summary>
    public void StartHost(bool loadScene = true, SceneToLoad sceneToLoad = SceneToLoad.Menu)
    {
        NetworkManager.Singleton.NetworkConfig.ConnectionApproval = false;
        NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.ServerListenAddress = "0.0.0.0";
        NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.Port = hostPort;
        NetworkManager.Singleton.StartHost();
        GameManager.gameState = GameManager.GameStates.Start; 
        if (loadScene)
        {
            LoadScene(sceneToLoad, LoadSceneMode.Single);
        }
    }

    /// <summary>
    /// The enum member's name is used as the scene name, so each SceneToLoad member must match a
    /// scene in the build. NetworkSceneManager only loads on a started server or host, which is why
    /// every Start* method starts networking first.
    /// </summary>
    public void LoadScene(SceneToLoad sceneName, LoadSceneMode sceneMode)
    {
        NetworkManager.Singleton.SceneManager.LoadScene(sceneName.ToString(), sceneMode);
    }

    /// <summary>
    /// Builds the connection payload that ApprovalCheck parses on the server. The access key is
    /// encrypted here and decrypted there, so both sides must share the SecurityManager setup.
    /// </summary>
    public void StartClient(GameManager.Mode mode)
    {
        NetworkManager.Singleton.NetworkConfig.ConnectionApproval = true;
        Message message = new Message
        {
            mode = mode,
            address = address,
            access = SecurityManager.Singleton.AESEncryption(clientAccessKey)
        };
        // The payload is encoded as ASCII and the server decodes it as UTF-8. These agree for
        // ASCII text, while any non-ASCII character would arrive as '?'.
        NetworkManager.Singleton.NetworkConfig.ConnectionData = System.Text.Encoding.ASCII.GetBytes(JsonUtility.ToJson(message));
        NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.ServerListenAddress = NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.Address;
        // Only SHOP goes to the shop port. Every other mode connects to the lobby.
        if (mode == GameManager.Mode.SHOP)
        {
            NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.Port = shopPort;
        }
        else
        {
            NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.Port = lobbyPort;
        }
        NetworkManager.Singleton.StartClient();
    }

    /// <summary>
    /// Despawns the local player object first, then hands the SHOP mode to SceneDetection.Shutdown.
    /// </summary>
    public void StartShopper()
    {
        NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().Despawn(true);
        SceneDetection.Singleton.Shutdown(GameManager.Mode.SHOP);
    }

    public void InitializeGameMode()
    {
        InitializeGameMode(LevelManager.Singleton.mode);
    }

    /// <summary>
    /// NORMAL, BIG_BATTLE_HOST, TIMED and JIGSAW adjust flags and reload the Host scene in place.
    /// The BATTLE variants fade out, drop the local player and pass their mode to
    /// SceneDetection.Shutdown. Any other mode only sets the mode field.
    /// </summary>
    public async void InitializeGameMode(GameManager.Mode _mode)
    {
        mode = _mode;
        switch (_mode)
        {
            case GameManager.Mode.NORMAL:
                displayScore = false; enabledScoring = false;
                allowPZLRMode = false;
                playersPerMatch = GameManager.PlayersPerMatch.ONE_PLAYER;
                useAgents = false;
                LoadScene(SceneToLoad.Host, LoadSceneMode.Single);
                break;
            case GameManager.Mode.BIG_BATTLE_HOST:
                displayScore = true; enabledScoring = true;
                allowPZLRMode = false;
                useAgents = true;
                playersPerMatch = GameManager.PlayersPerMatch.FIVE_PLAYER;
                LoadScene(SceneToLoad.Host, LoadSceneMode.Single);
                break;
            case GameManager.Mode.TIMED:
                displayScore = true; enabledScoring = true;
                allowPZLRMode = false;
                playersPerMatch = GameManager.PlayersPerMatch.THREE_PLAYER;
                useAgents = true;
                LoadScene(SceneToLoad.Host, LoadSceneMode.Single);
                break;
            case GameManager.Mode.JIGSAW:
                displayScore = false; enabledScoring = false;
                allowPZLRMode = false;
                playersPerMatch = GameManager.PlayersPerMatch.ONE_PLAYER;
                useAgents = false;
                LoadScene(SceneToLoad.Host, LoadSceneMode.Single);
                break;
            case GameManager.Mode.BATTLE:
                displayScore = false; enabledScoring = true;
                allowPZLRMode = true;
                useAgents = true;
                playersPerMatch = GameManager.PlayersPerMatch.TWO_PLAYER;
                // The despawn waits for the fade to finish, so the player object stays visible
                // until the screen has faded.
                await SceneFader.Singleton.Fade(true);
                NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().Despawn(true);
                SceneDetection.Singleton.Shutdown(GameManager.Mode.BATTLE);
                break;
            case GameManager.Mode.BATTLE_TIMED:
                displayScore = false; enabledScoring = true;
                allowPZLRMode = true;
                useAgents = true;
                playersPerMatch = GameManager.PlayersPerMatch.THREE_PLAYER;
                await SceneFader.Singleton.Fade(true);
                NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().Despawn(true);
                SceneDetection.Singleton.Shutdown(GameManager.Mode.BATTLE_TIMED);
                break;
            case GameManager.Mode.BATTLE_JIGSAW:
                displayScore = false; enabledScoring = false;
                allowPZLRMode = true;
                useAgents = true;
                playersPerMatch = GameManager.PlayersPerMatch.THREE_PLAYER;
                await SceneFader.Singleton.Fade(true);
                NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().Despawn(true);
                SceneDetection.Singleton.Shutdown(GameManager.Mode.BATTLE_JIGSAW);
                break;
        }
    }

    /// <summary>
    /// The server checks each connection request here. Approval needs a non-empty access field that
    /// decrypts to clientAccessKey. What happens next depends on the active scene name: Server,
    /// Lobby or Shop.
    /// </summary>
    private void ApprovalCheck(byte[] connectionData, ulong clientId, NetworkManager.ConnectionApprovedDelegate callback)
    {
        Message message = JsonUtility.FromJson<Message>(System.Text.Encoding.UTF8.GetString(connectionData));
        bool approve = !string.IsNullOrEmpty(message.access) && SecurityManager.Singleton.AESDecryption(message.access) == clientAccessKey;
        switch (SceneManager.GetActiveScene().name)
        {
            case "Server":
                if (!approve)
                {
                    // A rejected client in the Server scene gets no pool entry and no player
                    // object.
                    callback.Invoke(false, null, false, null, null);
                    break;
                }
                // Hide every spawned pooled object from the connecting client
                foreach (PooledObject obj in LevelManager.Singleton.pooledObjects)
                {
                    // The try is per object, so an entry whose networkObject is null is skipped
                    // without stopping the loop.
                    try
                    {
                        if (obj.networkObject.IsSpawned && obj.networkObject.IsNetworkVisibleTo(clientId))
                        {
                            obj.networkObject.NetworkHide(clientId);
                        }
                    }
                    catch (NullReferenceException)
                    {

                    }
                }
                // The entry is registered before the spawn so onClientConnected can find it by
                // clientId and Player type and attach the live NetworkObject.
                LevelManager.Singleton.AddPooledObject(new PooledObject
                {
                    prefabId = "Players",
                    clientId = clientId,
                    type = PoolObjectTypes.Player,
                    address = message.address,
                });
                callback.Invoke(false, null, approve, null, null); // Don't create the player object here; it is spawned from the pool below
                NetworkObject player = ObjectPool.Singleton.GetNetworkObject("Players");
                // Returning false for every id means the spawned player starts hidden from all
                // clients.
                player.CheckObjectVisibility = ((ulong o) =>
                {
                    return false;
                });
                player.SpawnAsPlayerObject(clientId, false); // PlayerObject not visible to others
                break;
            case "Lobby":
                // Only approved clients are queued, together with the mode they requested.
                if (approve)
                    LobbyManager.Singleton.AddPlayerToQueue(clientId, message.mode);
                callback.Invoke(false, null, approve, null, null); // null, approve, null, null -> don't instantiate a networked object, approve the connection, don't change pos, don't change rot
                break;
            case "Shop":
                // In the Shop scene the first argument is true, so Netcode creates the default
                // player object for each approved client.
                callback.Invoke(true, null, approve, null, null);
                break;
        }
    }

    public void AddQueuePosition(QueuePosition queuePosition)
    {
        // QueuePosition does not override Equals, so Contains compares references. Two separate
        // instances with identical ids are both added.
        if (!queuePositions.Contains(queuePosition))
        {
            queuePositions.Add(queuePosition);
        }
    }

    /// <summary>
    /// The first branch runs when this NetworkManager reports itself as a connected client, and
    /// only reacts in the Shop scene. The second branch handles server-side connections per scene.
    /// </summary>
    private void onClientConnected(ulong clientId)
    {
        string sceneName;
        if (NetworkManager.Singleton.IsConnectedClient)
        {
            Debug.Log("Client " + clientId + " has connected to the server");
            sceneName = SceneManager.GetActiveScene().name;
            switch (sceneName)
            {
                case "Shop":
                    LevelManager.Singleton.OpenShopMenu();
                    return;                
            }
        }
        else {
            Debug.Log("Server received connection from " + clientId + " : " + SceneManager.GetActiveScene().name);
            sceneName = SceneManager.GetActiveScene().name;
            switch (sceneName)
            {
                case "Lobby":
                    Debug.Log("OnLobbyConnect");
                    LobbyManager.Singleton.EnterLobby(clientId);
                    break;
                case "Server":
                    // This relies on the Player entry that ApprovalCheck added for this clientId.
                    // It attaches the spawned player NetworkObject, records its NetworkObjectId as
                    // ownerId and then re-runs match detection.
                    PooledObject po = LevelManager.Singleton.pooledObjects.Find(x => x.clientId == clientId && x.type == PoolObjectTypes.Player);
                    po.networkObject = NetworkManager.Singleton.SpawnManager.GetPlayerNetworkObject(clientId); // Add the actual prefab that is in-game so others can see it
                    po.ownerId = po.networkObject.NetworkObjectId;
                    LevelManager.Singleton.DetectMatchMaking(false);
                    break;
                case "Host":
                    Debug.Log("Use setup for host");
                    break;
            }
        }
    }

    /// <summary>
    /// On a client, the Menu scene ignores the disconnect and the Lobby scene shuts networking
    /// down. Any other scene falls back to a locally loaded Menu and restarts as a host once
    /// shutdown has finished. On the server, only the Server scene reports the loss to
    /// MatchManager.
    /// </summary>
    private void onClientDisconnect(ulong clientId)
    {
        if (!NetworkManager.Singleton.IsServer)
        {
            switch (SceneManager.GetActiveScene().name)
            {
                case "Menu":
                    return;
                case "Lobby":
                    NetworkManager.Singleton.Shutdown();
                    return;
            }
            SceneManager.UnloadSceneAsync(SceneManager.GetActiveScene());
            // This uses Unity's local SceneManager, not the networked one, because the connection
            // to the server is gone.
            SceneManager.LoadScene(SceneToLoad.Menu.ToString());
            this.StartCoroutine(WaitForHost());
        }
        else
        {
            if (SceneManager.GetActiveScene().name == "Server")
            {
                Debug.Log($"{clientId} has disconnected");
                MatchManager.Singleton.DisconnectFromMatch(clientId);
            }
        }
    }

    /// <summary>
    /// Polls until NetworkManager has finished shutting down, then starts a host without loading a
    /// scene, since Menu is already loaded. Retries always wait the default 2 seconds, so
    /// WaitForHost(5) waits 5 seconds once and 2 seconds per retry after that.
    /// </summary>
    public IEnumerator WaitForHost(float wait = 2f)
    {
        yield return new WaitForSeconds(wait);
        if (!NetworkManager.Singleton.ShutdownInProgress)
        {
            StartHost(false, SceneToLoad.Menu);
        }
        else
        {
            this.StartCoroutine(WaitForHost());
        }
    }

    void OnApplicationFocus(bool hasFocus)
    {
        // Regaining focus always shows the cursor, and confines it only when cursorLock is set.
        if (hasFocus)
        {
            if (cursorLock)
            {
                Cursor.lockState = CursorLockMode.Confined;
            }
            Cursor.visible = true;
        }
        else
        {
            // For XR, losing focus opens the pause menu on the local player. The exception is
            // swallowed when there is no local player or Puzzlers component.
            try
            {
                if (SetupUI.Singleton.inputDeviceType == GameManager.InputDeviceType.XR)
                {
                    NetworkManager.SpawnManager.GetLocalPlayerObject().GetComponent<Puzzlers>().canvasActions.OpenPauseMenu();
                }
            }
            catch (NullReferenceException)
            {
            }
        }
    }

    private void OnDisable()
    {
    }

    private void OnApplicationQuit()
    {
    }

    /// <summary>
    /// Reads the whole file, decrypts it and parses the JSON. If the file is missing, a fresh
    /// PlayerData with default values is returned instead.
    /// </summary>
    public PlayerData GetPlayerData()
    {
        if (File.Exists(dataFile))
        {
            string fileData;
            using (StreamReader sr = File.OpenText(dataFile))
            {
                fileData = sr.ReadToEnd();
            }
            string decryptedFileData = SecurityManager.Singleton.AESDecryption(fileData);
            return JsonUtility.FromJson<PlayerData>(decryptedFileData);
        }
        return new PlayerData();
    }
}

/// <summary>
/// JSON payload exchanged during connection approval. StartClient fills only mode, address and
/// access, so the other fields keep their defaults in that message.
/// </summary>
public class Message
{
    public ulong clientId = 0;
    public string address;
    public MessageAction action;
    public string scene;
    public string access;
    public GameManager.Mode mode;
}

/// <summary>
/// Pairs a lobby client id with another client id. Instances are stored through
/// SetupUI.AddQueuePosition.
/// </summary>
public class QueuePosition
{
    public ulong lobbyClientId;
    public ulong clientId;
}
