using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public partial class PuzzlePiece
{
    /// <summary>
    /// Shows the piece as its prefab id: named after it, at its starting place, rotation and scale, its collider
    /// taking its mesh.
    /// </summary>
    public void Render()
    {
        name = prefabId.Value.ToString();
        transform.localScale = startingScale.Value;
        ResetPosition();
        sharedMesh = GetComponent<MeshFilter>().sharedMesh;
        GetComponent<MeshCollider>().sharedMesh = sharedMesh;
    }

    [ClientRpc]
    void RemovePuzzlePieceFromPuzzleClientRpc(string meshName, ulong poppet, ulong popper, PoolObjectTypes poolObjectType, FixedString32Bytes puzzlePrefabId, ClientRpcParams clientRpcParams = default)
    {
        RemovePuzzlePieceFromPuzzle(meshName, poppet, popper, poolObjectType, puzzlePrefabId);
    }
}
