// Stand-in for the Unity engine's player loop: the live objects, Instantiate and Destroy, the messages found
// by name and invoked through reflection (so Harmony patches on them run), and the fixed step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<Component> live = new List<Component>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static int nextOrder;

        /// <summary>Called at the start of each step to deliver network messages that are due.</summary>
        internal static event Action deliverMessages;
        /// <summary>Called after Start and before the components' FixedUpdate (RoR2Application.onFixedUpdate).</summary>
        internal static event Action beforeFixedUpdate;

        /// <summary>One fixed step, in the order the engine runs it.</summary>
        public static void Step()
        {
            // A step sends only Start and FixedUpdate, then runs physics; there is no Update,
            // LateUpdate or rendering as in Unity's frame loop.
            Time.Advance();
            deliverMessages?.Invoke();
            foreach (Component c in live.ToArray())
            {
                if (!c.destroyed && !c.started && (!(c is Behaviour b) || b.enabled))
                {
                    c.started = true;
                    SendMessage(c, "Start");
                }
            }
            beforeFixedUpdate?.Invoke();
            foreach (Component c in live.Where(c => c.started).OrderBy(ExecutionOrder).ThenBy(c => c.order).ToArray())
            {
                if (!c.destroyed && (!(c is Behaviour b) || b.enabled)) SendMessage(c, "FixedUpdate");
            }
            Physics.Simulate(Time.fixedDeltaTime);
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
            live.RemoveAll(c => c.destroyed);
        }

        /// <summary>The live (not destroyed, not prefab) components of a type, in creation order.</summary>
        public static IEnumerable<T> Live<T>() where T : Component =>
            live.OfType<T>().Where(c => !c.destroyed).ToArray();

        private static int ExecutionOrder(Component c) =>
            c.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        internal static void Register(Component component)
        {
            component.order = ++nextOrder;
            live.Add(component);
            SendMessage(component, "Awake");
            if (!(component is Behaviour b) || b.enabled) SendMessage(component, "OnEnable");
        }

        /// <summary>Invokes a message on a component by name, any visibility; an exception is logged, as Unity does.</summary>
        internal static void SendMessage(Component component, string message, params object[] args)
        {
            MethodInfo method = FindMessage(component.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(component, method.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (messageCache.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length <= 1);
            messageCache[(type, message)] = found;
            return found;
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj && !pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            // Destroying a Transform component does nothing here, with no message, whereas Unity
            // refuses it and logs an error.
            if (obj is GameObject go)
            {
                Component[] components = go.GetComponentsInChildren<Component>();
                bool isLive = !go.isPrefab;
                if (isLive)
                {
                    foreach (Component c in components)
                        if (c is Behaviour b && b.enabled) SendMessage(c, "OnDisable");
                    foreach (Component c in components) SendMessage(c, "OnDestroy");
                }
                foreach (Component c in go.GetComponentsInChildren<Component>())
                {
                    c.destroyed = true;
                    c.gameObject.destroyed = true;
                }
                go.transform.parent = null;
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (!c.gameObject.isPrefab)
                {
                    if (c is Behaviour b && b.enabled) SendMessage(c, "OnDisable");
                    SendMessage(c, "OnDestroy");
                }
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
        }

        /// <summary>
        /// Clones the hierarchy and its components; public fields are copied, and references into the original's
        /// own hierarchy point at the clones. Awake and OnEnable run once the whole clone exists.
        /// </summary>
        internal static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(original.transform, map).gameObject;
            clone.name = original.name + "(Clone)";
            clone.transform.SetPositionAndRotation(position, rotation);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component source && !(source is Transform)) CopyFields(source, (Component)pair.Value, map);
            foreach (Component c in clone.GetComponentsInChildren<Component>())
            {
                c.gameObject.isPrefab = false;
                Register(c);
            }
            return clone;
        }

        private static Transform CloneTree(Transform source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.gameObject.name, true) { layer = source.gameObject.layer };
            map[source.gameObject] = copy;
            map[source] = copy.transform;
            copy.transform.localPosition = source.localPosition;
            copy.transform.localRotation = source.localRotation;
            copy.transform.localScale = source.localScale;
            foreach (Component c in source.gameObject.components)
                if (!(c is Transform) && !c.destroyed) map[c] = copy.AddComponent(c.GetType());
            foreach (Transform child in source.children) CloneTree(child, map).parent = copy.transform;
            return copy.transform;
        }

        private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            if (source is Behaviour sb) ((Behaviour)target).enabled = sb.enabled;
            // Only public, non-readonly fields of the component's own classes are copied; Unity's
            // Instantiate also copies private fields marked SerializeField.
            for (Type t = source.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly) continue;
                    object value = field.GetValue(source);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    else if (value is Object[] array)
                    {
                        Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++)
                            copy.SetValue(array[i] != null && map.TryGetValue(array[i], out Object m) ? m : array[i], i);
                        value = copy;
                    }
                    field.SetValue(target, value);
                }
            }
        }
    }

    public static class Time
    {
        private static int steps;

        /// <summary>
        /// Fixed at 0.02 with no setter; in Unity fixedDeltaTime is settable, and 0.02 is only its
        /// default.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static float fixedTime => steps * fixedDeltaTime;
        /// <summary>
        /// time and unscaledTime both return fixedTime here; in Unity they advance with frames, and
        /// unscaledTime ignores timeScale, which this stub lacks.
        /// </summary>
        public static float time => fixedTime;
        public static float unscaledTime => fixedTime;

        internal static void Advance() => steps++;
    }
}
