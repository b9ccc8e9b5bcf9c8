/*
 * Anchors a preview object on the mirrored navigation grid. Initialize copies the real anchor's
 * blocking settings and flags. OnPreviewGaoDeactivated takes the anchor off its node, and the next
 * Sync puts it back and, for non-static anchors, re-runs UpdateAnchor as a teleport.
 */
using EVROLIN.Navigation;
using UnityEngine;
using GameplayAttributes;

namespace Battle
{
    public class PreviewNavigationAnchorComponent : NavigationAnchorComponentBase, IPreviewComponent
    {
        NavigationAnchorComponent originalAnchorComponent;
        /// <summary>
        /// Set only when deactivation removed the anchor from a valid node, so the next Sync
        /// re-adds it to that same node.
        /// </summary>
        bool restoreAnchorOnNextSync = false;

        public override NavigationContext NavigationContext => originalAnchorComponent.NavigationContext;

        public void Initialize(NavigationAnchorComponent originalNavigationAnchorComponent)
        {
            // A null original is only logged, and this anchor is left uninitialized.
            if (originalNavigationAnchorComponent)
            {
                this.originalAnchorComponent = originalNavigationAnchorComponent;

                blockingMode = originalAnchorComponent.GetBlockingMode();
                additionalFlags = originalAnchorComponent.AdditionalFlags;
                additionalFlagsWhenBlocking = originalAnchorComponent.AdditionalFlagsWhenBlocking;
                staticAnchor = originalAnchorComponent.StaticAnchor;

                Initialize();
                Sync(null);
            }
            else
            {
                Debug.LogError("Trying to Initialize a Preview Anchor with a null original anchor component");
            }
        }

        public void Sync(PreviewConfig previewConfig = null)
        {
            if (restoreAnchorOnNextSync)
            {
                // The anchor goes back on the node it was removed from before UpdateAnchor runs.
                currentNode.AddAnchor(this);
                restoreAnchorOnNextSync = false;
            }

            if (!staticAnchor)
            {
                // Static anchors keep their node; all others are refreshed as a teleport.
                UpdateAnchor(isTeleporting: true);
            }
        }

        public void OnPreviewGaoDestroyed()
        {
            // Releases the anchor and drops the reference to the real component when the preview
            // object is destroyed.
            DeactivateAnchor();
            originalAnchorComponent = null;
        }

        public void OnPreviewGaoDeactivated()
        {
            if (currentNode.IsValid())
            {
                currentNode.RemoveAnchor(this);
                restoreAnchorOnNextSync = true;
            }
        }
    }
}
