// Stand-in for UnityEngine core: Component, Behaviour, MonoBehaviour (coroutines, Invoke) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject gameObjectRef;

        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;
        public override string name { get => gameObjectRef != null ? gameObjectRef.name : base.name; set { if (gameObjectRef != null) gameObjectRef.name = value; else base.name = value; } }
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => gameObject.TryGetComponent(type, out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awoken, started, enableCalled;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObjectRef == null || !gameObjectRef.activeInHierarchy || !awoken) return;
                if (value) PlayerLoopRunner.CallOnEnable(this);
                else PlayerLoopRunner.CallOnDisable(this, false);
            }
        }
        public bool isActiveAndEnabled => isEnabled && gameObjectRef != null && gameObjectRef.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal readonly List<PlayerLoopRunner.Invocation> invocations = new List<PlayerLoopRunner.Invocation>();
        private System.Threading.CancellationTokenSource destroyTokenSource;

        /// <summary>Cancelled when the behaviour is destroyed.</summary>
        public System.Threading.CancellationToken destroyCancellationToken => (destroyTokenSource ??= new System.Threading.CancellationTokenSource()).Token;
        public bool didAwake => awoken;
        public bool didStart => started;
        internal void CancelDestroyToken() => destroyTokenSource?.Cancel();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (gameObjectRef == null || !gameObjectRef.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            PlayerLoopRunner.StartCoroutine(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) c.Stop(); }

        public void Invoke(string methodName, float time) => invocations.Add(new PlayerLoopRunner.Invocation(methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invocations.Add(new PlayerLoopRunner.Invocation(methodName, Time.time + time, repeatRate));
        public void CancelInvoke(string methodName) => invocations.RemoveAll(i => i.method == methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = Create(type);
            Cloner.FillDefaults(so, 0);
            Awaken(so);
            return so;
        }

        /// <summary>Constructs without Awake/OnEnable (the loader and Instantiate fill fields first).</summary>
        internal static ScriptableObject Create(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
        internal static void Awaken(ScriptableObject so)
        {
            var awake = Messages.FindNoArg(so.GetType(), "Awake");
            if (awake != null) Messages.Call(so, awake);
            var onEnable = Messages.FindNoArg(so.GetType(), "OnEnable");
            if (onEnable != null) Messages.Call(so, onEnable);
        }
    }
}
