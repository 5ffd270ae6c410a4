/*
 * Serializable record linking a puzzle to an owner id and a match id.
 */
using UnityEngine;

[System.Serializable]
public class Puzzles
{
	public Puzzle puzzle;

	public ulong ownerId;

	public string matchId;
}
