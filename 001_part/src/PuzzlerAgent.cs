using System;
using System.Collections;
using PuzzleEQ;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// ML-Agents agent that drives one puzzle piece through PuzzlerController.
/// </summary>
[RequireComponent(typeof(PuzzlerController))]
public class PuzzlerAgent : Agent
{
    private string currentBrainName;
    private PuzzlePieceSelectors puzzlePieceSelector;
    private PuzzlerController puzzlerController;
    private PuzzlerControls controls;
    private Vector2 agentMovement = Vector2.zero;
    private Vector3 lastPuzzlePiecePosition = Vector3.zero;

    private bool heuristicOnly;
    private bool isMoved;
    private float lastMoveTime;

    /// <summary>
    /// Properties
    /// </summary>
    public string matchId => GetComponent<PuzzlerController>().matchId;

    /// <summary>
    /// Properties
    /// </summary>
    private Puzzle puzzle {
        // Returns null until matchId is set. The lookup needs the parent to carry a Puzzlers
        // component.
        get
        {
            if (matchId == null) { return null; }
            return LevelManager.Singleton.GetPuzzle(matchId, transform.parent.GetComponent<Puzzlers>().NetworkObjectId);
        }
    }

    /// <summary>
    /// Calls GetComponent on every access and may be null, so callers guard against it.
    /// </summary>
    private PuzzlePiece puzzlePiece => GetComponent<PuzzlerController>().puzzlePiece;

    /// <summary>
    /// Called once when simulation starts
    /// </summary>
    private void Start()
    {
        // Grab items from our component and new objects
        puzzlePieceSelector = transform.parent.GetComponent<PuzzlePieceSelectors>();
        // OnEnable runs before Start, so the first OnEnable finds controls null and its catch
        // absorbs that. The controls are enabled here.
        controls = new PuzzlerControls();
        puzzlerController = GetComponent<PuzzlerController>();

        // All three phases share one handler, which ignores Started.
        controls.puzzle.drag.started += OnDragAction;
        controls.puzzle.drag.performed += OnDragAction;
        controls.puzzle.drag.canceled += OnDragAction;
        controls.puzzle.Enable();
    }

    /// <summary>
    /// Called at the beginning of a new episode. Will reset the puzzle pieces back to their original position.
    /// </summary>
    public override void OnEpisodeBegin()
    {
        try
        {
            // Both modes advance the level, and PUZZLEPIECE first resets the drop position.
            // DISABLED does nothing.
            switch (GameManager.trainingMode)
            {
                case GameManager.TrainingMode.PUZZLE:
                    LevelManager.Singleton.episodeComplete = false;
                    LevelManager.Singleton.NextLevel(transform.parent.GetComponent<Puzzlers>().NetworkObjectId);
                    break;
                case GameManager.TrainingMode.PUZZLEPIECE:
                    puzzlePiece?.ResetDropPosition();
                    LevelManager.Singleton.episodeComplete = false;
                    LevelManager.Singleton.NextLevel(transform.parent.GetComponent<Puzzlers>().NetworkObjectId);
                    break;
            }
        }
        catch (NullReferenceException) { return; }
    }

    /// <summary>
    /// Action that moves the agent using a Vector.
    /// </summary>
    public override void OnActionReceived(ActionBuffers actions)
    {
        try
        {
            // Heuristic can only move the agent when puzzlerControls is called
            if (heuristicOnly && !isMoved) { return; }

            // Return nothing if the puzzlePiece is null
            if (puzzlePiece == null) { return; }

            // Grab our vector actions
            float x = puzzlerController.agentSetting.speed * Mathf.Clamp(actions.ContinuousActions[0], -1f, 1f);
            // Each action is clamped to ±1, scaled by speed and rounded to whole units. With speed
            // 3, an action of 0.4 gives 1.2 and moves 1. Any speed below 0.5 always rounds to 0.
            float y = puzzlerController.agentSetting.speed * Mathf.Clamp(actions.ContinuousActions[1], -1f, 1f);
            Vector2 direction = new Vector2(Mathf.Round(x), Mathf.Round(y));

            // apply movement
            puzzlePiece.HandleMove(direction);
            puzzlePieceSelector.puzzlePiecePosition = puzzlePiece.transform.localPosition;

            // Cleared so that, under heuristic control, each Performed input drives at most one
            // step.
            isMoved = false;
        }
        catch (NullReferenceException) { return; }
    }

    /// <summary>
    /// What observations are we sending to our brains?
    /// </summary>
    /// <param name="sensor"></param>
    public override void CollectObservations(VectorSensor sensor)
    {
        try
        {
            Vector3 targetPosition = puzzlePiece.startingPosition.Value;
            Vector3 direction = (targetPosition - puzzlePiece.transform.localPosition).normalized;
            float distance = Vector3.Distance(puzzlePiece.transform.localPosition, targetPosition);


            // Adds four floats: three for direction and one for distance. The behaviour's vector
            // observation size must match.
            sensor.AddObservation(direction);
            sensor.AddObservation(distance);
        }
        catch (NullReferenceException) { return; }
        catch (MissingReferenceException) { return; }
    }

