/*
 * A ScriptableObject asset that stores a player's position, rotation and enabled flag.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PlayerPositionScriptable", menuName = "ScriptableObjects/Player Position", order = 1)]
public class PlayerPositionScriptable : ScriptableObject
{
    public Vector3 position;
    public Quaternion rotation;
    public bool enabled;
}
