// Stand-in for the Unity engine's object model (UnityEngine): no renderer, only what the plugin,
// the other stand-ins and the start call. Objects, components, messages and the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>Destroys at once (the engine waits for the frame's end): a GameObject with its
        /// children and components, a component, or an asset.</summary>
        public static void Destroy(Object target)
        {
            if (target == null) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                // Only OnDestroy is sent here, while Unity first sends OnDisable to each enabled
                // behaviour it destroys.
                foreach (Behaviour b in go.components.OfType<Behaviour>().Where(b => b.awoken).ToArray()) Engine.Send(b, "OnDestroy");
                foreach (Component c in go.components) c.destroyed = true;
                go.transform.SetParent(null);
                Engine.scene.Remove(go);
            }
            else if (target is Component c)
            {
                // Destroying a Transform silently does nothing here, while Unity logs an error
                // telling you to destroy the GameObject instead.
                if (c is Transform) return;
                if (c is Behaviour b && b.awoken) Engine.Send(b, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            target.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject can be copied here; any other Object throws InvalidCastException,
            // while Unity also copies a component together with its GameObject.
            var source = (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(source, map);
            copy.name = source.name + "(Clone)";
            foreach (Object made in map.Values) Remap(made, map);
            // Every copied behaviour is woken, even one under an inactive object; Unity sends
            // Awake and OnEnable only once the object is active in the hierarchy.
            foreach (Behaviour b in map.Values.OfType<Behaviour>()) b.Wake();
            return (T)(Object)copy;
        }

        static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.activeSelf) { layer = source.layer };
            Engine.scene.Add(go);
            map[source] = go;
            go.components.Clear();
            foreach (Component c in source.components)
            {
                var made = (Component)c.MemberwiseClone();
                made.gameObject = go;
                go.components.Add(made);
                map[c] = made;
                if (made is Transform t) { go.transform = t; t.children = new List<Transform>(); t.parent_ = null; }
                if (made is Behaviour b) b.awoken = false;
                made.OnCloned();
            }
            foreach (Transform child in source.transform.children) Clone(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        /// <summary>Points every reference and array inside a copy at the copies.</summary>
        static void Remap(Object made, Dictionary<Object, Object> map)
        {
            for (Type type = made.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(made);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(made, mapped);
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object item && map.TryGetValue(item, out Object m)) copy.SetValue(m, i);
                        field.SetValue(made, copy);
                    }
                }
        }

        /// <summary>
        /// Components on inactive objects are included here, while Unity's FindObjectsOfType leaves
        /// them out by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            Engine.scene.ToArray().SelectMany(go => go.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform;
        public int layer;
        public bool activeSelf { get; private set; }

        public GameObject(string name = "GameObject") : this(name, true) => Engine.scene.Add(this);
        internal GameObject(string name, bool active)
        {
            this.name = name;
            activeSelf = active;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, while Unity also sends OnEnable or OnDisable to the
        /// behaviours whose active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b) b.Wake();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (Transform child in node.children) Collect(child, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal virtual void OnCloned() { }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool on = true;
        internal bool awoken;
        public bool enabled
        {
            get => on;
            // Turning a behaviour off sends no OnDisable here as Unity does, and turning it on
            // sends OnEnable even when its object is inactive.
            set { bool wake = value && !on; on = value; if (wake && awoken) Engine.Send(this, "OnEnable"); }
        }
        public bool isActiveAndEnabled => on && !destroyed && gameObject.activeInHierarchy;

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            Engine.Send(this, "Awake");
            if (on && !destroyed) Engine.Send(this, "OnEnable");
        }
    }

    public class MonoBehaviour : Behaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) => this.order = order;
    }

    /// <summary>The stand-in's frame loop: what the engine does between two frames.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component target, string message)
        {
            if (!messages.TryGetValue((target.GetType(), message), out MethodInfo method))
            {
                for (Type t = target.GetType(); method == null && t != typeof(Component); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(target.GetType(), message)] = method;
            }
            method?.Invoke(target, null);
        }

        /// <summary>Runs frames: Update, then LateUpdate, in execution order; then each enabled
        /// camera renders between its begin and end events; then the clock advances.</summary>
        public static void RunFrames(int count = 1)
        {
            for (int frame = 0; frame < count; frame++)
            {
                // No Start message is ever sent, while Unity calls Start once before a behaviour's
                // first Update.
                foreach (string message in new[] { "Update", "LateUpdate" })
                    foreach (Behaviour b in Live<Behaviour>().OrderBy(Order).ToArray())
                        if (b.isActiveAndEnabled) Send(b, message);
                foreach (Renderer r in Live<Renderer>()) r.isVisible = false;
                foreach (Camera camera in Live<Camera>().Where(c => c.isActiveAndEnabled).ToArray())
                {
                    Rendering.RenderPipelineManager.Begin(camera);
                    foreach (Renderer r in Live<Renderer>())
                        if (r.isActiveAndEnabled && !r.forceRenderingOff) r.isVisible = true;
                    Rendering.RenderPipelineManager.End(camera);
                }
                Time.frameCount++;
                Time.time += Time.deltaTime;
            }
        }

        static IEnumerable<T> Live<T>() => scene.ToArray().SelectMany(go => go.components.OfType<T>());
        static int Order(Behaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
    }

    public static class Time
    {
        public static float time;
        public static int frameCount;
        public static float deltaTime = 1f / 60f;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Error  : Unity Log] " + e.GetType().FullName + ": " + e.Message);
    }
}
