/*
 * Keeps one player's unplaced puzzle pieces for a match and decides which piece that player holds,
 * then hands it to the PuzzlerController. InitPuzzlePieceSelector fills and shuffles the list from
 * the level's pooled objects. It then starts a coroutine that, after each delay, picks a piece
 * when none is held and, outside piece-training mode, moves on once the held piece is placed or
 * the puzzle is complete. PuzzlePieceSelector turns an index, a step direction or a name into a
 * choice, and SetPlayerPuzzlePiece enables, positions and assigns the chosen piece. Every index
 * refers to the filtered view of pieces not yet in position, so indices shift as pieces are
 * placed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PuzzleEQ;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using static PuzzleEQ.GameManager;
using static PuzzleEQ.PlayerSettings;

/// <summary>
/// Settings passed to PuzzlePiece.Enable. SetPlayerPuzzlePiece fills only the kinematic,
/// player-piece, gravity, rotation-reset and owner fields and leaves the rest at their defaults.
/// </summary>
[Serializable]
public class PuzzlePieceConfiguration
{
    public bool gravity = true;
    public bool isKinematic, isPlayerPiece, resetStartingRotation;
    public ulong ownerId;
    public FixedString64Bytes matchId;
    public FixedString32Bytes puzzlePrefabId;
    public bool pieceSelectable;
    public Vector3 puzzleScale;
    public Vector3 startingPosition;
    public Vector3 startingScale;
    public Vector3 startRotationVector3;
    public int point;
    public bool movable;
    public bool inPosition;
}
[RequireComponent(typeof(Puzzlers))] public class PuzzlePieceSelectors: NetworkBehaviour
{
    /// <summary>
    /// Set by InitPuzzlePieceSelector. While it is null, the puzzle property returns null and the
    /// completion checks are skipped.
    /// </summary>
    string matchId;
    private bool allowPuzzlePieceSelection = true;

    private Puzzle puzzle
    {
        get
        {
            if(matchId == null)
                return null;
            // Looked up on every read by match and by this selector's NetworkObjectId, so nothing
            // is cached.
            return LevelManager.Singleton.GetPuzzle(matchId, NetworkObjectId);
        }
    }

    [SerializeField]public List<PuzzlePiece> puzzlePieces = new List<PuzzlePiece>();
    [SerializeField] public PuzzlePiece puzzlePiece;
    /// <summary>
    /// Local position saved from the previous piece. The next selected piece is placed here,
    /// shifted 0.5 units toward negative z.
    /// </summary>
    public Vector3 puzzlePiecePosition = Vector3.zero;
    /// <summary>
    /// Index into the unplaced-piece view, not into puzzlePieces. It no longer matches the same
    /// piece once a piece is placed and the view shrinks.
    /// </summary>
    int currentPuzzlePieceSelected;
    private bool puzzlePieceSelectorEnabled = true;
    private bool hasPuzzlePieceEnabled;

    private PuzzlerController puzzlerController
    {
        get
        {
            // Resolved on every read through the Puzzlers component's player object; nothing is
            // cached.
            return GetComponent<Puzzlers>().playerObject.GetComponent<PuzzlerController>();
        }
    }
    private List<PuzzlePiece> puzzlePieceSelector
    {
        get
        {
            // Builds a new list on each read that holds only pieces whose inPosition is false, so
            // two reads within one method can differ if a piece is placed between them. The setter
            // replaces the whole backing list.
            return puzzlePieces.FindAll(x =>
            {
                return !x.inPosition.Value;
            });
        }
        set
        {
            puzzlePieces = value;
        }
    }

    TrainingMode trainingMode = GameManager.trainingMode;

    public void Awake()
    {
    }

    public void Start()
    {
        // Re-reads the global training mode; the field initializer captured it when the component
        // was created.
        trainingMode = GameManager.trainingMode;
    }
    
    public override void OnNetworkSpawn()
    {
    }

    /// <summary>
    /// Self-repeating loop. Each pass waits the controller's delay, acts, then starts a fresh copy
    /// of itself, so it runs until the GameObject is deactivated or destroyed.
    /// </summary>
    private IEnumerator HandleSelectorState()
    {
        yield return new WaitForSeconds(puzzlerController.puzzlerMovement.delay);
        if(puzzlePiece == null)
        {
            // With nothing held, NextPuzzlePiece keeps the current index and picks from there.
            NextPuzzlePiece();
        }else
        {
            // Reset Selector Piece if assembled 
            if(puzzle != null && puzzle.allPiecesInPosition.Value)
            {
                puzzlePieceSelectorEnabled = false;
                if(puzzlePiece != null)
                {
                    puzzlePiece.DisableSelectorPiece();
                    ResetPuzzlePiece();
                }
            }
            
            // Reset if in position
            if(puzzlePiece != null)
            {
                // In piece-training mode a placed piece stays held and the loop does not advance.
                if(puzzlePiece.inPosition.Value && trainingMode != GameManager.TrainingMode.PUZZLEPIECE)
                {
                    ResetPuzzlePiece();
                    NextPuzzlePiece();
                }
            }
        }

        StartCoroutine(HandleSelectorState());
    }

    private void ResetPuzzlePiece()
    {
        // Clears both references so the controller stops sending input to the old piece.
        puzzlePiece = null;
        puzzlerController.puzzlePiece = null;
    }

    public void ResetPuzzlePieceSelector()
    {
        // Empties only the backing list. The held piece, the index and the running loop are left
        // as they are.
        puzzlePieces.Clear();
    }
    public void InitPuzzlePieceSelector(FixedString64Bytes _matchId)
    {
        matchId = _matchId.Value;
        var isAgent = GetComponent<Puzzlers>().isAgent;

        // Only pooled puzzle pieces of this match that are owned by this selector's network object
        // are considered.
        foreach(var pooledObject in LevelManager.Singleton.pooledObjects.FindAll(x => x.matchId == matchId && x.type == PoolObjectTypes.PuzzlePiece && x.ownerId == NetworkObjectId))
        {
            var pieceToAdd = pooledObject.networkObject.gameObject.GetComponent<PuzzlePiece>();
            // Pieces already in position or not activated are skipped, and Contains prevents
            // duplicates when this method runs again.
            if(!pieceToAdd.inPosition.Value && pieceToAdd.activated)
            {
                if(!puzzlePieces.Contains(pieceToAdd))
                    puzzlePieces.Add(pieceToAdd);
            }
        }
        
        // Shuffled, so the stepping order through the pieces is randomised.
        puzzlePieces = GameUtils.Shuffle(puzzlePieces);

        puzzlePieceSelectorEnabled = true;

        // Starts the selection loop, which makes its first pick after one delay.
        StartCoroutine(HandleSelectorState());
    }

    /// <summary>
    /// i indexes the unplaced list, direction is the step (+1, -1 or 0) used to skip placed
    /// pieces, and puzzlePieceName picks a piece by name.
    /// </summary>
    public void PuzzlePieceSelector(int i = 0, int direction = 0, string puzzlePieceName = null)
    {
        if (!allowPuzzlePieceSelection)
            return;
        if (GameManager.trainingMode == TrainingMode.PUZZLEPIECE && GameManager.trainingPuzzlePiece != GameManager.TrainingPuzzlePiece.None)
        {
            string[] separator = new string[1] { "___" };
            // Takes the text after the first "___" in the enum name, lowercases it and turns "__"
            // into ".". For example, an enum name X___wing__left gives "wing.left", which is then
            // matched against prefabId.
            puzzlePieceName = GameManager.trainingPuzzlePiece.ToString().Split(separator, StringSplitOptions.RemoveEmptyEntries)[1].ToLower().Replace("__", ".");
            // FindIndex yields -1 when no unplaced piece matches, and then nothing is selected.
            i = puzzlePieceSelector.FindIndex(x => x.prefabId.Value.Equals(puzzlePieceName) && !x.inPosition.Value);
            if (i != -1)
                SetPlayerPuzzlePiece(i);
            return;
        }
        try
        {
            // Nothing is selected when no piece is left unplaced or the puzzle reports all pieces
            // in position.
            if (puzzlePieceSelector.Count == 0)
                return;
            if (puzzle != null && puzzle.allPiecesInPosition.Value)
                return;
            if (puzzlePieceName != null)
            {
                if (puzzlePiece != null)
                {
                    // A named request is turned into an index and the method runs again with it;
                    // when it matches the current index, it falls through with that index, and a
                    // name that matches no unplaced piece keeps the current one.
                    if (puzzlePieceName != puzzlePiece.name)
                    {
                        i = puzzlePieceSelector.FindIndex(x => x.name.Equals(puzzlePieceName) && !x.inPosition.Value);
                        if (i != -1)
                        {
                            if (i != currentPuzzlePieceSelected)
                            {
                                PuzzlePieceSelector(i, 0, null);
                                return;
                            }
                        }
                        else
                            return;
                    }
                }
            }
            if (puzzlePiece != null)
            {
                // The outgoing piece's local position is saved so the new piece appears where the
                // old one was.
                puzzlePiecePosition = puzzlePiece.transform.localPosition;
                puzzlePiece.DisableSelectorPiece();
            }
            puzzlePiece = puzzlePieceSelector[i];
            // The view is rebuilt on each read, so this check catches a piece placed since the
            // view was built. The search then steps by direction and wraps at both ends.
            if (puzzlePiece.inPosition.Value)
            {
                // Example: with 4 unplaced pieces, i = 2 and direction 1, nextIndex becomes 3,
                // which meets Count - 1 and wraps to 0; i = 0 with direction -1 wraps to 3.
                int nextIndex = i + direction;
                if (nextIndex >= puzzlePieceSelector.Count - 1)
                    nextIndex = 0;
                if (nextIndex < 0)
                    nextIndex = puzzlePieceSelector.Count - 1;
                PuzzlePieceSelector(nextIndex, direction, null);
            }
            else
            {
                SetPlayerPuzzlePiece(i);
            }
        }
        catch (ArgumentOutOfRangeException ex)
        {
            // An index left over from a longer view lands here, for example 4 after the view
            // shrank to 4 entries. Selection then restarts at index 0 if any piece remains.
            Debug.Log("ArgumentOutOfRangeException: " + i.ToString());
            if (puzzlePieceSelector.Count <= 0)
                return;
            PuzzlePieceSelector(0, 0, null);
            return;
        }
    }
    /// <summary>
    /// Gives the piece at index i of the unplaced view to the player. It drops a different
    /// previously held piece, enables this one as a kinematic player piece owned by this network
    /// object, places it and hands it to the controller.
    /// </summary>
    public void SetPlayerPuzzlePiece(int i)
    {
        try
        {
            LevelManager.Singleton.SetCursorLock(CursorLockMode.Locked);
            
            if (puzzlePiece != null)
            {
                // PuzzlePieceSelector assigns puzzlePiece to this entry before calling, so the
                // drop happens on the training-mode path or for outside callers that switch
                // pieces.
                if(puzzlePiece != puzzlePieceSelector[i])
                {
                    puzzlePiece.currentlySelectedPuzzlePiece = false;
                    puzzlePiece.Drop();
                }
            }
            
            puzzlePiece = puzzlePieceSelector[i];
            puzzlePiece.pieceSelectable = true;
            currentPuzzlePieceSelected = i;
            
            puzzlePiece.Enable(new PuzzlePieceConfiguration
            {
                isKinematic = true,
                isPlayerPiece = true,
                gravity = true,
                resetStartingRotation = true,
                ownerId = NetworkObjectId
            });
            // Example: a saved position of (0, 1, 2) puts the piece at (0, 1, 1.5).
            puzzlePiece.transform.localPosition = puzzlePiecePosition + new Vector3(0,0,-.5f);
            hasPuzzlePieceEnabled = true; 
            GetComponent<Puzzlers>().playerObject.GetComponent<PuzzlerController>().puzzlePiece = puzzlePiece;

            if (IsClient)
            {
                if(SetupUI.Singleton.inputDeviceType == GameManager.InputDeviceType.Mobile)
                {
                    // On mobile, further selection is blocked for puzzlePieceSelectorSpeed seconds
                    // after each pick, and ResetPuzzlePieceSelection lifts the block.
                    allowPuzzlePieceSelection = false;
                    StartCoroutine(ResetPuzzlePieceSelection(puzzlePieceSelectorSpeed));
                }
                
            }
        }
        catch(MissingReferenceException)
        {
        }
    }

    IEnumerator ResetPuzzlePieceSelection(float wait)
    {
        yield return new WaitForSeconds(wait);
        allowPuzzlePieceSelection = true;
    }

    public void NextPuzzlePiece()
    {
        if(!allowPuzzlePieceSelection)
            return;
        // Once the held piece is placed and let go, the next piece has moved into its index.
        int i = currentPuzzlePieceSelected + (puzzlePiece == null ? 0 : 1);
        // Example: with 3 unplaced pieces, index 2 and a piece held, i becomes 3 and wraps to 0.
        if (i >= puzzlePieceSelector.Count)
            i = 0;
        PuzzlePieceSelector(i, 1, null);
    }

    public void PreviousPuzzlePiece()
    {
        if(!allowPuzzlePieceSelection)
            return;
        int i = currentPuzzlePieceSelected - 1;
        // Stepping back from index 0 wraps to the last unplaced piece.
        if (i < 0)
            i = puzzlePieceSelector.Count - 1;
        PuzzlePieceSelector(i, -1, null);
    }
}
