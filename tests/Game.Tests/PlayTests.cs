/*
 * Plays puzzles in the in-process World and checks scoring, snapping and boundaries, piece
 * selection, popper speed, pausing, the way back to the menu, and audio. World.Play starts a mode
 * and gives back a piece, Play.Input sends named inputs, and PlayerLoop.Frame or Run advance time;
 * most checks move a piece, send "press", then read the piece's inPosition and the score text.
 */
using System.Linq;
using PuzzleEQ;
using UnityEngine;
using Xunit;

public class PlayTests
{
    [Fact]
    public void SinglePlayerPuzzleIsPlayedThrough()
    {
        PuzzlePiece piece = World.Play(GameManager.Mode.JIGSAW);
        Puzzle puzzle = World.Puzzle;
        Assert.Equal("puzzle.001", puzzle.puzzlePrefabId.Value.ToString());
        Assert.Contains("/images/puzzles/puzzle.001.png", puzzle.puzzleConfiguration.sceneInformation[0].puzzles[0].textureURL);
        // In JIGSAW mode all six pieces of puzzle.001 start out of place.
        Assert.Equal(6, puzzle.puzzle.Count(x => !x.inPosition.Value));

        World.DragToTarget(piece);
        Play.Input("press");
        Assert.True(piece.inPosition.Value);
        // The score text is always nine digits, so it parses as an int.
        Assert.Matches("^[0-9]{9}$", puzzle.scoreText.text);
        int score = int.Parse(puzzle.scoreText.text);
        Assert.True(score > 0);

        // Places each piece the controller offers next until none is left out of place; the puzzle
        // then counts as complete and puzzle.002 follows.
        while (puzzle.puzzle.Any(x => !x.inPosition.Value))
        {
            World.Until(() => World.Controller.puzzlePiece != null && !World.Controller.puzzlePiece.inPosition.Value);
            World.DragToTarget(World.Controller.puzzlePiece);
            Play.Input("press");
        }
        Assert.True(puzzle.allPiecesInPosition.Value);
        Assert.True(int.Parse(puzzle.scoreText.text) > score);
        World.Until(() => World.Puzzle != null && World.Puzzle.puzzlePrefabId.Value.ToString() == "puzzle.002");
    }

    [Fact]
    public void FillPercentageDecidesTheMovablePiecesPerMode()
    {
        World.Play(GameManager.Mode.JIGSAW);
        Assert.All(World.Puzzle.puzzle, x => Assert.False(x.inPosition.Value));
        World.Play(GameManager.Mode.NORMAL);
        // NORMAL starts with three of the pieces already placed, as its fill percentage decides.
        Assert.Equal(3, World.Puzzle.puzzle.Count(x => x.inPosition.Value));

        // the next puzzle fills by its own percentage
        Puzzle puzzle = World.Puzzle;
        PuzzleConfiguration configuration = puzzle.puzzleConfiguration;
        // Puzzle index 1 is puzzle.002; its fill is set to 10 and the compressed configuration
        // written back, so NextLevel builds puzzle.002 from the changed value and places none of
        // its pieces.
        configuration.sceneInformation[0].puzzles[1].fillPercentage = 10;
        puzzle.configuration.Value = SecurityManager.Singleton.Compress(JsonUtility.ToJson(configuration));
        LevelManager.Singleton.NextLevel(World.Player.NetworkObjectId);
        Assert.Equal("puzzle.002", World.Puzzle.puzzlePrefabId.Value.ToString());
        Assert.Equal(0, World.Puzzle.puzzle.Count(x => x.inPosition.Value));
    }

    [Fact]
    public void AConfigurationErrorLoadsNoLevel()
    {
        World.Start("Menu", "--enigmaUrl", World.enigmaUrl + "missing/");
        World.Until(() => Play.Canvas() == "MAIN");
        string printed = World.Printed(() =>
        {
            SetupUI.Singleton.InitializeGameMode(GameManager.Mode.NORMAL);
            PlayerLoop.Run(3);
        });
        Assert.DoesNotContain("Exception", printed);
        Assert.Null(World.Puzzle);
    }

