// Stand-in for the Unity engine's player loop: the live scene, Unity messages, frames, coroutines and Invoke,
// plus Time, Debug and the yield instructions. Engine is the one driver that tests and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime => Engine.DeltaTime;
        /// <summary>
        /// Tied to the frame step, unlike Unity, where the fixed step is set apart from the frame
        /// time.
        /// </summary>
        public static float fixedDeltaTime => Engine.DeltaTime;
    }

    public static class Debug
    {
        /// <summary>
        /// Messages are discarded here instead of going to a console.
        /// </summary>
        public static void Log(object message) { }
        public static void LogError(object message) { }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new();
        internal object waitingOn;
        internal double resumeAt;
        internal int steppedFrame = -1;
        internal bool stopped, done;
        internal Coroutine(MonoBehaviour owner, IEnumerator root) { this.owner = owner; this.root = root; stack.Push(root); }
        internal bool Finished => done || stopped;
    }

    public static class Engine
    {
        sealed class Timed { public double at; public Action action; }

        static readonly List<GameObject> scene = new();
        static readonly List<Coroutine> coroutines = new();
        static readonly List<Timed> timers = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        public static float DeltaTime = 0.02f;
        public static double Now { get; private set; }
        public static int FrameCount { get; private set; }

        /// <summary>Empties the scene and restarts the clock, as a fresh scene load would.</summary>
        public static void Reset()
        {
            scene.Clear(); coroutines.Clear(); timers.Clear();
            Now = 0; FrameCount = 0; DeltaTime = 0.02f;
            ResetHooks?.Invoke();
        }

        /// <summary>Other stand-ins (netcode, the game) clear their statics here.</summary>
        public static event Action ResetHooks;

        /// <summary>Runs frames until the given simulated seconds have passed.</summary>
        public static void Run(float seconds)
        {
            double end = Now + seconds - 1e-6;
            while (Now < end) Frame();
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        public static void Frame()
        {
            FrameCount++;
            Now += DeltaTime;
            foreach (var b in LiveBehaviours())
                if (!b.started && b.isActiveAndEnabled) StartBehaviour(b);
            // FixedUpdate runs exactly once per frame, unlike Unity, which runs it as many times
            // as the fixed step needs to catch up with elapsed time, zero included.
            foreach (var b in LiveBehaviours()) if (b.started && b.isActiveAndEnabled) Send(b, "FixedUpdate");
            foreach (var b in LiveBehaviours()) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            foreach (var t in timers.Where(t => t.at <= Now + 1e-6).ToList())
            {
                timers.Remove(t);
                t.action();
            }
            foreach (var c in coroutines.ToList())
            {
                if (c.Finished || c.steppedFrame == FrameCount) continue;
                if (Ready(c)) Step(c);
            }
            coroutines.RemoveAll(c => c.Finished);
            foreach (var b in LiveBehaviours()) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
        }

        static List<MonoBehaviour> LiveBehaviours()
            => scene.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>().ToList()).ToList();

        static void StartBehaviour(MonoBehaviour b)
        {
            b.started = true;
            var result = Send(b, "Start");
            if (result is IEnumerator routine) b.StartCoroutine(routine);
        }

        internal static void Register(GameObject g) => scene.Add(g);

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (var g in scene.ToList())
            {
                if (g.destroyed || (!includeInactive && !g.activeInHierarchy)) continue;
                if (g is T found) yield return found;
                foreach (var c in g.components.OfType<T>().ToList()) yield return c;
            }
        }

        /// <summary>Calls a Unity message (any access level, declared anywhere in the class chain) if the class has it.</summary>
        public static object Send(Component target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try
            {
                return method?.Invoke(target, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // The exception from the message escapes to the caller and ends the frame, unlike
                // Unity, which logs it and goes on with the other behaviours.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal static void Wake(Component c)
        {
            if (!c.awakened)
            {
                c.awakened = true;
                Send(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }

        internal static void ActiveChanged(GameObject g, bool wasActive)
        {
            bool now = g.activeInHierarchy;
            if (now == wasActive) return;
            foreach (var o in g.Tree().ToList())
            {
                if (o != g && !o.active) continue;
                foreach (var c in o.components.ToList())
                {
                    if (now) Wake(c);
                    else if (c is Behaviour b && b.enabled && c.awakened)
                    {
                        Send(c, "OnDisable");
                        if (c is MonoBehaviour m) StopCoroutines(m, null);
                    }
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in g.components.Where(c => c is not Transform).ToList()) DestroyNow(c);
                g.destroyed = true;
                g.transform.parent?.children.Remove(g.transform);
                scene.Remove(g);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                if (c.awakened)
                {
                    if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(c, "OnDisable");
                    Send(c, "OnDestroy");
                }
                if (c is MonoBehaviour m) StopCoroutines(m, null);
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        internal static void After(float seconds, Action action) => timers.Add(new Timed { at = Now + seconds, action = action });

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator root)
        {
            foreach (var c in coroutines.Where(c => ReferenceEquals(c.owner, owner) && (root == null || ReferenceEquals(c.root, root))))
                c.stopped = true;
        }

        static bool Ready(Coroutine c)
        {
            if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.stopped = true; return false; }
            return c.waitingOn switch
            {
                WaitForSeconds => Now >= c.resumeAt - 1e-6,
                Coroutine inner => inner.Finished,
                _ => true,
            };
        }

        static void Step(Coroutine c)
        {
            c.steppedFrame = FrameCount;
            while (!c.Finished)
            {
                var top = c.stack.Peek();
                if (!top.MoveNext())
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waitingOn = current;
                if (current is WaitForSeconds w) c.resumeAt = Now + w.seconds;
                return;
            }
        }

        internal static T Instantiate<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null) return (T)original.CloneObject();
            var map = new Dictionary<object, object>();
            var copy = CloneTree(source, parent, map);
            // Only references held directly in a field, an array field or a List<T> field are
            // redirected to the copies; references inside other collections or nested objects
            // still point at the originals, unlike Unity, which also remaps references in
            // serialized nested data.
            foreach (var c in map.Values.OfType<Component>().Where(c => c is not Transform).ToList()) Remap(c, map);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            if (copy.activeInHierarchy)
                foreach (var g in copy.Tree(false).ToList())
                    foreach (var c in g.components.ToList()) Wake(c);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer, active = source.active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components.Where(c => c is not Transform))
            {
                var clone = (Component)c.CloneObject();
                clone.gameObject = copy;
                clone.awakened = clone.started = false;
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in source.transform.children.ToList()) CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        static void Remap(Component c, Dictionary<object, object> map)
        {
            for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(c);
                    if (value is null) continue;
                    if (map.TryGetValue(value, out var mapped)) f.SetValue(c, mapped);
                    else if (value is Array array && f.FieldType.IsArray)
                    {
                        var fresh = (Array)array.Clone();
                        for (int i = 0; i < fresh.Length; i++)
                            if (fresh.GetValue(i) is { } e && map.TryGetValue(e, out var m)) fresh.SetValue(m, i);
                        f.SetValue(c, fresh);
                    }
                    else if (value is IList list && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var fresh = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (var e in list) fresh.Add(e is not null && map.TryGetValue(e, out var m) ? m : e);
                        f.SetValue(c, fresh);
                    }
                }
        }
    }
}
