namespace EVROLIN.DebugGUI
{
    // The debug windows the DebugGUIManager registers; 16 bits, as WindowID packs it with the instance id.
    enum WindowTypes : short
    {
        /// <summary>
        /// Invalid is 0 and is what GetWindowType returns for unregistered types.
        /// </summary>
        Invalid,
        Menu,
        Log,
        Worldmap,
        Managers,
    }
}
