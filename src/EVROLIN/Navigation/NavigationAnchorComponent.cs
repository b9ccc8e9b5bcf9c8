using Battle;
using UnityEngine;
using UnityEngine.Events;

namespace EVROLIN.Navigation
{
    public class NavigationAnchorComponent : NavigationAnchorComponentBase, Battle.IPreviewComponentFactory
    {
        protected const string eventsTab = "Events";

        /*
      * Anchor-Anchor events
        */
        // When another anchor enters the same cell as the current anchor.
        public UnityEvent<NavigationAnchorComponent, NavigationAnchorComponent> onNewCellMate = new();

        /*
        * Anchor-Cell events
        */
        // When the current anchor enters in a new cell.
        public UnityEvent<NavigationAnchorComponent, GridNodeID> onEnterCell = new();

        // When another anchor leaves the cell of the current anchor.
        public UnityEvent<NavigationAnchorComponent, NavigationAnchorComponent> onCellMateGone = new();

        // When the current anchor exit from a cell.
        public UnityEvent<NavigationAnchorComponent, GridNodeID> onExitCell = new();

        // When the anchor is deactivated
        public UnityEvent<NavigationAnchorComponent> onDeactivated = new();
        
        private NavigationContext navigationContext;
        public override NavigationContext NavigationContext => navigationContext;

        private void Awake()
        {
            // Cached once, and stays null when no NavigationContext sits on the same GameObject.
            navigationContext = GetComponent<NavigationContext>();
        }

        public override bool OnEnterCell(NavigationAnchorComponentBase anchor, GridNodeID nodeID)
        {
            // Trigger the OnEnterCell event.
            onEnterCell.Invoke(this, nodeID);

            // Always reports the cell change as accepted.
            return true;
        }

        public override bool OnExitCell(NavigationAnchorComponentBase anchor, GridNodeID nodeID)
        {
            // Trigger the OnExitCell event in onExitCell.
            onExitCell.Invoke(this, nodeID);

            return true;
        }

        public override void OnNewCellMate(NavigationAnchorComponentBase anchor)
        {
            // Trigger the onNewCellMate event.
            onNewCellMate.Invoke(this, anchor as NavigationAnchorComponent);
        }

        public override void OnCellMateGone(NavigationAnchorComponentBase anchor)
        {
            // Trigger the onCellMateGone event.
            onCellMateGone.Invoke(this, anchor as NavigationAnchorComponent);
        }

        protected override void OnDeactivated()
        {
            // Trigger the onDeactivated event.
            onDeactivated.Invoke(this);
            // Listeners are cleared right after firing, so each subscription fires at most once. A
            // re-enabled anchor needs its listeners added again.
            onDeactivated.RemoveAllListeners();
        }
        
        /// <summary>
        /// This code is for updating the precedent and the new Cell when the User is teleporting
        /// otherwise the grid will be computed and taking more time
        /// </summary>
        public void Teleport()
        {
            UpdateAnchor(isTeleporting: true);
        }

        void Update()
        {
            // Anchors marked static are not moved every frame, but Teleport still updates them on
            // demand.
            if (!staticAnchor)
            {
                UpdateAnchor(isTeleporting: false);
            }
        }

        private void OnEnable()
        {
            Initialize();
        }

        private void OnDisable()
        {
            // Won't make sense once the scene is unloaded
            if (gameObject.scene.isLoaded)
            {
                DeactivateAnchor();
            }
        }

        public IPreviewComponent CreatePreviewComponent(GameObject battlePreviewGao)
        {
            PreviewNavigationAnchorComponent previewAnchor = battlePreviewGao.AddComponent<PreviewNavigationAnchorComponent>();
            previewAnchor.Initialize(this);
            return previewAnchor;
        }
    }
}
