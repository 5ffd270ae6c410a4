/*
 * Holds one tunable agent movement speed as a ScriptableObject asset, limited in the Inspector to
 * 4.5–12.
 */
using Nethereum.ABI.Model;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

using Net.Shared;
using PuzzleEQ;

[System.Serializable]
[CreateAssetMenu( fileName = "AgentSettings", menuName = "ScriptableObjects/Agent Settings", order = 1)]
public class AgentSettings : ScriptableObject
{
	[Range(4.5f, 12f)]
	public float speed = 4.5f;
}
