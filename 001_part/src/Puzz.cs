using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A puzzle's data: its pieces, scale, popper speeds and the boundaries its pieces move in.
/// </summary>
[System.Serializable]
public class Puzz
{
    public string prefabId;
    public Vector3 puzzleScale = Vector3.one;
    public float popperSpeed = 5;
    public float popperSpeedIncrement = 0.1f;
    public float popperSpeedMin = 5;
    public float popperSpeedMax = 5;
    public PuzzleBoundaries boundaries = new PuzzleBoundaries();
    public List<PuzzPiece> puzzPieces = new List<PuzzPiece>();
}
