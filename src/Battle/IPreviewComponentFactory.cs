using UnityEngine;

namespace Battle
{
    // A component that creates its preview counterpart on a battle preview object.
    public interface IPreviewComponentFactory
    {
        /// <summary>
        /// Creates this component's counterpart on battlePreviewGao. The counterpart then follows
        /// the IPreviewComponent lifecycle.
        /// </summary>
        IPreviewComponent CreatePreviewComponent(GameObject battlePreviewGao);
    }
}
