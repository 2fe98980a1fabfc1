// Stand-in for the Unity engine's player loop and MonoBehaviour: messages found by name
// (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy), coroutines
// on the stand-in clock. Frames (stand-in only, not Unity API) is what the launcher and
// the tests call to run one frame (Step) or to wipe the world (Reset).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_OnEnableCalled;
        internal override void Cloned() { base.Cloned(); m_Awoken = m_Started = m_OnEnableCalled = false; }

        public Coroutine StartCoroutine(IEnumerator routine) => Frames.StartCoroutine(this, routine);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_Due;
        internal int m_WaitFrame;
        internal bool m_Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Stand-in only: the player loop the launcher and the tests drive.</summary>
    public static class Frames
    {
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float due)> s_Later = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>True while Step is running a frame.</summary>
        public static bool InFrame { get; private set; }

        /// <summary>Runs one frame: time, input, due destroys, Start, Update, coroutines,
        /// LateUpdate, OnGUI (Layout then Repaint; GUI.Drawn records the Repaint pass), then
        /// coroutines waiting for the end of the frame.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            InFrame = true;
            try
            {
                Time.Advance(deltaTime);
                Keyboard.current.Advance();
                foreach (var (obj, due) in s_Later.ToArray())
                    if (Time.time >= due) { s_Later.Remove((obj, due)); Object.DestroyNow(obj); }

                var snap = s_Behaviours.ToArray();
                foreach (var mb in snap)
                    if (Running(mb) && !mb.m_Started)
                    {
                        mb.m_Started = true;
                        if (Send(mb, "Start") is IEnumerator e) mb.StartCoroutine(e);
                    }
                // Only Start, Update, LateUpdate and OnGUI are sent during a frame in this stub;
                // FixedUpdate is never called, unlike Unity, which calls it on the fixed timestep.
                foreach (var mb in snap) if (Running(mb) && mb.m_Started) Send(mb, "Update");
                RunCoroutines(endOfFrame: false);
                foreach (var mb in snap) if (Running(mb) && mb.m_Started) Send(mb, "LateUpdate");

                GUI.BeginFrame();
                var gui = s_Behaviours.Where(mb => Find(mb.GetType(), "OnGUI") != null).ToArray();
                foreach (var type in new[] { EventType.Layout, EventType.Repaint })
                {
                    GUI.BeginPass(type);
                    foreach (var mb in gui) if (Running(mb)) Send(mb, "OnGUI");
                }
                GUI.EndPass();
                RunCoroutines(endOfFrame: true);
            }
            finally { InFrame = false; }
        }

        /// <summary>Destroys every object (OnDisable/OnDestroy run), resets time, input, GUI and
        /// the random seed.</summary>
        public static void Reset()
        {
            InFrame = false;
            foreach (var o in Object.Live.ToArray())
                if (o is GameObject go && !go.m_Destroyed && go.transform.m_Parent == null) Object.DestroyNow(go);
            foreach (var o in Object.Live.ToArray()) o.m_Destroyed = true;
            Object.Live.Clear();
            s_Behaviours.Clear(); s_Coroutines.Clear(); s_Later.Clear();
            AudioSource.Log.Clear();
            Time.Reset();
            Keyboard.current.ResetKeys();
            GUI.Reset();
            Random.InitState(0);
        }

        /// <summary>Stand-in only: marks a GameObject hierarchy as a prefab asset. It is in no
        /// scene, runs no messages and is not seen by FindObjectsOfType (Resources.FindObjectsOfTypeAll
        /// sees it); Instantiate makes live scene copies of it.</summary>
        public static void MakeAsset(GameObject go)
        {
            foreach (var g in go.Subtree(true).ToArray()) g.m_Asset = true;
            Refresh(go);
        }

        private static bool Running(MonoBehaviour mb) => !mb.m_Destroyed && mb.m_OnEnableCalled;

        internal static void Track(Behaviour b) { if (b is MonoBehaviour mb) s_Behaviours.Add(mb); }

        // Brings the behaviours of a hierarchy (or one component) in line with their active and
        // enabled state: Awake the first time the object is active, then OnEnable / OnDisable.
        internal static void Refresh(GameObject go, Component only = null)
        {
            if (go == null || go.m_Destroyed) return;
            foreach (var g in go.Subtree(true).ToArray())
                foreach (var c in g.m_Components.ToArray())
                {
                    if (only != null && c != only) continue;
                    if (c is MonoBehaviour mb && !mb.m_Destroyed) Apply(mb);
                }
        }

        private static void Apply(MonoBehaviour mb)
        {
            if (mb.m_GameObject.activeInHierarchy && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Send(mb, "Awake");
                if (mb.m_Destroyed) return;
            }
            bool active = mb.m_GameObject.activeInHierarchy;
            bool want = active && mb.m_Enabled;
            if (want && !mb.m_OnEnableCalled) { mb.m_OnEnableCalled = true; Send(mb, "OnEnable"); }
            else if (!want && mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; Send(mb, "OnDisable"); }
            if (!active) StopCoroutine(mb, null, null);
        }

        internal static void Disable(Behaviour b, bool destroying)
        {
            if (b is MonoBehaviour mb && mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; Send(mb, "OnDisable"); }
        }

        internal static void DestroyMessage(MonoBehaviour mb)
        {
            StopCoroutine(mb, null, null);
            if (mb.m_Awoken) Send(mb, "OnDestroy");
            s_Behaviours.Remove(mb);
        }

        internal static void DestroyLater(Object obj, float due) => s_Later.Add((obj, due));

        // ---- messages ----
        private static MethodInfo Find(Type type, string name)
        {
            if (s_Messages.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && t != typeof(Behaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            s_Messages[(type, name)] = m;
            return m;
        }

        internal static object Send(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!mb.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_Owner = mb, m_Routine = routine };
            co.m_Stack.Push(routine);
            s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour mb, Coroutine co, IEnumerator routine)
        {
            foreach (var c in s_Coroutines.ToArray())
                if (c.m_Owner == mb && (co == null || c == co) && (routine == null || c.m_Routine == routine))
                    Finish(c);
        }

        private static void Finish(Coroutine co) { co.m_Done = true; s_Coroutines.Remove(co); }

        private static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                if (co.m_Stack.Count == 0) { Finish(co); return; }
                var top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.m_Done) return;
                if (!more) { co.m_Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.m_Stack.Push(nested); continue; }
                co.m_Wait = y;
                co.m_WaitFrame = Time.frameCount;
                if (y is WaitForSeconds w) co.m_Due = Time.time + w.m_Seconds;
                return;
            }
        }

        private static bool Ready(Coroutine co, bool endOfFrame)
        {
            if (co.m_Wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || Time.frameCount <= co.m_WaitFrame) return false;
            switch (co.m_Wait)
            {
                case WaitForSeconds _: return Time.time >= co.m_Due;
                case CustomYieldInstruction c:
                    try { return !c.keepWaiting; }
                    catch (Exception e) { Debug.LogException(e); Finish(co); return false; }
                case Coroutine other: return other.m_Done;
                default: return true;
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                var mb = co.m_Owner;
                if (mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) { Finish(co); continue; }
                if (Ready(co, endOfFrame)) Advance(co);
            }
        }
    }
}
