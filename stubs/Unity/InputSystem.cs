// Stand-in for Unity's Input System and XR packages: actions fire started/performed/canceled when a device
// would act on them; the devices are not rebuilt, so InputSystem.Perform/Cancel deliver input by action name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public class InputAction
    {
        public struct CallbackContext
        {
            internal object value;

            public InputActionPhase phase { get; internal set; }
            public Type valueType => value?.GetType();
            public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
        }

        public string name { get; }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction(string name) { this.name = name; }

        public void Enable()
        {
            if (!InputSystem.actions.Contains(this)) InputSystem.actions.Add(this);
        }

        public void Disable()
        {
            InputSystem.actions.Remove(this);
        }

        internal void Trigger(InputActionPhase phase, object value)
        {
            CallbackContext context = new CallbackContext { phase = phase, value = value };
            (phase == InputActionPhase.Started ? started : phase == InputActionPhase.Performed ? performed : canceled)?.Invoke(context);
        }
    }

    public class InputActionMap
    {
        public InputAction[] actions { get; }

        public InputActionMap(string name, params string[] actionNames)
        {
            actions = actionNames.Select(n => new InputAction(n)).ToArray();
        }

        public InputAction FindAction(string actionName) => actions.First(a => a.name == actionName);

        public void Enable()
        {
            foreach (InputAction a in actions) a.Enable();
        }

        public void Disable()
        {
            foreach (InputAction a in actions) a.Disable();
        }
    }

    public static class InputSystem
    {
        internal static readonly List<InputAction> actions = new List<InputAction>();

        /// <summary>
        /// What a device does to every enabled action of that name: started, then performed with the value.
        /// </summary>
        public static void Perform(string actionName, object value = null)
        {
            foreach (InputAction a in actions.Where(a => a.name == actionName).ToList())
            {
                a.Trigger(InputActionPhase.Started, value);
                a.Trigger(InputActionPhase.Performed, value);
            }
        }

        public static void Cancel(string actionName)
        {
            foreach (InputAction a in actions.Where(a => a.name == actionName).ToList()) a.Trigger(InputActionPhase.Canceled, null);
        }

        internal static void Reset() => actions.Clear();
    }

    /// <summary>
    /// Invokes its Unity events: each names an action and the method (taking a CallbackContext) that its started,
    /// performed and canceled phases call, as the prefab wires them.
    /// </summary>
    public class PlayerInput : MonoBehaviour
    {
        [Serializable]
        public class ActionEvent
        {
            public string actionName;
            public MonoBehaviour target;
            public string methodName;
        }

        public Camera camera;
        public List<ActionEvent> actionEvents = new List<ActionEvent>();
        readonly List<InputAction> actions = new List<InputAction>();

        void OnEnable()
        {
            foreach (ActionEvent e in actionEvents)
            {
                InputAction action = new InputAction(e.actionName);
                Action<InputAction.CallbackContext> invoke = context => PlayerLoop.Call(e.target, e.methodName, context);
                action.started += invoke;
                action.performed += invoke;
                action.canceled += invoke;
                action.Enable();
                actions.Add(action);
            }
        }

        void OnDisable()
        {
            foreach (InputAction a in actions) a.Disable();
            actions.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.XR
{
    public class TrackedPoseDriver : MonoBehaviour { }
}

namespace UnityEngine.XR.Interaction.Toolkit
{
    /// <summary>
    /// No controller is attached: haptic impulses are kept in the order they were sent.
    /// </summary>
    public class XRController : MonoBehaviour
    {
        public List<(float amplitude, float duration)> hapticImpulses = new List<(float, float)>();

        public bool SendHapticImpulse(float amplitude, float duration)
        {
            hapticImpulses.Add((amplitude, duration));
            return true;
        }
    }
}
