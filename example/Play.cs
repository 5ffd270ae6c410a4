// A person's side of the example: typed lines delivered as the Input System and the menu buttons would, and what
// the screen would show.
using System;
using System.Globalization;
using System.Linq;
using PuzzleEQ;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public static class Play
{
    /// <summary>
    /// A line the example can't carry out: a missing or bad number, or nothing there for it to act on.
    /// </summary>
    sealed class NotPlayable : Exception { }

    static float Number(string[] words, int index) =>
        words.Length > index && float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : throw new NotPlayable();

    static Puzzlers LocalPuzzlers()
    {
        NetworkObject player = NetworkManager.Singleton == null ? null : NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject();
        return player == null ? null : player.GetComponent<Puzzlers>();
    }

    static Puzzlers Local() => LocalPuzzlers() ?? throw new NotPlayable();

    /// <summary>
    /// The shop's panel, when it shows.
    /// </summary>
    static PuzzleBox Shop() => PuzzleBox.Singleton != null && PuzzleBox.Singleton.isActiveAndEnabled ? PuzzleBox.Singleton : throw new NotPlayable();

    /// <summary>
    /// The child of the shop's list that the line's number names.
    /// </summary>
    static Transform Child(Transform list, string[] words)
    {
        int index = (int)Number(words, 1);
        return index >= 0 && index < list.childCount ? list.GetChild(index) : throw new NotPlayable();
    }

    /// <summary>
    /// Whose puzzle the screen shows: the scene's agent when training, else the local player.
    /// </summary>
    static Puzzlers Shown() => SceneManager.GetActiveScene().name == "Trainee"
        ? UnityEngine.Object.FindObjectsOfType<Puzzlers>().FirstOrDefault(x => x.isAgent) : LocalPuzzlers();

    static PuzzlerController Controller() => Shown()?.playerObject.GetComponent<PuzzlerController>();

    /// <summary>
    /// move x y, drag x y, press, trigger, next, previous, scroll ±1, pause, continue, peek, unpeek, exit, again,
    /// a mode name as the menu's buttons call InitializeGameMode, shop, and the shop's clicks: box n, piece n, buy; with
    /// XR, point x y moves the preferred hand there. A line it can't carry out prints "? line" and the game goes on.
    /// </summary>
    public static void Input(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        try
        {
            Carry(words);
        }
        catch (NotPlayable)
        {
            Console.WriteLine("? " + line);
        }
    }

    static void Carry(string[] words)
    {
        switch (words[0])
        {
            case "move":
            case "drag":
                InputSystem.Perform(words[0], new Vector2(Number(words, 1), Number(words, 2)));
                break;
            case "press":
                InputSystem.Perform("pressed");
                InputSystem.Cancel("pressed");
                break;
            case "trigger":
            case "next":
            case "previous":
                InputSystem.Perform(words[0]);
                break;
            case "point":
                PuzzlerHand hand = Controller()?.puzzlerHand ?? throw new NotPlayable();
                hand.trackedReference.position = new Vector3(Number(words, 1), Number(words, 2), hand.trackedReference.position.z);
                InputSystem.Perform("xr");
                break;
            case "scroll":
                InputSystem.Perform("scroll", new Vector2(0, Number(words, 1)));
                break;
            case "pause":
                InputSystem.Perform("settings");
                break;
            case "peek":
                InputSystem.Perform("peek");
                break;
            case "unpeek":
                InputSystem.Cancel("peek");
                break;
            case "continue":
                Local().canvasActions.ContinueGame();
                break;
            case "exit":
                Local().canvasActions.ExitGame();
                break;
            case "again":
                Local().canvasActions.PlayAgain();
                break;
            case "shop":
                Local();
                SetupUI.Singleton.StartShopper();
                break;
            case "box":
                Child(Shop().puzzleBoxTransform, words).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                break;
            case "piece":
                UnityEngine.UI.Button piece = Child(Shop().puzzleBoxPiecesTransform, words).GetComponent<PuzzleBoxPiece>().button;
                if (piece.interactable) piece.onClick.Invoke();
                break;
            case "buy":
                Shop().buyButton.onClick.Invoke();
                break;
            default:
                if (!Enum.TryParse(words[0], out GameManager.Mode mode)) throw new NotPlayable();
                SetupUI.Singleton.InitializeGameMode(mode);
                break;
        }
    }

    /// <summary>
    /// The local player's canvas shown: MAIN, GAME or PAUSE.
    /// </summary>
    public static string Canvas()
    {
        CanvasActions canvas = LocalPuzzlers()?.canvasActions;
        if (canvas == null) return "";
        if (canvas.PauseMenu.activeInHierarchy) return "PAUSE";
        return canvas.mainCanvas.activeInHierarchy ? "MAIN" : canvas.gameCanvas.activeInHierarchy ? "GAME" : "";
    }

    /// <summary>
    /// The scene, the network role, the canvas, a server's clients and matches, the player's puzzle and score.
    /// </summary>
    public static string Status()
    {
        NetworkManager network = NetworkManager.Singleton;
        string role = network == null || !network.IsListening ? "offline" : network.IsHost ? "host" : network.IsServer ? "server" : "client";
        string status = $"[{SceneManager.GetActiveScene().name}] {role}";
        if (role != "offline") status += " 127.0.0.1:" + network.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>().ConnectionData.Port;
        status += $" | canvas {Canvas()}";
        if (role == "server" && MatchManager.Singleton != null)
        {
            status += $" | clients {network.ConnectedClientsIds.Count} matches {MatchManager.Singleton.matches.Count}";
            if (LevelManager.Singleton.audioManager.GetComponent<AudioSource>().mute) status += " | muted";
        }
        if (PuzzleBox.Singleton != null && PuzzleBox.Singleton.isActiveAndEnabled)
        {
            status += $" | boxes {PuzzleBox.Singleton.puzzleBoxTransform.childCount} | pieces";
            foreach (Transform child in PuzzleBox.Singleton.puzzleBoxPiecesTransform)
            {
                PuzzleBoxPiece piece = child.GetComponent<PuzzleBoxPiece>();
                status += $" {piece.tokenId}{(piece.owned ? " owned" : piece.button.GetComponent<UnityEngine.UI.Image>().color == Color.green ? " in cart" : "")},";
            }
            status += " | " + PuzzleBox.Singleton.buyButtonText.text;
        }
        PuzzlerController controller = Controller();
        Puzzle puzzle = controller == null || LevelManager.Singleton == null ? null : LevelManager.Singleton.GetPuzzle(controller.matchId, Shown().NetworkObjectId);
        if (puzzle != null)
        {
            status += $" | puzzle {puzzle.puzzlePrefabId.Value} in position {puzzle.puzzle.Count(x => x.inPosition.Value)}/{puzzle.puzzle.Count} score {puzzle.scoreText.text}";
        }
        return status;
    }

    /// <summary>
    /// The status and the held piece with its place and target.
    /// </summary>
    public static string Screen()
    {
        PuzzlerController controller = Controller();
        PuzzlePiece piece = controller?.puzzlePiece;
        string agent = controller != null && controller.isAgent ? $" | agent reward {controller.GetComponent<PuzzlerAgent>().GetCumulativeReward():0.00} episodes {controller.GetComponent<PuzzlerAgent>().CompletedEpisodes}" : "";
        if (piece == null) return Status() + agent;
        Vector3 at = piece.transform.localPosition, target = piece.startingPosition.Value;
        return Status() + agent + $" | holding {piece.name} at ({at.x:0.00}, {at.y:0.00}) target ({target.x:0.00}, {target.y:0.00})";
    }
}
