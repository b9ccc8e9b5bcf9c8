/*
 * Temporarily turns off chosen behaviours, colliders and GameObjects of a prefab for a preview,
 * and later turns back on only the ones it changed. The lists come from this component and from
 * each PrefabPreviewSubConfig found under it, read through the shared interface.
 * DisableComponentsForPreview records what it switched off, and RestoreComponentsForPreview
 * replays and clears that record, so the two are meant to be called as a pair. FindPreviewRoot
 * separately picks which GameObject serves as the preview root, according to previewRootType.
 */
using Animancer;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace EVROLIN.GameUI
{
    public class PrefabPreviewConfig : MonoBehaviour, PrefabPreviewConfig.IPrefabPreviewConfig
    {
        [SerializeField]
        List<Component> componentsToDisableForPreview;

        [SerializeField]
        List<GameObject> gameObjectsToDisableForPreview;

        public enum PreviewRootType
        {
            /// <summary>
            /// PrefabRoot is 0, so a newly added component defaults to the prefab root.
            /// </summary>
            PrefabRoot = 0,
            Auto,
            SelectedGameObject,
        }

        [SerializeField]
        PreviewRootType previewRootType;

        public List<Component> ComponentsToDisableForPreview => componentsToDisableForPreview;

        public List<GameObject> GameObjectsToDisableForPreview => gameObjectsToDisableForPreview;

        [SerializeField]
        GameObject previewRoot;

        [System.NonSerialized]
        public UnityEvent onPreviewStart = new UnityEvent();
        [System.NonSerialized]
        public UnityEvent onPreviewEnd = new UnityEvent();

        public GameObject FindPreviewRoot()
        {
            switch (previewRootType)
            {
                case PreviewRootType.PrefabRoot:
                    return gameObject;

                // Auto first tries a MeshFilter on this object or its children. Next it tries the
                // nearest common parent of a SkinnedMeshRenderer and its root bone, and otherwise
                // falls back to this object.
                case PreviewRootType.Auto:
                    {
                        var meshFilter = GetComponentInChildren<MeshFilter>();
                        if (meshFilter != null)
                            return meshFilter.gameObject;

                        var skinnedMeshRenderer = GetComponentInChildren<SkinnedMeshRenderer>();
                        if (skinnedMeshRenderer && skinnedMeshRenderer.rootBone)
                        {
                            var smrcommonParent = GaoHelpers.FindNearestCommonParent(skinnedMeshRenderer.transform, skinnedMeshRenderer.rootBone);
                            if (smrcommonParent)
                                return smrcommonParent.gameObject;
                        }
                    }
                    return gameObject;

                case PreviewRootType.SelectedGameObject:
                    return previewRoot;

                default:
                    Debug.LogError($"Unknown PreviewRootType {previewRootType}");
                    return null;
            }
        }

        /// <summary>
        /// Record of what the last disable pass actually changed; it is cleared at the start of
        /// each disable pass and after restoring.
        /// </summary>
        List<Component> componentsToRestore = new List<Component>();
        List<GameObject> gameObjectsToRestore = new List<GameObject>();

        public void DisableComponentsForPreview()
        {
            componentsToRestore.Clear();
            gameObjectsToRestore.Clear();

            // This config's lists go first, then each sub config. GetComponentsInChildren skips
            // inactive objects, so a sub config under a GameObject that the main list just
            // deactivated is not processed.
            DisableComponentsForPreview(this);

            foreach (var subConfig in GetComponentsInChildren<PrefabPreviewSubConfig>())
            {
                DisableComponentsForPreview(subConfig);
            }
        }

        void DisableComponentsForPreview(PrefabPreviewConfig.IPrefabPreviewConfig config)
        {
            foreach (var component in config.ComponentsToDisableForPreview)
            {
                if (SetEnable(component, false))
                    componentsToRestore.Add(component);
            }

            foreach (var gao in config.GameObjectsToDisableForPreview)
            {
                // Objects that are already inactive stay out of the record, so restoring does not
                // activate them.
                if (gao.activeSelf)
                {
                    gao.SetActive(false);
                    gameObjectsToRestore.Add(gao);
                }
            }
        }

        public void RestoreComponentsForPreview()
        {
            foreach (var component in componentsToRestore)
            {
                SetEnable(component, true);
            }

            foreach (var gao in gameObjectsToRestore)
            {
                gao.SetActive(true);
            }

            componentsToRestore.Clear();
            gameObjectsToRestore.Clear();
        }

        /// <summary>
        /// Returns true only when the state actually changed, which keeps already-disabled
        /// components out of the restore list. Only MonoBehaviour and Collider are handled here;
        /// other types log an error and are never recorded.
        /// </summary>
        bool SetEnable(Component component, bool enabled)
        {
            if (component is MonoBehaviour mb)
            {
                if (mb.enabled != enabled)
                {
                    mb.enabled = enabled;
                    return true;
                }
            }
            else if (component is Collider col)
            {
                if (col.enabled != enabled)
                {
                    col.enabled = enabled;
                    return true;
                }
            }
            else
            {
                Debug.LogError($"Component of type {component.GetType()} is not supported in componentsToDisableForPreview");
            }

            return false;
        }

        /// <summary>
        /// Shared by the main config and PrefabPreviewSubConfig so that one disable routine can
        /// read both.
        /// </summary>
        public interface IPrefabPreviewConfig
        {
            List<Component> ComponentsToDisableForPreview { get; }
            List<GameObject> GameObjectsToDisableForPreview { get; }
        }
    }
}
