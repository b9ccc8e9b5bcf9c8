// Stand-in for UnityEngine core: Object, the base of every engine object (identity, destroyed-is-null, Instantiate, Destroy, find).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        private int instanceId;
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName ?? ""; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId != 0 ? instanceId : instanceId = System.Threading.Interlocked.Decrement(ref nextId);
        public int GetEntityId() => GetInstanceID();
        public override int GetHashCode() => GetInstanceID();
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        // Instantiate
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true, position, rotation);

        /// <summary>Clones at once; the operation completes (and raises completed) on the next frame.</summary>
        public static AsyncInstantiateOperation InstantiateAsync<T>(T original, Transform parent) where T : Object
            => new AsyncInstantiateOperation(new Object[] { Instantiate(original, parent) });

        // Destroy
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f) PlayerLoopRunner.DestroyLater(obj, Time.time + t);
            else PlayerLoopRunner.MarkForDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) => PlayerLoopRunner.DestroyNow(obj);
        /// <summary>
        /// Does nothing in this stub, so the object stays as it is; Unity moves the target's root
        /// into a scene that is kept when other scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // Find: active scene objects (prefab templates are not in the scene)
        private static IEnumerable<T> SceneObjects<T>() where T : Object
        {
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T t) yield return t;
                foreach (var c in go.components.OfType<T>())
                    if (!c.destroyed) yield return c;
            }
        }
        public static T FindAnyObjectByType<T>() where T : Object => SceneObjects<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => SceneObjects<T>().ToArray();
    }
}
