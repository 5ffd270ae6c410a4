/*
 * A ScriptableObject asset that wraps one private, serialized PuzzleAudioInformation; it can be
 * edited in the inspector, but no other code can reach it.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PuzzleAudioInformationScriptable", menuName = "ScriptableObjects/Puzzle Audio Information", order = 1)]
public class PuzzleAudioInformationScriptable : ScriptableObject
{
    [SerializeField] private PuzzleAudioInformation puzzleAudioInformation = new PuzzleAudioInformation();
}
