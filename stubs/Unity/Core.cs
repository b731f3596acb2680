// Stand-in for Unity's core object model (UnityEngine.Object, GameObject, Transform, Component, MonoBehaviour, Time,
// Camera, RenderPipelineManager): plain replacements so the plug-in and the other stand-ins run outside Unity.
// StandIn (below and in the other StandIn.*.cs parts) is the host's stand-in-only entry point: it plays the engine's
// part, running frames the way Unity does (Update, render hook, LateUpdate, OnGUI passes).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int instanceId = Interlocked.Increment(ref lastId);
        private string objectName = string.Empty;
        internal bool IsDestroyed;

        public string name { get => GetName(); set => SetName(value); }
        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? string.Empty;

        // Called once when the object is destroyed, so subclasses can let go of what they hold.
        internal virtual void OnDestroyed() { }

        public int GetInstanceID() => instanceId;

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceId;
        /// <summary>
        /// The type is given by its short name here, where Unity's ToString shows the
        /// namespace-qualified type name.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        private static bool IsNull(Object o) => (object)o == null || o.IsDestroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>
        /// Destruction is immediate here: the object reads as null and leaves its parent and Live
        /// at once, while Unity delays it until after the current Update loop. OnDestroy goes to
        /// every script, awakened or not, whereas Unity sends it only to objects that were once
        /// active, and no OnDisable is sent here.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                go.transform.parent?.Children.Remove(go.transform);
                foreach (Transform child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.Components.ToArray()) Destroy(c);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour mb) StandIn.SendMessage(mb, "OnDestroy");
                component.gameObject.Components.Remove(component);
                StandIn.Live.Remove(component);
            }
            obj.IsDestroyed = true;
            obj.OnDestroyed();
        }

        /// <summary>
        /// Only components are searched, so asking for GameObject finds nothing here, unlike Unity,
        /// which returns active GameObjects too.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Component c in StandIn.Live.ToArray())
            {
                if (c is T t && !c.IsDestroyed && c.gameObject.activeInHierarchy) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy =>
            activeSelf && !IsDestroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake reaches scripts on activation here; Unity also sends OnEnable, and OnDisable
        /// on deactivation, neither of which this stub sends.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy) StandIn.AwakeAll(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour mb && activeInHierarchy) StandIn.Awake(mb);
            return component;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            StandIn.Live.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
                if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.Count > 0 ? list[0] : default;
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (go.IsDestroyed || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (Component c in go.Components)
                if (c is T t) results.Add(t);
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, results);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal override string GetName() => gameObject != null ? gameObject.name : base.GetName();
        internal override void SetName(string value)
        {
            if (gameObject != null) gameObject.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) =>
            gameObject.GetComponentsInChildren(includeInactive, results);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            gameObject.GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent { get => parentTransform; set => SetParent(value); }

        public void SetParent(Transform newParent)
        {
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            if (gameObject.activeInHierarchy) StandIn.AwakeAll(gameObject);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: toggling it sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
    }

    public class Camera : Behaviour
    {
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// Scaled and unscaled time always move together here, as there is no timeScale or
        /// maximumDeltaTime, unlike Unity.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
        }
    }

    public static partial class StandIn
    {
        // Every live component, in the order they were added (Unity's update order is unspecified; this is stable).
        internal static readonly List<Component> Live = new List<Component>();
        private static readonly Dictionary<(System.Type, string), MethodInfo> messages = new Dictionary<(System.Type, string), MethodInfo>();

        internal static event Action BeginFrameHooks;
        internal static event Action EndFrameHooks;
        internal static event Action ResetHooks;

        // stand-in only: false to play a frame where the render pipeline's beginContextRendering doesn't fire.
        public static bool RenderPipelineActive { get; set; } = true;

        // stand-in only: exceptions thrown by scripts' messages (Unity logs them and carries on).
        public static readonly List<Exception> Errors = new List<Exception>();

        // stand-in only: one frame: Update, the render pipeline hook, LateUpdate, then the OnGUI passes.
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            BeginFrameHooks?.Invoke();
            // No Start or OnEnable goes out before the first Update here; in Unity each script
            // gets Start before its first Update.
            Broadcast("Update");
            if (RenderPipelineActive)
                RenderPipelineManager.RaiseBeginContextRendering(new ScriptableRenderContext(),
                    new List<Camera>(Object.FindObjectsOfType<Camera>()));
            Broadcast("LateUpdate");
            ImguiHost.RunPasses(() => Broadcast("OnGUI"));
            EndFrameHooks?.Invoke();
        }

        // stand-in only
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        // stand-in only: the application quits: OnApplicationQuit on every script.
        public static void Quit() => Broadcast("OnApplicationQuit");

        // stand-in only: destroys every object and clears the stand-ins' static state, for a fresh scene.
        public static void Reset()
        {
            foreach (Component c in Live.ToArray())
                if (c.gameObject != null && !c.gameObject.IsDestroyed) Object.Destroy(c.gameObject);
            Live.Clear();
            Errors.Clear();
            RenderPipelineActive = true;
            ResetHooks?.Invoke();
        }

        private static void Broadcast(string message)
        {
            foreach (Component c in Live.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.IsDestroyed && mb.enabled && mb.gameObject.activeInHierarchy)
                    SendMessage(mb, message);
            }
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.Awoken) return;
            mb.Awoken = true;
            SendMessage(mb, "Awake");
        }

        internal static void AwakeAll(GameObject go)
        {
            var list = new List<MonoBehaviour>();
            go.GetComponentsInChildren(false, list);
            foreach (MonoBehaviour mb in list) Awake(mb);
        }

        internal static void SendMessage(MonoBehaviour mb, string message)
        {
            System.Type type = mb.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (System.Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(mb, null); }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Console.Error.WriteLine(type.Name + "." + message + ": " + e.InnerException);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;

        internal static void RaiseBeginContextRendering(ScriptableRenderContext context, List<Camera> cameras) =>
            beginContextRendering?.Invoke(context, cameras);
    }
}
