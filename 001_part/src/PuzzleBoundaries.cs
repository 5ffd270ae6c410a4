/*
 * Serializable float bounds on the X and Y axes, each with a default.
 */
using UnityEngine;

[System.Serializable]
public class PuzzleBoundaries
{
    public float 

    minX = -12.5f,

    maxX = 12.5f,

    minY = -16.6f,

    maxY = 13.6f;
}
