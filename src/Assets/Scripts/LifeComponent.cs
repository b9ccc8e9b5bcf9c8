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
            Helpers.LabelField("Life", $"{Life}/{MaxLife}");
            Helpers.LabelField("Armor", Armor);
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
