/*
 * Static helpers for GameObjects: destruction that tolerates null, instantiation that creates the
 * copy inactive, pooled instantiation through the PrefabPools manager, and a search for the
 * closest transform that two transforms share.
 */
using UnityEngine;

namespace EVROLIN
{
    public static class GaoHelpers
    {
        public static void DestroyGao(GameObject gao, bool immediate = false)
        {
            // A null or destroyed object is ignored.
            if (gao == null)
                return;
            if (immediate)
                Object.DestroyImmediate(gao);
            else
                Object.Destroy(gao);
        }

        public static void DestroyGao(this Component component, bool immediate = false)
        {
            if (component != null)
                DestroyGao(component.gameObject, immediate);
        }

        /// <summary>Instantiates the prefab inactive, so that its Awake runs only when it gets activated.</summary>
        public static GameObject InstantiateDisabled(GameObject prefab)
        {
            // The prefab is deactivated only around the Instantiate call and then set back, so the
            // prefab keeps its own active state.
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            var gao = Object.Instantiate(prefab);
            prefab.SetActive(wasActive);
            return gao;
        }

        /// <summary>Instantiates the prefab inactive under the parent; the caller activates it once set up.</summary>
        public static T InstantiateDisabled<T>(this T prefab, Transform parent) where T : Component
        {
            // Same save, deactivate and restore sequence as above, applied to the component's
            // GameObject.
            bool wasActive = prefab.gameObject.activeSelf;
            prefab.gameObject.SetActive(false);
            var instance = Object.Instantiate(prefab, parent);
            prefab.gameObject.SetActive(wasActive);
            return instance;
        }

        public static T InstantiateGaoFromPool<T>(this T prefab, Transform parent = null) where T : Component
        {
            // The parent is applied with worldPositionStays false, so the instance keeps its local
            // position, rotation and scale under the new parent.
            var instance = GameManagers.GetManager<PrefabPools>().GetFromPool(prefab);
            if (instance != null && parent != null)
                instance.transform.SetParent(parent, false);
            return instance;
        }

        public static Transform FindNearestCommonParent(Transform a, Transform b)
        {
            // Walks up from a, starting with a itself, and returns the first transform that is b
            // or contains b. Example: for siblings a and b under P, the loop checks a and then P,
            // which contains b. Returns null when they share no ancestor.
            for (var parent = a; parent != null; parent = parent.parent)
            {
                if (b == parent || b.IsChildOf(parent))
                    return parent;
            }
            return null;
        }
    }
}
