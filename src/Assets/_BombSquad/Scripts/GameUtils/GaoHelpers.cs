using UnityEngine;

namespace EVROLIN
{
    public static class GaoHelpers
    {
        public static void DestroyGao(GameObject gao, bool immediate = false)
        {
            if (gao == null)
                return;
            if (immediate)
                Object.DestroyImmediate(gao);
            else
                Object.Destroy(gao);
        }

        public static void DestroyGao(Component component, bool immediate = false)
        {
            if (component != null)
                DestroyGao(component.gameObject, immediate);
        }

        /// <summary>Instantiates the prefab inactive, so that its Awake runs only when it gets activated.</summary>
        public static GameObject InstantiateDisabled(GameObject prefab)
        {
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            var gao = Object.Instantiate(prefab);
            prefab.SetActive(wasActive);
            return gao;
        }

        public static T InstantiateGaoFromPool<T>(T prefab) where T : Component
        {
            return GameManagers.GetManager<PrefabPools>().GetFromPool(prefab);
        }

        public static Transform FindNearestCommonParent(Transform a, Transform b)
        {
            for (var parent = a; parent != null; parent = parent.parent)
            {
                if (b == parent || b.IsChildOf(parent))
                    return parent;
            }
            return null;
        }
    }
}
