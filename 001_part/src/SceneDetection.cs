using System.Collections;
using PuzzleEQ;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Moves the player from the running session to another: the network is shut down, then the player connects as a
/// client with the mode (the lobby's port, or the shop's for SHOP).
/// </summary>
public class SceneDetection : MonoBehaviour
{
    // SINGLETON
    public static SceneDetection SharedInstance;
    public static SceneDetection Singleton { get { return SharedInstance; } }

    private void Awake()
    {
        SharedInstance = this;
    }

    public void Shutdown(GameManager.Mode mode)
    {
        NetworkManager.Singleton.Shutdown();
        StartCoroutine(Connect(mode));
    }

    private IEnumerator Connect(GameManager.Mode mode)
    {
        while (NetworkManager.Singleton.ShutdownInProgress)
        {
            yield return null;
        }

        SetupUI.Singleton.StartClient(mode);
    }
}
