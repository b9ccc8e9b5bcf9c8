// Stand-in for Unity's player loop (UnityEngine core): life cycle (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy), coroutines, Invoke, destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class PlayerLoopRunner
    {
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly HashSet<Object> pendingSet = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        private static readonly List<(Object obj, float time)> delayedDestroy = new List<(Object, float)>();
        private static readonly List<AsyncOperation> operations = new List<AsyncOperation>();

        internal sealed class Invocation
        {
            internal readonly string method;
            internal float time;
            internal readonly float repeat;
            internal readonly int frame = Time.frameCount;
            internal Invocation(string method, float time, float repeat) { this.method = method; this.time = time; this.repeat = repeat; }
        }

        /// <summary>Runs one frame: Start of new behaviours, Update, OnUpdate, Invoke, coroutines, LateUpdate, OnLateUpdate, onBeforeRender, OnGUI (GUI.Record holds what it drew), end-of-frame coroutines, destroys.</summary>
        public static void RunFrame()
        {
            Time.Advance();
            foreach (var op in operations.ToArray()) { operations.Remove(op); op.Complete(); }
            foreach (var (obj, time) in delayedDestroy.ToArray())
                if (Time.time >= time) { delayedDestroy.Remove((obj, time)); MarkForDestroy(obj); }

            var snapshot = behaviours.OfType<MonoBehaviour>().ToArray();
            foreach (var mb in snapshot)
                if (!mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    var start = Messages.FindNoArg(mb.GetType(), "Start");
                    if (start != null && Messages.Call(mb, start) is IEnumerator routine && mb.isActiveAndEnabled) mb.StartCoroutine(routine);
                }
            // RunFrame has no FixedUpdate step of its own, whereas Unity's loop calls FixedUpdate
            // on its fixed timestep ahead of Update.
            Call(snapshot, "Update");
            RaiseUpdate();
            RunInvokes(snapshot);
            foreach (var c in coroutines.ToArray())
                if (!c.finished && c.lastFrame != Time.frameCount && c.Ready(false)) c.Step();
            Call(snapshot, "LateUpdate");
            RaiseLateUpdate();
            Application.RaiseBeforeRender();
            GUI.ClearRecord();
            // OnGUI is sent once per frame here; Unity sends it at least twice a frame, for the
            // layout and repaint events, and again for input events.
            Call(snapshot, "OnGUI");
            foreach (var c in coroutines.ToArray())
                if (!c.finished && c.wait is WaitForEndOfFrame) c.Step();
            coroutines.RemoveAll(c => c.finished);
            ProcessDestroys();
            behaviours.RemoveAll(b => b.destroyed);
            GameObject.all.RemoveAll(g => g.destroyed);
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) RunFrame();
        }

        /// <summary>For tests: destroys every object (scene objects with their callbacks), forgets loaded assets and PlayerPrefs, resets time.</summary>
        public static void Reset()
        {
            foreach (var root in SceneManager.roots.ToArray()) DestroyNow(root);
            ProcessDestroys();
            foreach (var go in GameObject.all.ToArray()) Kill(go);
            GameObject.all.Clear();
            SceneManager.roots.Clear();
            behaviours.Clear(); coroutines.Clear(); pendingDestroy.Clear(); pendingSet.Clear(); delayedDestroy.Clear(); operations.Clear();
            Resources.ClearCache();
            PlayerPrefs.Clear();
            Time.Reset();
        }

        private static void Call(MonoBehaviour[] snapshot, string message)
        {
            foreach (var mb in snapshot)
                if (mb.started && mb.isActiveAndEnabled)
                {
                    var m = Messages.FindNoArg(mb.GetType(), message);
                    if (m != null) Messages.Call(mb, m);
                }
        }

        private static void RunInvokes(MonoBehaviour[] snapshot)
        {
            foreach (var mb in snapshot)
            {
                if (mb.invocations.Count == 0 || mb.destroyed) continue;
                foreach (var inv in mb.invocations.ToArray())
                {
                    if (inv.frame >= Time.frameCount || Time.time < inv.time || !mb.invocations.Contains(inv)) continue;
                    if (inv.repeat >= 0f) inv.time += Math.Max(inv.repeat, 0.0001f);
                    else mb.invocations.Remove(inv);
                    var m = Messages.FindNoArg(mb.GetType(), inv.method);
                    if (m != null) Messages.Call(mb, m);
                }
            }
        }

        // Life cycle
        internal static void Awaken(Component c)
        {
            if (c is not Behaviour b || b.awoken || b.destroyed) return;
            b.awoken = true;
            behaviours.Add(b);
            var awake = Messages.FindNoArg(b.GetType(), "Awake");
            if (awake != null) Messages.Call(b, awake);
            if (b.enabled && !b.destroyed && !b.enableCalled && b.gameObject.activeInHierarchy) CallOnEnable(b);
        }

        internal static void CallOnEnable(Behaviour b)
        {
            b.enableCalled = true;
            var m = Messages.FindNoArg(b.GetType(), "OnEnable");
            if (m != null) Messages.Call(b, m);
        }

        internal static void CallOnDisable(Behaviour b, bool deactivated)
        {
            if (b.enableCalled)
            {
                b.enableCalled = false;
                var m = Messages.FindNoArg(b.GetType(), "OnDisable");
                if (m != null) Messages.Call(b, m);
            }
            if (deactivated && b is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        /// <summary>The object just became active in the hierarchy: Awake (first time) and OnEnable down its active subtree.</summary>
        internal static void Activate(GameObject go)
        {
            foreach (var g in go.SelfAndDescendants(false).ToArray())
                foreach (var c in g.components.ToArray())
                {
                    if (!g.activeInHierarchy) break;
                    if (c is not Behaviour b || b.destroyed) continue;
                    if (!b.awoken) Awaken(b);
                    else if (b.enabled && !b.enableCalled) CallOnEnable(b);
                }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var g in go.SelfAndDescendants(true).ToArray())
                foreach (var c in g.components.ToArray())
                    if (c is Behaviour b && !b.destroyed && !g.activeInHierarchy) CallOnDisable(b, true);
        }

        // Coroutines and operations
        internal static void StartCoroutine(Coroutine c)
        {
            coroutines.Add(c);
            c.Step();
        }

        internal static void AddOperation(AsyncOperation op) => operations.Add(op);

        // Destroy
        internal static void MarkForDestroy(Object obj)
        {
            if (pendingSet.Add(obj)) pendingDestroy.Add(obj);
        }
        internal static void DestroyLater(Object obj, float time) => delayedDestroy.Add((obj, time));

        private static void ProcessDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                pendingSet.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    var all = go.SelfAndDescendants(true).ToArray();
                    foreach (var g in all)
                        foreach (var c in g.components.ToArray())
                            if (c is Behaviour b && !b.destroyed) CallOnDisable(b, true);
                    foreach (var g in all)
                        foreach (var c in g.components.ToArray())
                            CallOnDestroy(c);
                    if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                    SceneManager.roots.Remove(go);
                    foreach (var g in all) Kill(g);
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component comp:
                    if (comp is Behaviour b2) CallOnDisable(b2, true);
                    CallOnDestroy(comp);
                    comp.destroyed = true;
                    comp.gameObject?.components.Remove(comp);
                    break;
                default:
                    var onDestroy = Messages.FindNoArg(obj.GetType(), "OnDestroy");
                    if (onDestroy != null && obj is ScriptableObject) Messages.Call(obj, onDestroy);
                    obj.destroyed = true;
                    break;
            }
        }

        private static void CallOnDestroy(Component c)
        {
            (c as MonoBehaviour)?.CancelDestroyToken();
            if (c is not Behaviour b || !b.awoken || b.destroyed) return;
            var m = Messages.FindNoArg(b.GetType(), "OnDestroy");
            if (m != null) Messages.Call(b, m);
        }

        private static void Kill(GameObject g)
        {
            g.destroyed = true;
            foreach (var c in g.components) c.destroyed = true;
        }
    }
}
