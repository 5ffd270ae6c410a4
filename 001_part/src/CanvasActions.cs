using System.Threading.Tasks;
using PuzzleEQ;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Awake fetches this component, and Start reads its mainCamera.
/// </summary>
[RequireComponent(typeof(PuzzlerController))]
public class CanvasActions : NetworkBehaviour
{
    public enum Canvases
    {
        MAIN,
        GAME,
        MENU
    }

    /// <summary>
    /// Deserializable
    /// </summary>
    private Camera mainCamera;
    private PuzzlerController puzzlerController;

    /// <summary>
    /// Canvas GameObjects
    /// </summary>
    public GameObject mainCanvas;
    public GameObject gameCanvas;

    /// <summary>
    /// Loading Information
    /// </summary>
    public Slider loadingBar;

    /// <summary>
    /// Menu Inforatmion
    /// </summary>
    public GameObject PauseMenu;
    public GameObject canvasSettingsButton;

    /// <summary>
    /// Game Information
    /// </summary>
    public TextMeshProUGUI canvasActionText;
    public TextMeshProUGUI canvasActionNotes;
    public GameObject canvasScorePlayer;
    public GameObject canvasScoreHighest;

    /// <summary>
    /// Privates
    /// </summary>
    private bool wasCursorVisible;

    /// <summary>
    /// Grab the puzzler controller
    /// </summary>
    private void Awake()
    {
        puzzlerController = GetComponent<PuzzlerController>();
    }

    /// <summary>
    /// Grab components
    /// </summary>
    private void Start()
    {
        mainCamera = puzzlerController.mainCamera;
        EnableCanvasActions();
    }

