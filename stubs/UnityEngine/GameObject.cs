// Stand-in for UnityEngine core: GameObject (active state, layer, tag, components, messages by name).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformComponent;
        internal bool isTemplate;
        private bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool template)
        {
            this.name = name;
            isTemplate = template;
            all.Add(this);
            if (!template) SceneManager.roots.Add(this);
            transformComponent = new Transform();
            Attach(transformComponent);
        }

        public Transform transform => transformComponent;
        /// <summary>
        /// Any integer is accepted here, while Unity allows layers only in the range 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set or compared here, while Unity reports an error for a tag that is
        /// not defined in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public Scene scene => isTemplate ? default : SceneManager.GetActiveScene();
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && !isTemplate && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool wasActive = activeInHierarchy;
            active = value;
            if (!wasActive && activeInHierarchy) PlayerLoopRunner.Activate(this);
            else if (wasActive && !activeInHierarchy) PlayerLoopRunner.Deactivate(this);
        }

        internal void Attach(Component c)
        {
            c.gameObjectRef = this;
            components.Add(c);
        }

        // Components
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = CreateComponent(type);
            if (c is not Transform) Cloner.FillDefaults(c, 0);
            if (activeInHierarchy) PlayerLoopRunner.Awaken(c);
            return c;
        }

        /// <summary>Creates and attaches a component without life-cycle calls (a Transform subtype replaces the Transform).</summary>
        internal Component CreateComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform t)
            {
                if (transformComponent.GetType() == type) return transformComponent;
                t.CopyFrom(transformComponent);
                int i = components.IndexOf(transformComponent);
                transformComponent.destroyed = true;
                components[i] = t;
                t.gameObjectRef = this;
                transformComponent = t;
                return t;
            }
            Attach(c);
            return c;
        }

        internal IEnumerable<Component> Live => components.Where(c => !c.destroyed);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !(isTemplate ? active : activeInHierarchy)) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var go in child.gameObject.SelfAndDescendants(includeInactive))
                    yield return go;
        }

        // The object's own components are found even when it is inactive (BattleUI.Setup reads one on an object its Awake deactivated).
        public T GetComponentInChildren<T>(bool includeInactive = false)
            => (T)(object)(GetComponent(typeof(T)) ?? SelfAndDescendants(includeInactive).Select(g => g.GetComponent(typeof(T))).FirstOrDefault(c => c != null));
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            var type = typeof(T);
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy || isTemplate)
                {
                    var c = t.gameObject.GetComponent(type);
                    if (c != null) return (T)(object)c;
                }
            return default;
        }
    }

    /// <summary>Finds and calls methods by name (private ones of base classes too), as Unity's messages do; cached per type.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo[]> cache = new Dictionary<(Type, string), MethodInfo[]>();
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static MethodInfo[] Find(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out var found)) return found;
                var list = new List<MethodInfo>();
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                {
                    var ms = t.GetMethods(Flags).Where(m => m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1).ToArray();
                    if (ms.Length > 0) { list.AddRange(ms); break; }
                }
                return cache[(type, name)] = list.ToArray();
            }
        }

        private static readonly Dictionary<(Type, string), MethodInfo> noArgCache = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The parameterless method of that name, or null.</summary>
        internal static MethodInfo FindNoArg(Type type, string name)
        {
            lock (noArgCache)
            {
                if (!noArgCache.TryGetValue((type, name), out var m))
                    noArgCache[(type, name)] = m = Find(type, name).FirstOrDefault(x => x.GetParameters().Length == 0);
                return m;
            }
        }

        internal static object Call(object target, MethodInfo m, object[] args = null)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }
    }
}
