/*
 * Concrete PrefabsListBase asset whose Prefabs call returns its serialized GameObject list itself,
 * so every caller sees that same list object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    [CreateAssetMenu(fileName = "PrefabList", menuName = "Shining Legacy/WorldMap/PrefabList", order = 1)]
    class PrefabsList : PrefabsListBase
    {
        [SerializeField]
        private List<GameObject> prefabs;

        public override System.Collections.Generic.IList<UnityEngine.GameObject> Prefabs()
        {
            return prefabs;
        }
    }
}
