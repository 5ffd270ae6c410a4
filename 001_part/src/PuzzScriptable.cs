/*
 * A ScriptableObject asset that wraps one Puzz, created empty, for editing in the inspector.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PuzzScriptable", menuName = "ScriptableObjects/Create Puzz", order = 1)]
public class PuzzScriptable : ScriptableObject
{
    [SerializeField] public Puzz puzzle = new Puzz();
}