    /// <summary>
    /// Constantly checks to see if the puzzle pieces is stuck in place. If it becomes stuck, it'll move onto the next puzzle piece to solve.
    /// </summary>
    /// <param name="wait"></param>
    /// <returns></returns>
    private IEnumerator CheckPuzzlePieceStatus(float wait)
    {
        // Stall check: runs once per wait, then schedules itself again at the end.
        yield return new WaitForSeconds(wait);
        float minDistance = 0.15f;

        if (puzzlePiece != null)
        {
            // Get the distance between the last position and the current position
            if (Vector3.Distance(lastPuzzlePiecePosition, puzzlePiece.transform.localPosition) < minDistance)
            {
                lastMoveTime += Time.deltaTime;
                // Threshold is 0.15 / speed * 10. With speed 3 that is 0.5. lastMoveTime grows by
                // one frame's deltaTime per check, not by the wait.
                if (lastMoveTime > minDistance / puzzlerController.agentSetting.speed * 10f)
                {
                    // When this is the only piece left out of place, it is centred instead of
                    // skipping to another piece. Zeroing the last position makes the next check
                    // record afresh.
                    if (puzzlePieceSelector.puzzlePieces.FindAll(x => !x.inPosition.Value).Count == 1) {
                        puzzlePiece.CenterPuzzlePiece();
                        lastPuzzlePiecePosition = Vector3.zero;
                    }
                    else
                    {
                        puzzlePieceSelector.NextPuzzlePiece();
                    }

                    lastMoveTime = 0f;
        }
            }
            else
            {
                lastPuzzlePiecePosition = puzzlePiece.transform.localPosition;
                lastMoveTime = 0f;
            }
        }

        StartCoroutine(CheckPuzzlePieceStatus(wait));
    }

    /// <summary>
    /// Updates while the game is in motion
    /// 
    /// Has a built in reward system. If any puzzle pieces are out of position, hit boundaries, etc, the reward will be negative.
    /// Any puzzle pieces in position gives a positive reward
    /// A completed puzzle gives a higher positive reward
    /// </summary>
    private void FixedUpdate()
    {
        try
        {
            // Check if the player hit the boundary and if the puzzle pieces are their if they exist
            // Failure (-) if true
            if (puzzlePiece != null)
            {
                // SetReward replaces the step's reward rather than adding to it, so the last call
                // wins. A boundary hit turns 0.5 into -0.1.
                if (puzzlePiece.pieceEnabled && puzzlePiece.CheckDistance(transform.parent.GetComponent<NetworkObject>().NetworkObjectId)) {
                    SetReward(0.5f);
                }
                else {
                    SetReward(-0.1f);
                }

                if (puzzlePiece.boundaryHit)
                {
                    SetReward(-0.1f);
                }
            }

            // Check to see if all pieces are in the puzzle
            // Static pieces will need to be moved out of place
            if (GameManager.trainingMode != GameManager.TrainingMode.DISABLED)
            {
                switch (GameManager.trainingMode)
                {
                    case GameManager.TrainingMode.PUZZLE:
                        // PUZZLE mode rewards a solved puzzle but does not end the episode here.
                        if (puzzle.allPiecesInPosition.Value) { 
                            SetReward(1f);
                        }
                        break;
                    case GameManager.TrainingMode.PUZZLEPIECE:
                        if (puzzlePiece.inPosition.Value)
                        {
                            // The piece is unlocked before the episode ends, so the reset starts
                            // from a movable piece.
                            puzzlePiece.movable.Value = true;
                            puzzlePiece.pieceEnabled = true;
                            SetReward(1f);
                            EndEpisode();
                        }
                        break;
                }

                // This 0.5 overwrites any 1 set above in the same step.
                if (LevelManager.Singleton.episodeComplete)
                {
                    SetReward(0.5f);
                    EndEpisode();
                }
            }
        }
        catch (NullReferenceException) { return; }
        catch (MissingReferenceException) { return; }
    }

    /// <summary>
    /// To be used with player inputs.
    /// </summary>
    /// <param name="actionsOut"></param>
    public override void Heuristic(in ActionBuffers actionsOut)
    {
        // Never cleared. After the first heuristic call, moves happen only after input.
        heuristicOnly = true;

        ActionSegment<float> act = actionsOut.ContinuousActions;
        act[0] = agentMovement.x;
        act[1] = agentMovement.y;
    }

    /// <summary>
    /// Movement actions for setup
    /// </summary>
    /// <param name="context"></param>
    private void OnDragAction(InputAction.CallbackContext context)
    {
        try
        {
            switch (context.phase)
            {
                case InputActionPhase.Performed:
                    // Canceled only clears isMoved. agentMovement keeps the last drag vector.
                    agentMovement = context.ReadValue<Vector2>();
                    isMoved = true;
                    break;
                case InputActionPhase.Canceled:
                    isMoved = false;
                    break;
            }
        }
        catch (NullReferenceException) { return; }
    }

    /// <summary>
    /// Enables the controls
    /// </summary>
    protected override void OnEnable()
    {
        try
        {
            controls.puzzle.Enable();
        }
        catch (NullReferenceException) { }

        base.OnEnable();
    }

    /// <summary>
    /// Disables the controls
    /// </summary>
    protected override void OnDisable()
    {
        try
        {
            controls.puzzle.Disable();
        }
        catch (NullReferenceException) { }

        base.OnDisable();
    }
}