    [Fact]
    public void APieceSnapsOnlyNearItsTargetAndStaysInTheBoundaries()
    {
        PuzzlePiece piece = World.Play(GameManager.Mode.NORMAL);
        Vector3 target = piece.startingPosition.Value;
        // At 0.06 off its target on x the piece must not snap, while 0.04 further down must, so
        // the snap distance lies between the two.
        piece.transform.localPosition = target + new Vector3(0.06f, 0, 0);
        Play.Input("press");
        Assert.False(piece.inPosition.Value);

        // Forty large drags push the piece as far as it can go; it must stop at the boundary, near
        // 12.5 on x and 13.6 on y.
        for (int i = 0; i < 40; i++)
        {
            Play.Input("drag 5000 5000");
            PlayerLoop.Frame();
        }
        Assert.InRange(piece.transform.localPosition.x, 12.45f, 12.5f);
        Assert.InRange(piece.transform.localPosition.y, 13.55f, 13.6f);

        // A move back to the left must free the piece from the boundary.
        Play.Input("move -10 0");
        PlayerLoop.Frame();
        Assert.True(piece.transform.localPosition.x < 12.4f);

        piece.transform.localPosition = target + new Vector3(0.04f, 0, 0);
        Play.Input("press");
        Assert.True(piece.inPosition.Value);
        // A snap puts the piece exactly on its starting position.
        Assert.Equal(target, piece.transform.localPosition);
    }

    [Fact]
    public void SelectorWrapsAroundTheUnplacedPieces()
    {
        World.Play(GameManager.Mode.JIGSAW);
        PuzzlePieceSelectors selectors = World.Player.GetComponent<PuzzlePieceSelectors>();
        PuzzlePiece first = selectors.puzzlePieces[0], last = selectors.puzzlePieces[5];
        // From piece 0, "previous" wraps to the last of the six, "scroll 1" wraps forward to the
        // first and "scroll -1" back to the last.
        selectors.SetPlayerPuzzlePiece(0);
        Play.Input("previous");
        Assert.Same(last, World.Controller.puzzlePiece);
        Play.Input("scroll 1");
        Assert.Same(first, World.Controller.puzzlePiece);
        Play.Input("scroll -1");
        Assert.Same(last, World.Controller.puzzlePiece);
    }

    [Fact]
    public void PopperSpeedFollowsPlacedPiecesWithinItsLimits()
    {
        World.Play(GameManager.Mode.TIMED);
        Puzzle puzzle = World.Puzzle;
        float start = puzzle.popperSpeed;
        // Each ADD lowers popperSpeed; twenty more must clamp it at popperSpeedMin, and twenty
        // REMOVE at popperSpeedMax.
        puzzle.HandlePopperSpeed(PuzzlePiecePointType.ADD);
        Assert.True(puzzle.popperSpeed < start);
        for (int i = 0; i < 20; i++) puzzle.HandlePopperSpeed(PuzzlePiecePointType.ADD);
        Assert.Equal(puzzle.popperSpeedMin, puzzle.popperSpeed);
        for (int i = 0; i < 20; i++) puzzle.HandlePopperSpeed(PuzzlePiecePointType.REMOVE);
        Assert.Equal(puzzle.popperSpeedMax, puzzle.popperSpeed);

        int placed = puzzle.puzzle.Count(x => x.inPosition.Value);
        // Running just past popperSpeedMax seconds must take at least one placed piece out again.
        PlayerLoop.Run(puzzle.popperSpeedMax + 0.1f);
        Assert.True(puzzle.puzzle.Count(x => x.inPosition.Value) < placed);
    }

    [Fact]
    public void PauseStopsTimeAndContinueKeepsTheSpeed()
    {
        World.Play(GameManager.Mode.NORMAL);
        CanvasActions canvas = World.Player.canvasActions;
        Play.Input("pause");
        Assert.Equal("PAUSE", Play.Canvas());
        // Pausing stops time and hides the Puzzle Piece layer from the main camera.
        Assert.Equal(0, Time.timeScale);
        Assert.Equal(GameManager.GameStates.Paused, GameManager.gameState);
        Assert.Equal(0, World.Controller.mainCamera.cullingMask & 1 << LayerMask.NameToLayer("Puzzle Piece"));

        // 1.5 set on the pause menu must be stored as 15 under "speed", ten times the value
        // passed.
        canvas.SetPuzzlePieceMoveSpeed(1.5f);
        Play.Input("continue");
        Assert.Equal(1, Time.timeScale);
        Assert.Equal(GameManager.GameStates.Playing, GameManager.gameState);
        Assert.Equal(15, PlayerPrefs.GetFloat("speed"));
        Assert.NotEqual(0, World.Controller.mainCamera.cullingMask & 1 << LayerMask.NameToLayer("Puzzle Piece"));

        // Peeking shows the Puzzle Peek layer and unpeeking hides it again.
        Play.Input("peek");
        Assert.NotEqual(0, World.Controller.mainCamera.cullingMask & 1 << LayerMask.NameToLayer("Puzzle Peek"));
        Play.Input("unpeek");
        Assert.Equal(0, World.Controller.mainCamera.cullingMask & 1 << LayerMask.NameToLayer("Puzzle Peek"));
    }
}

