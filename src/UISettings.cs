/*
 * Asset holding UI prefab references and a list of weapon icons, each tagged with category flags.
 * GetIconsMatchingFilter returns, in list order, each icon whose flags are all contained in the
 * requested flags.
 */
using EVROLIN.GameUI;
using Sirenix.OdinInspector;
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "UISettings", menuName = "Shining Legacy/Global Settings/UI Settings")]
public class UISettings : ScriptableObject
{
    [Serializable]
    class WeaponIcon
    {
        public Sprite icon;
        public HeroWeapon.CategoryFlags filter;
    }

    #region PROPERTIES

    public GameObject firePropagationPrefab;
    public GameObject electrocutionPrefab;
    [PrefabWithComponentPicker] public InventoryMapPoi partialIntelPrefab;
    [PrefabWithComponentPicker] public InventoryMapPoi customMarkerPrefab;
    [SerializeField] List<WeaponIcon> weaponIcons;

    #endregion
    public List<Sprite> GetIconsMatchingFilter(HeroWeapon.CategoryFlags weaponFilter)
    {
        // A new list is built on each call, and it comes back empty when nothing matches.
        List<Sprite> icons = new ();

        foreach(var wIcon in weaponIcons)
        {
            // Subset test: with filter A|B, a request of A|B|C matches but a request of A alone
            // does not, and a zero filter matches any request.
            if((wIcon.filter & weaponFilter) == wIcon.filter)
            {
                icons.Add(wIcon.icon);
            }
        }

        return icons;
    }
}
