/*
 * Scene-wide fade controller reached through a static Singleton set in Awake. XR fades through the
 * main camera's CameraFader animator; other devices fade through a canvas animator. Both are
 * driven by a "fade" bool.
 */
using System.Threading.Tasks;
using UnityEngine;

public class SceneFader : MonoBehaviour
{
    public GameObject cameraFader;
    public GameObject canvasFader;
    public Animator canvasTransition;
    public Animator cameraTransition;

    // SINGLETON
    public static SceneFader SharedInstance;
    public static SceneFader Singleton { get { return SharedInstance; } }

    void Awake()
    {
        SharedInstance = this;
    }

    // Start is called before the first frame update
    void Start()
    {
        if (SetupUI.Singleton.inputDeviceType != PuzzleEQ.GameManager.InputDeviceType.XR) {
            canvasFader.SetActive(true);
        }
    }

    /// <summary>
    /// This async void wrapper is for callers that fire the fade without awaiting its 2-second
    /// wait.
    /// </summary>
    public async void Fader(bool faded) {
        await Fade(faded);
    }

    /// <summary>
    /// It sets the fade flag, then always waits 2000 ms, even when a missing animator's exception
    /// was swallowed, so awaiting callers get a fixed transition time.
    /// </summary>
    public async Task Fade(bool faded) {
        try {
            if (SetupUI.Singleton.inputDeviceType == PuzzleEQ.GameManager.InputDeviceType.XR) {
                Camera.main.GetComponentInChildren<CameraFader>().transition.SetBool("fade", faded);
            } else {
                canvasTransition.SetBool("fade", faded);
            }
        } catch (System.NullReferenceException) {
        } catch (MissingReferenceException) {
        }
        await Task.Delay(2000);
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
