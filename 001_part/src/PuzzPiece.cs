using UnityEngine;

/// <summary>
/// A piece of a Puzz: where it sits in the puzzle (its target) and what it scores.
/// </summary>
[System.Serializable]
public class PuzzPiece
{
    public string prefabId;
    public Vector3 position;
    public Vector3 rotation;
    public Vector3 scale = Vector3.one;
    public int point;
}
