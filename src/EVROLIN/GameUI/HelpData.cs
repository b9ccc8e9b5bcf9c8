/*
 * Asset holding one localized help description, created from the editor's asset menu.
 */
using UnityEngine;
using UnityEngine.Localization;

namespace EVROLIN.GameUI
{
    [CreateAssetMenu(fileName = "HelpData", menuName = "Shining Legacy/Help Data")]
    public class HelpData : ScriptableObject
    {
        public LocalizedString description;
    }
}
