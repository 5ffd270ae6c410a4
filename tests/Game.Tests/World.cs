using System;
using System.Linq;
using PuzzleEQ;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the game as the example does, in this process, and reads what the tests look at.
/// </summary>
static class World
{
    public static string enigmaUrl = (System.Environment.GetEnvironmentVariable("ENIGMA_URL") ?? "http://127.0.0.1:8081") + "/";

    public static void Start(string scene, params string[] settings)
    {
        System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", System.IO.Directory.CreateTempSubdirectory().FullName);
        PlayerLoop.Reset();
        GameManager.trainingMode = GameManager.TrainingMode.DISABLED;
        Scenes.Register(setupUI => Program.Settings(setupUI, scene, settings));
        SceneManager.LoadScene("Bootstrap");
        PlayerLoop.Run(0.1f);
    }

    public static void Until(Func<bool> condition, float timeout = 20) => Assert.True(PlayerLoop.RunUntil(condition, timeout));

    /// <summary>
    /// What the game prints while the action runs, and the frames after it until the output holds what is awaited.
    /// </summary>
    public static string Printed(Action action, string awaited = null)
    {
        System.IO.TextWriter console = Console.Out;
        System.IO.StringWriter output = new System.IO.StringWriter();
        Console.SetOut(output);
        try
        {
            action();
            if (awaited != null) Until(() => output.ToString().Contains(awaited));
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    public static Puzzlers Player => NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject()?.GetComponent<Puzzlers>();

    public static PuzzlerController Controller => Player?.playerObject.GetComponent<PuzzlerController>();

    public static Puzzle Puzzle => LevelManager.Singleton.GetPuzzle(Controller.matchId, Player.NetworkObjectId);

    /// <summary>
    /// From the Menu into a host game of the mode, until the player holds a piece.
    /// </summary>
    public static PuzzlePiece Play(GameManager.Mode mode)
    {
        Start("Menu", "--enigmaUrl", enigmaUrl);
        Until(() => Player != null && SceneManager.GetActiveScene().name == "Menu");
        SetupUI.Singleton.InitializeGameMode(mode);
        Until(() => Controller?.puzzlePiece != null);
        return Controller.puzzlePiece;
    }

    /// <summary>
    /// Drags the held piece onto its target, as the mouse would, and lets the frames move it: a drag moves the piece
    /// by the drag times 0.02 × speed / 10, of which each frame goes 0.02 × speed of the way.
    /// </summary>
    public static void DragToTarget(PuzzlePiece piece)
    {
        float speed = Controller.puzzlerMovement.speed, step = 0.02f * speed / 10 * 0.02f * speed;
        for (int i = 0; i < 3; i++)
        {
            Vector3 d = piece.startingPosition.Value - piece.transform.localPosition;
            global::Play.Input($"drag {d.x / step} {d.y / step}");
            PlayerLoop.Run(0.1f);
        }
    }
}
