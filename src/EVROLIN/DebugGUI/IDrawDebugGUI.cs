namespace EVROLIN.DebugGUI
{
    /// <summary>A component that draws its state in the debug GUI windows that list an object's components.</summary>
    public interface IDrawDebugGUI
    {
        /// <summary>
        /// Labels the component's toggle and keys its shown state; equal names share one toggle.
        /// </summary>
        string GetDebugGUIName();
        void DrawDebugGUI();
    }
}
