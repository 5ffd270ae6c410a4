using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// The networked prefabs the level hands out, by name.
/// </summary>
public class ObjectPool : MonoBehaviour
{
    // SINGLETON
    public static ObjectPool SharedInstance;
    public static ObjectPool Singleton { get { return SharedInstance; } }

    public List<GameObject> pooledPrefabs = new List<GameObject>();

    private void Awake()
    {
        SharedInstance = this;
    }

    /// <summary>
    /// A new instance of the pooled prefab of that name, not yet spawned.
    /// </summary>
    public NetworkObject GetNetworkObject(string prefabName)
    {
        GameObject prefab = pooledPrefabs.Find(x => x.name == prefabName);
        return Instantiate(prefab).GetComponent<NetworkObject>();
    }
}
