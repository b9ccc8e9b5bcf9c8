using GameplayAttributes;

namespace Battle
{
    // A component of a battle preview object, kept in step with its original.
    public interface IPreviewComponent
    {
        void Sync(PreviewConfig previewConfig);
        /// <summary>
        /// A deactivated preview may be synced again later, so the state must be restorable.
        /// Destruction is final.
        /// </summary>
        void OnPreviewGaoDeactivated();
        void OnPreviewGaoDestroyed();
    }
}
