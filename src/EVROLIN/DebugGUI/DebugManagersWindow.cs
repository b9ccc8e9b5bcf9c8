namespace EVROLIN.DebugGUI
{
    // The debug GUIs of the managers: the components of the managers' root and of its children.
    class DebugManagersWindow : DebugGameObjectComponentsWindow
    {
        /// <summary>
        /// Depth 1: the root and its direct children.
        /// </summary>
        public DebugManagersWindow() : base( 1 )
        {
            windowName = "Managers";
        }

        protected override void OnOpen()
        {
            // With no parent, the debug GUI manager's own object is shown instead.
            var parent = debugGUIManager.transform.parent;
            SetGameObject( parent != null ? parent.gameObject : debugGUIManager.gameObject );
        }
    }
}
