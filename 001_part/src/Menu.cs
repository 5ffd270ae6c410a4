using UnityEngine;

/// <summary>
/// The main canvas' menu, with its puzzle box (shop) panel; showing it plays the menu music.
/// </summary>
public class Menu : MonoBehaviour
{
    public GameObject puzzleBoxMenu;

    private void OnEnable()
    {
        if (LevelManager.Singleton != null)
        {
            LevelManager.Singleton.audioManager.PlayMainMenuAudio();
        }
    }
}
