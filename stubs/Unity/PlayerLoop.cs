// Stand-in for the Unity player's frame loop: Awake/OnEnable/Start/FixedUpdate/Update/coroutines/LateUpdate,
// deferred Destroy and scene loads, async continuations on the main thread, Time advancing by a fixed step.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Action> endOfFrame = new List<Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static MainThreadContext context = new MainThreadContext();

        sealed class MainThreadContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> posts = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => posts.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
        }

        /// <summary>
        /// Runs one frame of the player.
        /// </summary>
        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            foreach (MonoBehaviour m in Live().Where(m => !m.started).ToList())
            {
                if (!m.isActiveAndEnabled || m.started) continue;
                m.started = true;
                Call(m, "Start");
            }
            // FixedUpdate runs exactly once per frame here whenever timeScale is above zero. Unity
            // runs it as many times as whole fixed steps fit into the elapsed scaled time, which
            // can be zero or several times per frame.
            if (Time.timeScale > 0)
            {
                foreach (MonoBehaviour m in Live().ToList()) if (m.isActiveAndEnabled && m.started) Call(m, "FixedUpdate");
            }
            while (context.posts.TryDequeue(out var post)) Guard(() => post.Item1(post.Item2));
            foreach (MonoBehaviour m in Live().ToList()) if (m.isActiveAndEnabled && m.started) Call(m, "Update");
            foreach (MonoBehaviour m in Live().ToList())
            {
                foreach (Coroutine c in m.coroutines.ToList()) if (m.gameObject.activeInHierarchy) Guard(c.Step);
            }
            foreach (MonoBehaviour m in Live().ToList()) if (m.isActiveAndEnabled && m.started) Call(m, "LateUpdate");
            while (pendingDestroy.Count > 0 || endOfFrame.Count > 0)
            {
                List<Object> destroy = pendingDestroy.ToList();
                pendingDestroy.Clear();
                foreach (Object o in destroy) DestroyNow(o);
                List<Action> actions = endOfFrame.ToList();
                endOfFrame.Clear();
                foreach (Action a in actions) Guard(a);
            }
            Time.frameCount++;
            // Each frame advances time by fixedDeltaTime times timeScale, regardless of wall-clock
            // time. Unity instead measures the real time the frame took.
            Time.deltaTime = Time.fixedDeltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
        }

        /// <summary>
        /// Runs frames until the condition holds or the wall-clock timeout passes; tells whether it holds.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return condition();
                Frame();
                if (context.posts.IsEmpty) Thread.Sleep(0);
            }
            return true;
        }

        /// <summary>
        /// Runs the frames of the given span of game time.
        /// </summary>
        public static void Run(float seconds)
        {
            for (int i = 0; i < Math.Ceiling(seconds / Time.fixedDeltaTime); i++) Frame();
        }

        /// <summary>
        /// Destroys every object and forgets the player's state, as a fresh start of the player.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject g in objects.ToList()) DestroyNow(g);
            pendingDestroy.Clear();
            endOfFrame.Clear();
            // continuations of the last start's awaits keep the old context and never run
            context = new MainThreadContext();
            Time.time = 0;
            Time.timeScale = 1;
            Time.frameCount = 0;
            Application.quitRequested = false;
            PlayerPrefs.DeleteAll();
            SceneManager.Reset();
            Unity.Netcode.NetworkManager.Singleton = null;
            UnityEngine.InputSystem.InputSystem.Reset();
        }

        static IEnumerable<MonoBehaviour> Live() =>
            objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(m => !m.destroyed);

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour m) || m.awakened) return;
            m.awakened = true;
            Call(m, "Awake");
            if (m.enabled && m.gameObject.activeInHierarchy) Call(m, "OnEnable");
        }

        internal static void Activate(GameObject g)
        {
            foreach (MonoBehaviour m in g.components.OfType<MonoBehaviour>().ToList())
            {
                if (!m.awakened) Awaken(m);
                else if (m.enabled) Call(m, "OnEnable");
            }
        }

        internal static void Deactivate(GameObject g)
        {
            foreach (MonoBehaviour m in g.components.OfType<MonoBehaviour>().ToList())
            {
                m.StopAllCoroutines();
                if (m.awakened && m.enabled) Call(m, "OnDisable");
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (GameObject child in g.transform.Hierarchy().Reverse().ToList())
                {
                    if (child.activeInHierarchy) Deactivate(child);
                    foreach (MonoBehaviour m in child.components.OfType<MonoBehaviour>().ToList()) if (m.awakened) Call(m, "OnDestroy");
                    foreach (Component c in child.components) c.destroyed = true;
                    child.destroyed = true;
                    objects.Remove(child);
                }
                g.transform.parent?.children.Remove(g.transform);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour m)
                {
                    m.StopAllCoroutines();
                    if (m.awakened && m.enabled && m.gameObject.activeInHierarchy) Call(m, "OnDisable");
                    if (m.awakened) Call(m, "OnDestroy");
                }
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else
            {
                // A ScriptableObject or other non-component Object is only flagged as destroyed
                // here. Unity calls its OnDisable and OnDestroy.
                o.destroyed = true;
            }
        }

        /// <summary>
        /// Calls a message method (Awake, Update, OnApplicationFocus…) of a behaviour if it has one; exceptions are logged as Unity does.
        /// </summary>
        public static void Call(MonoBehaviour m, string method, params object[] args)
        {
            MethodInfo info = Find(m.GetType(), method);
            if (info == null) return;
            Guard(() => info.Invoke(m, info.GetParameters().Length == 0 ? null : args));
        }

        static MethodInfo Find(Type type, string method)
        {
            if (methods.TryGetValue((type, method), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(mi => mi.Name == method && mi.GetParameters().Length <= 1);
                if (found != null) break;
            }
            return methods[(type, method)] = found;
        }

        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e);
            }
        }
    }

    /// <summary>
    /// Unity's serializer rules: what a new or instantiated object's serialized fields hold.
    /// </summary>
    internal static class Serializer
    {
        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized &&
            (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !typeof(Delegate).IsAssignableFrom(f.FieldType);

        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerialized(f)) yield return f;
                }
            }
        }

        static bool IsSerializableClass(Type t) =>
            t.IsClass && t != typeof(string) && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t) &&
            t.IsSerializable && !t.IsAbstract && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null;

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        /// <summary>
        /// Makes an object as Unity does: strings, lists, arrays and serializable classes in serialized fields are never null.
        /// </summary>
        internal static object Create(Type type, int depth = 0)
        {
            object o = Activator.CreateInstance(type, true);
            // Filling stops once depth passes 6, so deeper serializable classes, lists and strings
            // stay null. Unity's serializer allows 10 levels of nesting.
            if (depth > 6) return o;
            foreach (FieldInfo f in Fields(type))
            {
                if (f.GetValue(o) != null) continue;
                Type t = f.FieldType;
                if (t == typeof(string)) f.SetValue(o, "");
                else if (t.IsArray) f.SetValue(o, Array.CreateInstance(t.GetElementType(), 0));
                else if (IsList(t) || IsSerializableClass(t)) f.SetValue(o, Create(t, depth + 1));
            }
            return o;
        }

        internal static GameObject CloneHierarchy(GameObject source, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CloneObjects(source, map);
            clone.name = source.name + "(Clone)";
            // The parent setter keeps the clone's world position, so the clone's local values
            // relative to the parent change. Unity's Instantiate with a parent instead places the
            // clone relative to that parent.
            if (parent != null) clone.transform.parent = parent;
            else clone.transform.localPosition = source.transform.position;
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    foreach (FieldInfo f in Fields(pair.Key.GetType()))
                    {
                        if (Copy(f.GetValue(pair.Key), f.FieldType, map, out object value)) f.SetValue(pair.Value, value);
                    }
                }
            }
            foreach (GameObject g in clone.transform.Hierarchy()) if (g.activeInHierarchy) PlayerLoop.Activate(g);
            return clone;
        }

        static GameObject CloneObjects(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject g = new GameObject(source.name) { tag = source.tag, layer = source.layer };
            g.SetActiveQuietly(source.activeSelf);
            g.transform.localPosition = source.transform.localPosition;
            g.transform.localRotation = source.transform.localRotation;
            g.transform.localScale = source.transform.localScale;
            map[source] = g;
            map[source.transform] = g.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform)
            {
                CloneObjects(child.gameObject, map).transform.SetParentQuietly(g.transform);
            }
            return g;
        }

        /// <summary>
        /// Copies a serialized value: references inside the cloned hierarchy point at their clones, serializable classes and lists are copied.
        /// </summary>
        static bool Copy(object value, Type type, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            if (value == null || value is string || type.IsValueType) return true;
            if (value is Object o)
            {
                if (map.TryGetValue(o, out Object mapped)) copy = mapped;
                return true;
            }
            if (value is Array array)
            {
                Array a = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    Copy(array.GetValue(i), type.GetElementType(), map, out object item);
                    a.SetValue(item, i);
                }
                copy = a;
                return true;
            }
            if (IsList(type))
            {
                System.Collections.IList list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (object element in (System.Collections.IList)value)
                {
                    Copy(element, type.GetGenericArguments()[0], map, out object item);
                    list.Add(item);
                }
                copy = list;
                return true;
            }
            if (!IsSerializableClass(value.GetType())) return false;
            object instance = Activator.CreateInstance(value.GetType(), true);
            foreach (FieldInfo f in Fields(value.GetType()))
            {
                if (Copy(f.GetValue(value), f.FieldType, map, out object field)) f.SetValue(instance, field);
            }
            copy = instance;
            return true;
        }
    }
}
