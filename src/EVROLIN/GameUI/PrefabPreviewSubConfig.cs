using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.GameUI
{
    // More components and objects to disable for a preview, set on a child of the previewed prefab.
    public class PrefabPreviewSubConfig : MonoBehaviour, PrefabPreviewConfig.IPrefabPreviewConfig
    {
        /// <summary>
        /// Read by the PrefabPreviewConfig on the prefab root with the same rules: only
        /// MonoBehaviour and Collider components are supported.
        /// </summary>
        [SerializeField]
        List<Component> componentsToDisableForPreview;

        [SerializeField]
        List<GameObject> gameObjectsToDisableForPreview;

        public List<Component> ComponentsToDisableForPreview => componentsToDisableForPreview;

        public List<GameObject> GameObjectsToDisableForPreview => gameObjectsToDisableForPreview;
    }
}
