/*
 * Combines several PrefabsListBase assets, which may themselves be groups, into one list view. The
 * first Prefabs call asks each child for its list and wraps them all in a cached CompositeList.
 * Later calls return that cache, and clearing the cache makes the next call rebuild it from the
 * children.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    [CreateAssetMenu(fileName = "PrefabsListGroup", menuName = "Shining Legacy/WorldMap/PrefabsListGroup", order = 1)]
    class PrefabsListGroup : PrefabsListBase
    {
        [SerializeField]
        private List<PrefabsListBase> prefabsLists;

        private Helpers.Collection.CompositeList<GameObject> compositeList;

        public override IList<GameObject> Prefabs()
        {
            return GetOrCreateCompositeList();
        }

        private Helpers.Collection.CompositeList<GameObject> GetOrCreateCompositeList()
        {
            if (compositeList == null)
            {
                IList<GameObject>[] lists = new IList<GameObject>[prefabsLists.Count];
                for (int i = 0; i < prefabsLists.Count; i++)
                {
                    lists[i] = prefabsLists[i].Prefabs();
                }

                compositeList = new Helpers.Collection.CompositeList<GameObject>(lists);
            }

            return compositeList;
        }

        /// <summary>
        /// Dropping the cache lets the next Prefabs call pick up later changes to prefabsLists.
        /// </summary>
        private void ClearCompositeList()
        {
            compositeList = null;
        }
    }
}
