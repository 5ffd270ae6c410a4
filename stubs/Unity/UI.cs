// Stand-in for Unity's UI packages (UnityEngine.UI, EventSystems, Events, TextMeshPro) and scene management:
// they hold what the game sets; nothing is drawn. Scenes are built by the code registered for their names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    /// <summary>
    /// Persistent calls (a target and a method name, as a prefab keeps them) and listeners added at run time.
    /// </summary>
    [Serializable]
    public class UnityEvent
    {
        [Serializable]
        public class PersistentCall
        {
            public Object target;
            public string methodName;
        }

        public List<PersistentCall> persistentCalls = new List<PersistentCall>();
        readonly List<Action> listeners = new List<Action>();

        public void AddPersistentListener(Object target, string methodName) =>
            persistentCalls.Add(new PersistentCall { target = target, methodName = methodName });

        public void AddListener(Action call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (PersistentCall call in persistentCalls) call.target.GetType().GetMethod(call.methodName, Type.EmptyTypes).Invoke(call.target, null);
            foreach (Action a in listeners.ToList()) a();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Button : Behaviour
    {
        [Serializable]
        public class ButtonClickedEvent : Events.UnityEvent { }

        public bool interactable = true;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Behaviour
    {
        public float value;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        void OnEnable() { current = this; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";

        public void SetText(string sourceText, bool sync = true) => text = sourceText;
    }

    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    /// <summary>
    /// A scene is made by the code registered for its name (what the scene file would hold). Loading one, at the end
    /// of the frame, destroys the objects of the scene before it, but for those kept by DontDestroyOnLoad.
    /// </summary>
    public static class SceneManager
    {
        internal const string dontDestroyOnLoad = "DontDestroyOnLoad";
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static string active = "";

        public static void Register(string sceneName, Action build) => scenes[sceneName] = build;

        public static Scene GetActiveScene() => new Scene { name = active };

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => PlayerLoop.endOfFrame.Add(() => Load(sceneName, mode));

        internal static void Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject g in PlayerLoop.objects.Where(g => g.transform.parent == null && g.scene != dontDestroyOnLoad && !g.asset).ToList())
                {
                    if (Keep(g)) g.scene = sceneName;
                    else PlayerLoop.DestroyNow(g);
                }
            }
            active = sceneName;
            if (scenes.TryGetValue(sceneName, out Action build)) build();
        }

        /// <summary>
        /// Objects a running network session moves along into the next scene.
        /// </summary>
        internal static Func<GameObject, bool> Keep = g => false;

        public static AsyncOperation UnloadSceneAsync(Scene scene) => new AsyncOperation();

        internal static void Reset()
        {
            active = "";
        }
    }
}
