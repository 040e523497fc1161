// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, behaviours), its
// messages, clock, coroutines, resources and scenes, written from how src/ calls them. `StandIn` drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        internal string name_ = "";
        public string name
        {
            get => this is Component { gameObject: { } go } ? go.name_ : name_;
            set { if (this is Component { gameObject: { } go }) go.name_ = value; else name_ = value; }
        }
        public override string ToString() => name + " (" + GetType().Name + ")";
        protected internal virtual void OnCopied(Object source) { }

        private static bool Dead(Object? o) => o is null || o.destroyed;
        public static bool operator ==(Object? a, Object? b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => !Dead(o);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && Dead(this);
        public override int GetHashCode() => id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Dead(obj)) StandIn.pendingDestroys.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) => StandIn.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is not null) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => StandIn.Copy(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => StandIn.Copy(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            StandIn.Copy(original, parent, worldPositionStays);

        public static T? FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object)
                ? GameObject.Live.Where(g => g.activeInHierarchy).OfType<T>().ToArray()
                : StandIn.components.Where(c => !c.destroyed && c.gameObject.activeInHierarchy).OfType<T>().ToArray();
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> live = new();
        internal static IReadOnlyList<GameObject> Live => live;
        internal readonly List<Component> components = new();
        internal bool activeSelf_ = true, active, keepOnLoad;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws when assigning a tag
        /// that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            Attach(new Transform());
            active = true;
            foreach (var type in components) AddComponent(type);
        }
        internal GameObject(string name, bool activeSelf)
        {
            this.name = name;
            activeSelf_ = activeSelf;
            live.Add(this);
        }
        internal static void Forget(GameObject go) => live.Remove(go);
        internal static void ForgetAll() => live.Clear();

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            StandIn.components.Add(c);
            c.OnAdded();
        }

        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => active && !destroyed;
        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            activeSelf_ = value;
            StandIn.Refresh(this);
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true)!;
            Attach(c);
            StandIn.Refresh(this);
            return c;
        }

        public T? GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component? GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>()!;
            return component is not null;
        }
        public T? GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T? GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.GetComponents<T>());
                foreach (var child in go.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }
        public T? GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T? GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.TryGetComponent(out T found)) return found;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every primitive type other than Sphere becomes a cube with a BoxCollider in this
            // stub; Unity builds distinct meshes for Capsule, Cylinder, Plane and Quad and gives
            // them capsule or mesh colliders.
            var sphere = type == PrimitiveType.Sphere;
            var go = new GameObject(sphere ? "Sphere" : "Cube");
            go.AddComponent<MeshFilter>().sharedMesh = sphere ? Mesh.CreateSphere() : Mesh.CreateCube();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        // Stand-in extra: a message sent by the engine (OnParticleCollision) to this object's scripts.
        internal void SendMessageToScripts(string method, object? arg)
        {
            foreach (var c in components.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToArray())
                StandIn.Send(c, method, arg);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        internal bool awoken, enabledState, started;

        internal virtual void OnAdded() { }
        internal virtual void EngineFrame() { }
        internal virtual void OnRemoved() { }

        public bool CompareTag(string t) => gameObject.tag == t;
        public T? GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T? GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T? GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T? GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T? GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabled_ = true;
        public bool enabled
        {
            get => enabled_;
            set
            {
                if (enabled_ == value) return;
                enabled_ = value;
                if (gameObject is not null) StandIn.Refresh(gameObject);
            }
        }
        public bool isActiveAndEnabled => enabled_ && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine? StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + gameObject.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            StandIn.coroutines.Add(co);
            co.Advance();
            return co;
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal Transform? parent_;
        internal readonly List<Transform> children = new();
        private Vector3 localPosition_;
        private Quaternion localRotation_ = Quaternion.identity;
        private Vector3 localScale_ = Vector3.one;

        public Vector3 localPosition { get => localPosition_; set => localPosition_ = value; }
        public Quaternion localRotation { get => localRotation_; set => localRotation_ = value; }
        public Vector3 localScale { get => localScale_; set => localScale_ = value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Transform? parent { get => parent_; set => SetParent(value, true); }
        public Transform root => parent_ is null ? this : parent_.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => parent_ is null ? localPosition_ : parent_.TransformPoint(localPosition_);
            set => localPosition_ = parent_ is null ? value : parent_.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent_ is null ? localRotation_ : parent_.rotation * localRotation_;
            set => localRotation_ = parent_ is null ? value : Quaternion.Inverse(parent_.rotation) * value;
        }
        public Vector3 lossyScale => parent_ is null ? localScale_ : Vector3.Scale(parent_.lossyScale, localScale_);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition_ + localRotation_ * Vector3.Scale(localScale_, p);
            return parent_ is null ? local : parent_.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parent_ is null ? p : parent_.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(localRotation_) * (inParent - localPosition_), localScale_);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var local = localRotation_ * Vector3.Scale(localScale_, v);
            return parent_ is null ? local : parent_.TransformVector(local);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var inParent = parent_ is null ? v : parent_.InverseTransformVector(v);
            return Divide(Quaternion.Inverse(localRotation_) * inParent, localScale_);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        private static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition_, localRotation_, localScale_);
                return parent_ is null ? local : parent_.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform? parent) => SetParent(parent, true);
        public void SetParent(Transform? parent, bool worldPositionStays)
        {
            var (pos, rot, scale) = (position, rotation, lossyScale);
            parent_?.children.Remove(this);
            parent_ = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = parent is null ? scale : Divide(scale, parent.lossyScale);
            }
            StandIn.Refresh(gameObject);
        }

        public Transform? Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t is null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t.parent_)
                if (t == parent) return true;
            return false;
        }

        internal void CopyPose(Transform source)
        {
            localPosition_ = source.localPosition_;
            localRotation_ = source.localRotation_;
            localScale_ = source.localScale_;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new();
        internal bool done, atEndOfFrame;
        private Func<bool>? waiting;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        // Runs until the next wait; a WaitForEndOfFrame leaves it for the end-of-frame step.
        internal void Advance()
        {
            if (done) return;
            if (owner.destroyed || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (waiting is not null && !waiting()) return;
            waiting = null;
            atEndOfFrame = false;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    done = true;
                    return;
                }
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case null: waiting = NextFrame(); return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds w: waiting = Until(Time.time + w.seconds, () => Time.time); return;
                    case WaitForSecondsRealtime w: waiting = Until(Time.realtimeSinceStartup + w.seconds, () => Time.realtimeSinceStartup); return;
                    case WaitForEndOfFrame: atEndOfFrame = true; return;
                    case Coroutine other: waiting = () => other.done; return;
                    case AsyncOperation op: waiting = () => op.isDone; return;
                    default: waiting = NextFrame(); return;
                }
            }
            done = true;
        }

        private static Func<bool> NextFrame()
        {
            var frame = Time.frameCount;
            return () => Time.frameCount > frame;
        }
        private static Func<bool> Until(float time, Func<float> clock) => () => clock() >= time - 1e-5f;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) => this.order = order;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }
    public sealed class Event
    {
        public static Event current { get; } = new();
        /// <summary>
        /// The type is fixed at Repaint in this stub, whereas Unity's current event carries
        /// whichever input or layout event is being processed.
        /// </summary>
        public EventType type => EventType.Repaint;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// LogError here, like LogException below it, prints to standard output exactly as Log
        /// does, with no error severity, unlike Unity, whose console marks both as errors.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine(message);
        public static void LogException(Exception ex) => Console.WriteLine(ex);
    }

    public static class Time
    {
        internal static int frames;
        internal static double now;
        /// <summary>
        /// deltaTime is always the fixed 0.02-second step, and time, fixedTime, unscaledTime and
        /// realtimeSinceStartup all read one clock; in Unity deltaTime varies per frame, and
        /// scaled, fixed and real-time clocks drift apart.
        /// </summary>
        public static float deltaTime => StandIn.FrameStep;
        public static float time => (float)now;
        public static double timeAsDouble => now;
        public static float fixedTime => (float)now;
        public static float unscaledTime => (float)now;
        public static float realtimeSinceStartup => (float)now;
        public static int frameCount => frames;
    }

    public static class Application
    {
        internal static int? quitCode;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// The path is always built under XDG_CONFIG_HOME or the home folder's .config with fixed
        /// folder names, whatever the platform or player settings; Unity picks a platform-specific
        /// location from company and product names.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                    config = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                return System.IO.Path.Combine(config, "unity3d", "StandInGame", "REPO");
            }
        }
        public static void Quit() => Quit(0);
        /// <summary>
        /// Only the first exit code is recorded and the process keeps running, so later calls
        /// change nothing; Unity's Quit shuts the player down.
        /// </summary>
        public static void Quit(int exitCode) => quitCode ??= exitCode;
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new();
        /// <summary>
        /// Load looks only in the dictionary that Put fills, unlike Unity, which loads assets
        /// stored under Resources folders.
        /// </summary>
        public static T? Load<T>(string path) where T : Object =>
            assets.TryGetValue(path, out var o) && o ? o as T : null;
        // Stand-in extra: what the game put at a path.
        public static void Put(string path, Object? asset)
        {
            if (asset is null) assets.Remove(path);
            else assets[path] = asset;
        }
    }

    // The driver of the stand-in engine: one process-wide world.
    public static class StandIn
    {
        public const float FrameStep = 0.02f;
        public static readonly List<Action> ResetHooks = new();
        // Scene builders by scene name, run when SceneManager loads that scene.
        public static readonly Dictionary<string, Action> Scenes = new();
        internal static readonly List<Component> components = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<(Object obj, float time)> pendingDestroys = new();
        internal static readonly List<(string scene, AsyncOperation op)> pendingLoads = new();
        private static readonly Dictionary<(Type, string), MethodInfo?> methods = new();

        public static void Reset()
        {
            foreach (var go in GameObject.Live.ToArray()) DestroyNow(go);
            GameObject.ForgetAll();
            components.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            pendingLoads.Clear();
            Resources.assets.Clear();
            Scenes.Clear();
            SceneManager.active = new Scene("SampleScene");
            Time.frames = 0;
            Time.now = 0;
            Application.quitCode = null;
            Random.Seed(0);
            foreach (var hook in ResetHooks) hook();
        }

        public static void Run(float seconds)
        {
            var end = Time.now + seconds - FrameStep / 2;
            while (Time.now < end) Step();
        }

        public static int? RunUntilQuit(float maxSeconds)
        {
            var end = Time.now + maxSeconds - FrameStep / 2;
            while (Application.quitCode is null && Time.now < end) Step();
            return Application.quitCode;
        }

        public static void Step()
        {
            Time.frames++;
            Time.now += FrameStep;
            foreach (var (scene, op) in pendingLoads.ToArray()) SceneManager.Load(scene, op);
            pendingLoads.Clear();
            RunStarts();
            // FixedUpdate is sent exactly once per frame here, and OnGUI once as well; Unity may
            // run FixedUpdate zero or several times per frame depending on the fixed timestep, and
            // calls OnGUI once per GUI event.
            Broadcast("FixedUpdate");
            RunStarts();
            Broadcast("Update");
            foreach (var co in coroutines.ToArray()) if (!co.atEndOfFrame) co.Advance();
            Broadcast("LateUpdate");
            foreach (var c in components.ToArray())
                if (!c.destroyed && c.gameObject.activeInHierarchy && (c is not Behaviour b || b.enabled)) c.EngineFrame();
            Broadcast("OnGUI");
            foreach (var co in coroutines.ToArray()) if (co.atEndOfFrame) co.Advance();
            coroutines.RemoveAll(c => c.done);
            var due = pendingDestroys.Where(d => d.time <= Time.time + 1e-5f).ToArray();
            pendingDestroys.RemoveAll(due.Contains);
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        private static IEnumerable<MonoBehaviour> Running() =>
            components.OfType<MonoBehaviour>().Where(b => b.started && b.isActiveAndEnabled)
                .OrderBy(Order).ToArray();

        private static readonly Dictionary<Type, int> orders = new();
        private static int Order(Component c)
        {
            var type = c.GetType();
            if (!orders.TryGetValue(type, out var order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        private static void Broadcast(string message)
        {
            foreach (var b in Running()) if (b.isActiveAndEnabled) Send(b, message, null);
        }

        private static void RunStarts()
        {
            foreach (var b in components.OfType<MonoBehaviour>().Where(b => !b.started && b.isActiveAndEnabled).OrderBy(Order).ToArray())
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                if (Send(b, "Start", null) is IEnumerator routine) b.StartCoroutine(routine);
            }
        }

        internal static object? Send(Component target, string message, object? arg)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; t is not null && method is null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length <= 1);
                methods[(type, message)] = method;
            }
            if (method is null) return null;
            try { return method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
                return null;
            }
        }

        // Brings the subtree's activation up to date: Awake and OnEnable for what became active, OnDisable
        // for what did not stay so.
        internal static void Refresh(GameObject go)
        {
            var parentActive = go.transform.parent_ is not { } p || p.gameObject.active;
            Walk(go, parentActive);
        }

        private static void Walk(GameObject go, bool parentActive)
        {
            if (go.destroyed) return;
            go.active = parentActive && go.activeSelf;
            foreach (var c in go.components.ToArray())
            {
                if (c is not MonoBehaviour b || b.destroyed) continue;
                if (go.active && !b.awoken) { b.awoken = true; Send(b, "Awake", null); }
                var on = go.active && b.enabled && !b.destroyed;
                if (on && !b.enabledState) { b.enabledState = true; Send(b, "OnEnable", null); }
                else if (!on && b.enabledState) { b.enabledState = false; Send(b, "OnDisable", null); }
            }
            foreach (var child in go.transform.children.ToArray()) Walk(child.gameObject, go.active);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray().Reverse()) if (c is not Transform) DestroyNow(c);
                go.transform.parent_?.children.Remove(go.transform);
                go.destroyed = go.transform.destroyed = true;
                components.Remove(go.transform);
                GameObject.Forget(go);
            }
            else if (obj is Component c)
            {
                // Destroying a Transform destroys its whole game object in this stub, whereas
                // Unity refuses to destroy a Transform component and logs an error.
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                if (c is MonoBehaviour b)
                {
                    if (b.enabledState) { b.enabledState = false; Send(b, "OnDisable", null); }
                    if (b.awoken) Send(b, "OnDestroy", null);
                }
                c.destroyed = true;
                c.OnRemoved();
                c.gameObject.components.Remove(c);
                components.Remove(c);
            }
            else obj.destroyed = true;
        }

        internal static T Copy<T>(T original, Transform? parent, bool worldPositionStays) where T : Object
        {
            if (original is not (GameObject or Component))
            {
                var asset = (Object)Activator.CreateInstance(original.GetType(), true)!;
                CopyFields(original, asset, original.GetType(), typeof(Object), true, new Dictionary<Object, Object>());
                asset.name = original.name + "(Clone)";
                asset.OnCopied(original);
                return (T)asset;
            }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = Clone(source, map);
            copy.name = source.name + "(Clone)";
            if (parent is null && !worldPositionStays) worldPositionStays = true;
            foreach (var (from, to) in map)
                if (from is Component c && c is not Transform)
                {
                    CopyFields(c, to, c.GetType(), typeof(Component), false, map);
                    ((GameObject)map[c.gameObject]).Attach((Component)to);
                }
            foreach (var (from, to) in map) if (from is Component) to.OnCopied(from);
            if (worldPositionStays)
            {
                copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                copy.transform.SetParent(parent, true);
            }
            else copy.transform.SetParent(parent, false);
            Refresh(copy);
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        private static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.activeSelf) { layer = source.layer, tag = source.tag };
            map[source] = go;
            var t = new Transform();
            t.CopyPose(source.transform);
            go.Attach(t);
            map[source.transform] = t;
            foreach (var c in source.components)
                if (c is not Transform && !c.destroyed)
                {
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true)!;
                    copy.name = c.name;
                    map[c] = copy;
                }
            foreach (var child in source.transform.children)
            {
                var childCopy = Clone(child.gameObject, map);
                childCopy.transform.parent_ = t;
                t.children.Add(childCopy.transform);
            }
            return go;
        }

        private static void CopyFields(object from, object to, Type type, Type stop, bool all, Dictionary<Object, Object> map)
        {
            for (var t = type; t is not null && t != stop; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!all && t.Assembly != typeof(StandIn).Assembly && (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField))))) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        private static object? Remap(object? value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                // A copied UnityEvent comes out empty, so listeners are not carried over by
                // Instantiate; Unity copies an event's serialized persistent listeners into the
                // clone.
                case UnityEvent: return new UnityEvent();
                case Array a:
                    var array = (Array)a.Clone();
                    for (var i = 0; i < array.Length; i++) array.SetValue(Remap(array.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copyList = (IList)Activator.CreateInstance(value.GetType())!;
                    foreach (var item in list) copyList.Add(Remap(item, map));
                    return copyList;
                case ValueType when !value.GetType().IsPrimitive && !value.GetType().IsEnum:
                    var boxed = value;
                    foreach (var f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (f.FieldType.IsSubclassOf(typeof(Object)) || f.FieldType == typeof(Object)) f.SetValue(boxed, Remap(f.GetValue(boxed), map));
                    return boxed;
                default: return value;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; }
        internal Scene(string name) => this.name = name;
        /// <summary>
        /// Scenes compare by name in this stub, while Unity compares Scene values by handle, so two
        /// loaded scenes sharing a name are different there.
        /// </summary>
        public static bool operator ==(Scene a, Scene b) => a.name == b.name;
        public static bool operator !=(Scene a, Scene b) => a.name != b.name;
        public override bool Equals(object? obj) => obj is Scene s && s == this;
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }
    public static class SceneManager
    {
        internal static Scene active = new("SampleScene");
        public static Scene GetActiveScene() => active;
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            StandIn.pendingLoads.Add((sceneName, op));
            return op;
        }
        // Unloads what the old scene held (all but DontDestroyOnLoad roots), then builds the new one.
        internal static void Load(string sceneName, AsyncOperation op)
        {
            foreach (var go in GameObject.Live.Where(g => g.transform.parent_ is null && !g.keepOnLoad).ToArray())
                StandIn.DestroyNow(go);
            active = new Scene(sceneName);
            // A scene name with no registered builder quietly yields an empty scene; Unity refuses
            // to load a scene missing from the build settings and logs an error.
            if (StandIn.Scenes.TryGetValue(sceneName, out var build)) build();
            op.isDone = true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke()
        {
            foreach (var call in listeners.ToArray()) call();
        }
    }
}