    /// <summary>
    /// Enables canvas actions
    /// </summary>
    public void EnableCanvasActions()
    {
        // Only the Host and Server scenes go on to the game canvas setup. Any other scene besides
        // Menu leaves both canvases as they are.
        switch (SceneManager.GetActiveScene().name)
        {
            case "Menu":
                ShowCanvas(Canvases.MAIN);
                return;
            case "Host":
            case "Server":
                break;
            default:
                return;
        }

        // Agents and non-client instances never show the game HUD.
        if (!puzzlerController.isAgent && IsClient)
        {
            ShowCanvas(Canvases.GAME);

            if (SetupUI.Singleton.inputDeviceType == GameManager.InputDeviceType.Mobile)
            {
                canvasSettingsButton.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Opens the shop menu
    /// </summary>
    public void OpenShopMenu()
    {
        mainCanvas.SetActive(true);
        mainCanvas.GetComponent<Menu>().puzzleBoxMenu.SetActive(true);
    }

    /// <summary>
    /// Fires when enabled
    /// </summary>
    private void OnEnable()
    {
    }

    private void Update()
    {
    }

    /// <summary>
    /// Shows and hides the loading bar
    /// </summary>
    public void ShowLoadingBar(bool active)
    {
        loadingBar.gameObject.SetActive(active);
    }

    /// <summary>
    /// Updates the loading bar progress
    /// </summary>
    public void UpdateLoadingBar(float progress)
    {
        // Progress is divided by 0.9, so an input of 0.9 fills the bar. For example, 0.45 shows
        // 0.5, and anything above 0.9 clamps to 1.
        loadingBar.value = Mathf.Clamp01(progress / .9f);
    }

    /// <summary>
    /// Shows the specified canvas and hides the other
    /// </summary>
    /// <param name="canvas"></param>
    public void ShowCanvas(Canvases canvas)
    {
        switch (canvas)
        {
            case Canvases.MAIN:
                mainCanvas.SetActive(true);
                gameCanvas.SetActive(false);
                break;
            case Canvases.GAME:
                mainCanvas.SetActive(false);
                gameCanvas.SetActive(true);
                break;
            case Canvases.MENU:
                mainCanvas.SetActive(false);
                gameCanvas.SetActive(true);
                break;
        }
    }

    /// <summary>
    /// Opens the pause menu
    /// </summary>
    public void OpenPauseMenu()
    {
        // Only the host freezes time. A remote client keeps running while paused.
        if (IsHost)
        {
            Time.timeScale = 0f;
        }
        // Remembered so ClosePauseMenu can restore the cursor as it was.
        wasCursorVisible = Cursor.visible;
        Cursor.visible = false;
        LevelManager.Singleton.SetCursorLock(CursorLockMode.Confined);
        GameManager.gameState = GameManager.GameStates.Paused;

        // Show our menu canvas if we're in the main menu
        switch (SceneManager.GetActiveScene().name)
        {
            case "Menu":
                ShowCanvas(Canvases.MENU);
                break;
        }

        // If a layer name is missing, NameToLayer gives -1. C# masks the shift count, so 1 << -1
        // shifts by 31 and layer 31 is toggled instead.
        mainCamera.cullingMask &= ~(1 << LayerMask.NameToLayer("Puzzle"));
        mainCamera.cullingMask &= ~(1 << LayerMask.NameToLayer("Puzzle Piece"));
        mainCamera.cullingMask &= ~(1 << LayerMask.NameToLayer("Puzzle Shell"));
        mainCamera.cullingMask &= ~(1 << LayerMask.NameToLayer("Movable"));

        canvasActionText.enabled = false;
        canvasActionNotes.enabled = false;
        // Clears UI focus so no element stays selected when the menu opens.
        EventSystem.current.SetSelectedGameObject(null);
        PauseMenu.SetActive(true);
    }


    /// <summary>
    /// This is async void, so callers cannot await it. The catch keeps failures from escaping to
    /// the synchronization context.
    /// </summary>
    public async void ExitGame()
    {
        try
        {
            ClosePauseMenu();
            Time.timeScale = 1f;
            // A connected client fades out, shuts the network down, then waits 3 s. The offline
            // path hands off to LevelManager instead.
            if (NetworkManager.Singleton.IsConnectedClient) { 
                await SceneFader.Singleton.Fade(true);
                NetworkManager.Singleton.Shutdown();
                await Task.Delay(3000);
            }
            else
            {
                // If no pooled object is owned by this NetworkObjectId, the ?. passes a null
                // matchId.
                LevelManager.Singleton.ExitGame(LevelManager.Singleton.pooledObjects.Find(x => x.ownerId == NetworkObjectId)?.matchId);
            }
        }
        catch (System.Exception) { }
    }

    /// <summary>
    /// Closes the pause menu
    /// </summary>
    public void ClosePauseMenu()
    {
        // IsClient is true on a host too, so both undo the host's time freeze.
        if (IsClient)
        {
            Time.timeScale = 1f;
        }
        Cursor.visible = wasCursorVisible;
        LevelManager.Singleton.SetCursorLock(CursorLockMode.Locked);
        mainCamera.cullingMask |= 1 << LayerMask.NameToLayer("Puzzle");
        mainCamera.cullingMask |= 1 << LayerMask.NameToLayer("Puzzle Piece");
        mainCamera.cullingMask |= 1 << LayerMask.NameToLayer("Puzzle Shell");
        mainCamera.cullingMask |= 1 << LayerMask.NameToLayer("Movable");
        // This layer is re-enabled here but is not hidden in OpenPauseMenu.
        mainCamera.cullingMask |= 1 << LayerMask.NameToLayer("Puzzle Box Container");

        PauseMenu.SetActive(false);
        canvasActionText.enabled = true;
        canvasActionNotes.enabled = true;
    }

    /// <summary>
    /// Continues the game
    /// </summary>
    public void ContinueGame()
    {
        try
        {
            // Writes to PlayerPrefs only when the speed changed. This avoids a disk save on every
            // continue.
            if (PlayerPrefs.GetFloat("speed") != puzzlerController.puzzlerMovement.speed)
            {
                PlayerPrefs.SetFloat("speed", puzzlerController.puzzlerMovement.speed);
                PlayerPrefs.Save();
            }
        }
        catch (System.NullReferenceException) { }
        // The pause state is undone before the game state returns to Playing.
        ClosePauseMenu();
        GameManager.gameState = GameManager.GameStates.Playing;

        // Hide our menu canvas if we're in the main menu
        switch (SceneManager.GetActiveScene().name)
        {
            case "Menu":
                ShowCanvas(Canvases.MAIN);
                break;
        }
    }

    // Shows the puzzle peak
    public void ShowPuzzlePeek()
    {
        // Peeking swaps the Movable layer for the Puzzle Peek layer. HidePuzzlePeek reverses both
        // masks and the state.
        mainCamera.cullingMask |= 1 << LayerMask.NameToLayer("Puzzle Peek");
        mainCamera.cullingMask &= ~(1 << LayerMask.NameToLayer("Movable"));
        GameManager.gameState = GameManager.GameStates.Peeking;
    }

    // Hides the puzzle peek
    public void HidePuzzlePeek()
    {
        mainCamera.cullingMask |= 1 << LayerMask.NameToLayer("Movable");
        mainCamera.cullingMask &= ~(1 << LayerMask.NameToLayer("Puzzle Peek"));
        GameManager.gameState = GameManager.GameStates.Playing;
    }

    /// <summary>
    /// Fires when our network spawns
    /// </summary>
    public override void OnNetworkSpawn()
    {
        // Paired with the removal in OnNetworkDespawn. Without it, a despawned object would still
        // react to scene loads.
        NetworkManager.Singleton.SceneManager.OnSceneEvent += OnSceneEvent;
    }

    /// <summary>
    /// Fires when our network disconnects
    /// </summary>
    public override void OnNetworkDespawn()
    {
        NetworkManager.Singleton.SceneManager.OnSceneEvent -= OnSceneEvent;
    }

    /// <summary>
    /// Handles our scene events
    /// </summary>
    /// <param name="sceneEvent"></param>
    private void OnSceneEvent(SceneEvent sceneEvent)
    {
        switch (sceneEvent.SceneEventType)
        {
            // Only LoadComplete is handled. Every scene other than Menu shows the game canvas.
            case SceneEventType.LoadComplete:
                switch (sceneEvent.SceneName)
                {
                    case "Menu":
                        gameCanvas.SetActive(false);
                        mainCanvas.SetActive(true);
                        break;
                    default:
                        gameCanvas.SetActive(true);
                        mainCanvas.SetActive(false);
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Disconnects the calling client on the server
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void ExitGameServerRpc(ServerRpcParams serverRpcParams = default)
    {
        // The client id comes from the RPC params, not an argument. The caller can only disconnect
        // itself.
        LevelManager.Singleton.DisconnectClient(serverRpcParams.Receive.SenderClientId);
    }

    /// <summary>
    /// Replays the game. If on multiplayer, it'll end their session, if offline it'll just reload the puzzle
    /// </summary>
    public async void PlayAgain()
    {
        Time.timeScale = 1f;
        // Fades once up front. The connected path fades again before shutting down, and the
        // offline path reloads Menu.
        await SceneFader.Singleton.Fade(true);

        if (NetworkManager.Singleton.IsConnectedClient)
        {
            await SceneFader.Singleton.Fade(true);
            NetworkManager.Singleton.Shutdown();
            await Task.Delay(3000);
        }
        else
        {
            SetupUI.Singleton.LoadScene(SceneToLoad.Menu, LoadSceneMode.Single);
        }
    }

    /// <summary>
    /// Adjust the puzzle piece move speed
    /// </summary>
    /// <param name="speed"></param>
    public void SetPuzzlePieceMoveSpeed(float speed)
    {
        // The slider value is scaled by 10, so 0.5 gives a move speed of 5.
        puzzlerController.puzzlerMovement.speed = (speed * 10);
    }
}
