/*
 * Shows the character's life and armor in the debug GUI, with buttons that heal or kill it
 * directly through the inherited life methods.
 */
using EVROLIN.DebugGUI;
using UnityEngine;

namespace EVROLIN
{
    public class LifeComponent : BaseLifeComponent, IDrawDebugGUI
    {
        public string GetDebugGUIName()
        {
            return "LifeComponent";
        }

        public void DrawDebugGUI()
        {
            DebugGUI.Helpers.LabelField("Life", $"{Life}/{MaxLife}");
            DebugGUI.Helpers.LabelField("Armor", Armor);
            if (GUILayout.Button("Heal"))
            {
                Heal();
            }
            
            if (GUILayout.Button("Kill"))
            {
                Kill();
            }
        }
    }
}
