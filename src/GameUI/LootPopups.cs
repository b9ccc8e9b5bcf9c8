/*
 * Serializable popup parameters holding a weapon display and a showEquipButton flag.
 */
using System;
using EVROLIN.GameUI;

namespace GameUI
{
    [Serializable]
    public class WeaponDetailsPopupParameters : PopupParameters
    {
        public WeaponDisplay weaponDisplay;
        public bool showEquipButton;
    }
}
