/*
 * Debug window listing the components of the world map object, which it fetches from GameManagers
 * when constructed.
 */
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.UI;
using EVROLIN.WorldMap;

namespace EVROLIN.DebugGUI
{
    class DebugWorldmapWindow : DebugGameObjectComponentsWindow
    {
        public DebugWorldmapWindow() : base( 0 )
        {
            var gao = GameManagers.WorldMap;
            SetGameObject( gao );
            windowName = "Worldmap";
        }
   }
}
