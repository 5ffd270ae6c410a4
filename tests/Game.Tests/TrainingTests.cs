/*
 * Exercises the Trainee scene in both training modes, and the Menu in XR input mode, steering the
 * game only through simulated input. The training tests move the agent's held piece one normalized
 * drag per frame toward its starting position until it snaps, then check rewards, episode counts
 * and the next puzzle. The XR tests put a button or piece 5 units along a hand's forward ray and
 * fire the trigger. They then check which hand clicked, which picked the piece, and which received
 * the snap haptics.
 */
using System.Linq;
using PuzzleEQ;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;
using Xunit;

public class TrainingTests
{
    /// <summary>
    /// One frame's drag of the agent's held piece toward its target, as a player's input reaches the heuristic.
    /// </summary>
    static bool DraggedIn(PuzzlePiece held)
    {
        // A piece already in position ends the caller's wait. Otherwise one unit-length drag
        // toward the target is queued, and the caller keeps running frames.
        if (held.inPosition.Value) return true;
        // startingPosition is the piece's target in local space. The z part is dropped, so the
        // drag stays in the puzzle plane.
        Vector3 d = held.startingPosition.Value - held.transform.localPosition;
        InputSystem.Perform("drag", (Vector2)new Vector3(d.x, d.y, 0).normalized);
        return false;
    }

    [Fact]
    public void AnAgentsEpisodeMovesAndSnapsAPieceByDragInputAndIsRewarded()
    {
        World.Start("Trainee", "--trainingMode", "PUZZLE", "--enigmaUrl", World.enigmaUrl);
        Assert.Equal(GameManager.TrainingMode.PUZZLE, GameManager.trainingMode);
        // Exactly one Puzzlers must be the agent; Single throws otherwise.
        Puzzlers agent = Object.FindObjectsOfType<Puzzlers>().Single(x => x.isAgent);
        PuzzlerController controller = agent.agentPrefab.GetComponent<PuzzlerController>();
        PuzzlerAgent puzzlerAgent = agent.agentPrefab.GetComponent<PuzzlerAgent>();
        World.Until(() => controller.puzzlePiece != null);
        PuzzlePiece piece = controller.puzzlePiece;
        Vector3 start = piece.transform.localPosition;

        float reward = 0;
        World.Until(() =>
        {
            if (piece.inPosition.Value) return true;
            // The reward is sampled every frame until the snap, so it holds the value from just
            // before snapping.
            reward = puzzlerAgent.GetCumulativeReward();
            return DraggedIn(piece);
        });
        Assert.NotEqual(start, piece.transform.localPosition);
        // Snapping one piece must add 0.5 to the cumulative reward, compared to three decimal
        // places.
        Assert.Equal(0.5f, puzzlerAgent.GetCumulativeReward() - reward, 3);

        Puzzle puzzle = LevelManager.Singleton.GetPuzzle(controller.matchId, agent.NetworkObjectId);
        // Every remaining piece is then dragged in one held piece at a time, since the controller
        // hands over a new out-of-position piece after each snap.
        while (puzzle.puzzle.Any(x => !x.inPosition.Value))
        {
            World.Until(() => controller.puzzlePiece != null && !controller.puzzlePiece.inPosition.Value);
            PuzzlePiece held = controller.puzzlePiece;
            World.Until(() => DraggedIn(held));
        }
        // Finishing the puzzle must complete an episode and put a different Puzzle object on the
        // same match and player.
        int episodes = puzzlerAgent.CompletedEpisodes;
        World.Until(() => puzzlerAgent.CompletedEpisodes > episodes);
        World.Until(() => LevelManager.Singleton.GetPuzzle(controller.matchId, agent.NetworkObjectId) is Puzzle next && next != puzzle);
    }

    [Fact]
    public void EachPieceTrainingEpisodeBeginsWithTheTrainingPieceHeldOutOfPosition()
    {
        // PUZZLEPIECE mode trains on the one piece named by trainingPuzzlePiece, which the
        // controller must be holding.
        World.Start("Trainee", "--trainingMode", "PUZZLEPIECE", "--trainingPuzzlePiece", "PUZZLE__001___PIECE__002", "--enigmaUrl", World.enigmaUrl);
        Puzzlers agent = Object.FindObjectsOfType<Puzzlers>().Single(x => x.isAgent);
        PuzzlerController controller = agent.agentPrefab.GetComponent<PuzzlerController>();
        PuzzlerAgent puzzlerAgent = agent.agentPrefab.GetComponent<PuzzlerAgent>();
        World.Until(() => controller.puzzlePiece != null);
        PuzzlePiece piece = controller.puzzlePiece;
        Assert.Equal("piece.002", piece.name);
        int episodes = puzzlerAgent.CompletedEpisodes;

        World.Until(() => DraggedIn(piece));
        // After the training piece snaps, the controller gets a new piece object. One more second
        // of frames lets the episode count settle at exactly one more.
        World.Until(() => controller.puzzlePiece != null && controller.puzzlePiece != piece);
        PlayerLoop.Run(1);
        Assert.Equal(episodes + 1, puzzlerAgent.CompletedEpisodes);
        // The next episode again holds piece.002 out of position, in puzzle.001.
        Assert.Equal("piece.002", controller.puzzlePiece.name);
        Assert.False(controller.puzzlePiece.inPosition.Value);
        Assert.Equal("puzzle.001", LevelManager.Singleton.GetPuzzle(controller.matchId, agent.NetworkObjectId).puzzlePrefabId.Value.ToString());
    }
}

