/*
 * For the GameObject that a subclass sets through SetGameObject, this window draws each component
 * that implements IDrawDebugGUI with a toggle that expands its debug GUI. It then recurses into
 * children while depth remains. The expanded state is kept by component name in shownComponents,
 * so it lasts from one frame to the next.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.DebugGUI
{
    // Lists the components of a GameObject (and of its children down to childDepth) that draw a debug GUI,
    // each under a toggle that shows its GUI.
    class DebugGameObjectComponentsWindow : DebugWindow
    {
        /// <summary>
        /// With 0, only the object's own components are listed; 1 adds its direct children, and so
        /// on.
        /// </summary>
        private readonly int childDepth;
        private readonly HashSet<string> shownComponents = new();
        private GameObject gameObject;

        public DebugGameObjectComponentsWindow(int childDepth)
        {
            this.childDepth = childDepth;
        }

        protected void SetGameObject(GameObject gao)
        {
            gameObject = gao;
        }

        protected override void OnDrawWindow()
        {
            if (gameObject == null)
            {
                GUILayout.Label("No object");
                return;
            }

            DrawComponents(gameObject.transform, childDepth);
        }

        private void DrawComponents(Transform parent, int depth)
        {
            foreach (var component in parent.GetComponents<IDrawDebugGUI>())
            {
                var name = component.GetDebugGUIName();
                // The state is keyed by name, so components sharing a name expand and collapse
                // together.
                if (GUILayout.Toggle(shownComponents.Contains(name), name))
                {
                    shownComponents.Add(name);
                    Helpers.BeginIndent();
                    component.DrawDebugGUI();
                    Helpers.EndIndent();
                }
                else
                    shownComponents.Remove(name);
            }

            // Each level down lowers depth by one: with childDepth 1, children are drawn with
            // depth 0 and their own children are skipped.
            if (depth > 0)
                foreach (Transform child in parent)
                    DrawComponents(child, depth - 1);
        }
    }
}