/// <summary>
/// After exit or play again from the pause menu, time runs again and a new game takes input at
/// once.
/// </summary>
public class MenuReturnTests
{
    [Fact]
    public void AfterExitOrPlayAgainFromThePauseMenuANewGamePlaysAtOnce()
    {
        World.Play(GameManager.Mode.NORMAL);
        Play.Input("pause");
        Play.Input("exit");
        World.Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Menu" && Play.Canvas() == "MAIN");
        // Pause had set timeScale to 0; the return to the menu must set it back to 1.
        Assert.Equal(1, Time.timeScale);
        Assert.Empty(Object.FindObjectsOfType<Puzzle>());

        SetupUI.Singleton.InitializeGameMode(GameManager.Mode.NORMAL);
        World.Until(() => World.Controller.puzzlePiece != null);
        Assert.Equal("GAME", Play.Canvas());
        PuzzlePiece piece = World.Controller.puzzlePiece;
        Vector3 at = piece.transform.localPosition;
        // The drag must move the piece, which shows input works after the return.
        Play.Input("drag 100 0");
        PlayerLoop.Frame();
        Assert.NotEqual(at, piece.transform.localPosition);

        Play.Input("pause");
        Play.Input("again");
        World.Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Menu");
        SetupUI.Singleton.InitializeGameMode(GameManager.Mode.NORMAL);
        World.Until(() => World.Controller.puzzlePiece != null);
        Assert.Equal("GAME", Play.Canvas());
    }
}

public class AudioTests
{
    [Fact]
    public void MenuMusicFadesInAndPlacedPiecesPlayTheClipsInTurn()
    {
        World.Start("Menu", "--enigmaUrl", World.enigmaUrl);
        World.Until(() => Play.Canvas() == "MAIN");
        AudioSource source = LevelManager.Singleton.audioManager.GetComponent<AudioSource>();
        // The menu plays its "menu" clip unmuted and fades the volume up to at least 0.75.
        Assert.Equal("menu", source.clip.name);
        Assert.False(source.mute);
        World.Until(() => source.volume >= 0.75f);

        World.Play(GameManager.Mode.JIGSAW);
        source = LevelManager.Singleton.audioManager.GetComponent<AudioSource>();
        string[] clips = new string[3];
        for (int i = 0; i < 3; i++)
        {
            // Only the third placement comes after 5.1 seconds of play, and the clip it must play
            // is piece1 again.
            if (i == 2) PlayerLoop.Run(5.1f);
            World.Until(() => World.Controller.puzzlePiece != null && !World.Controller.puzzlePiece.inPosition.Value);
            World.DragToTarget(World.Controller.puzzlePiece);
            Play.Input("press");
            // The last entry of oneShots is the clip this placement played.
            clips[i] = source.oneShots.Last().name;
        }
        Assert.Equal(new[] { "piece1", "piece2", "piece1" }, clips);
    }

    [Fact]
    public void ScorePanelShowsNineDigitsWhenScoresAreShown()
    {
        World.Play(GameManager.Mode.NORMAL);
        GameViewer viewer = World.Player.canvasActions.canvasScorePlayer.GetComponent<GameViewer>();
        // 42 shows as 000000042; disabling the viewer resets the text to nine zeros, and with
        // displayScore false a new score leaves the zeros.
        viewer.SetScore(42);
        Assert.Equal("000000042", viewer.score.text);
        viewer.gameObject.SetActive(false);
        Assert.Equal("000000000", viewer.score.text);
        ScoreManager.Singleton.displayScore = false;
        viewer.SetScore(7);
        Assert.Equal("000000000", viewer.score.text);
    }
}