public class XRTests
{
    static PuzzlerController XR(params string[] settings)
    {
        // Starts the Menu with XR as the input device plus any extra settings, and waits until the
        // local player's controller is enabled.
        World.Start("Menu", new[] { "--inputDeviceType", "XR", "--enigmaUrl", World.enigmaUrl }.Concat(settings).ToArray());
        World.Until(() => World.Player != null && World.Controller.isActiveAndEnabled);
        return World.Controller;
    }

    /// <summary>
    /// Drops z so distances are measured in the puzzle plane only.
    /// </summary>
    static Vector3 Flat(Vector3 v) => new Vector3(v.x, v.y, 0);

    static bool Clicked(PuzzlerHand hand)
    {
        bool clicked = false;
        // A fresh UI-layer button with a collider, placed 5 units along the hand's forward ray,
        // records whether the trigger clicked it.
        GameObject button = new GameObject("Button") { layer = LayerMask.NameToLayer("UI") };
        button.AddComponent<BoxCollider>();
        button.AddComponent<Button>().onClick.AddListener(() => clicked = true);
        button.transform.position = hand.transform.position + hand.transform.forward * 5;
        Play.Input("trigger");
        // Destroy takes effect at the end of the frame, so one frame runs to remove the button
        // before the next check.
        Object.Destroy(button);
        PlayerLoop.Frame();
        return clicked;
    }

    [Fact]
    public void OnlyThePreferredHandsTriggerClicksAndShowsItsLine()
    {
        PuzzlerController xr = XR();
        Assert.Same(World.Player.XRPrefab, xr.gameObject);
        // With default settings the right hand is preferred: only it clicks, and only its line
        // renderer is enabled.
        Assert.True(Clicked(xr.rightHand));
        Assert.False(Clicked(xr.leftHand));
        Assert.True(xr.rightHand.GetComponent<LineRenderer>().enabled);
        Assert.False(xr.leftHand.GetComponent<LineRenderer>().enabled);
    }

    [Fact]
    public void TheTriggerPicksAPieceAndASnapPulsesThePreferredHand()
    {
        PuzzlerController xr = XR();
        SetupUI.Singleton.InitializeGameMode(GameManager.Mode.JIGSAW);
        World.Until(() => xr.puzzlePiece != null);
        PuzzlePiece other = World.Puzzle.puzzle.First(x => x != xr.puzzlePiece);
        // Another piece becomes a selector piece on the Puzzle Box Container layer, in the right
        // hand's ray, so the trigger picks it instead of the held one.
        other.isSelectorPiece = true;
        other.gameObject.layer = LayerMask.NameToLayer("Puzzle Box Container");
        other.transform.position = xr.rightHand.transform.position + xr.rightHand.transform.forward * 5;
        Play.Input("trigger");
        Assert.Same(other, xr.puzzlePiece);

        // The target is converted from the parent's local space and sent as a world point. Frames
        // then run until the piece is within 0.01 of its target in the plane, and a second trigger
        // drops it in.
        Vector3 target = other.transform.parent.TransformPoint(other.startingPosition.Value);
        Play.Input($"point {target.x} {target.y}");
        World.Until(() => Vector3.Distance(Flat(other.transform.localPosition), Flat(other.startingPosition.Value)) < 0.01f);
        Play.Input("trigger");
        Assert.True(other.inPosition.Value);
        // Exactly one impulse, with the hapticSnappedIn amplitude and duration, goes to the right
        // hand, and none to the left.
        Assert.Equal(new[] { (xr.hapticSnappedIn.amplitude, xr.hapticSnappedIn.duration) }, xr.rightHand.GetComponent<XRController>().hapticImpulses);
        Assert.Empty(xr.leftHand.GetComponent<XRController>().hapticImpulses);
    }
}
