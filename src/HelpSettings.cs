/*
 * Asset of help entries: fixed HelpData fields for card keywords and weapon stats, plus lists that
 * map card-effect types, gameplay attributes, damage-type flags and weapon categories to their
 * entries. CollectDamageTypeHelpData walks the damage-type list and adds, to a collection the
 * caller passes in, the entry for each flag set in the given value.
 */
using System.Collections.Generic;
using UnityEngine;
using CardEngine.CardEffect;
using System;
using TypeReferences;
using EVROLIN;
using EVROLIN.GameUI;
using GameplayAttributes;

[CreateAssetMenu(fileName = "HelpSettings", menuName = "Shining Legacy/Global Settings/Help Settings")]
public class HelpSettings : ScriptableObject
{
    [Serializable]
    public class CardEffectHelpData
    {
        /// <summary>
        /// ClassExtends limits the inspector's type picker to subclasses of CardEffectBase, and
        /// ClassGrouping.None lists them without grouping.
        /// </summary>
        [ClassExtends(typeof(CardEffectBase), Grouping = ClassGrouping.None)]
        public ClassTypeReference cardEffect;
        public List<HelpData> helpDatas;
    }

    [Serializable]
    public class GameplayAttributesHelpData
    {
        public AttributeDescriptor gameplayAttributes;
        public List<HelpData> helpDatas;
    }

    [Serializable]
    public class DamageTypeHelpData
	{
        [SingleEnumFlagSelect]
        public DamageType damageType;
        /// <summary>
        /// This holds a single HelpData, not a list as in the card-effect and attribute entries.
        /// </summary>
        public HelpData helpDatas;
	}

    [Serializable]
    public struct WeaponCategoryHelpData
    {
        public HeroWeapon.CategoryFlags category;
        public HelpData helpData;
    }

    #region PROPERTIES

    const string cardPropertiesGroup = "Card Properties";
    const string cardEffectsGroup = "Card Effects";
    const string attributesGroup = "Gameplay Attributes";
    const string weaponGroup = "Weapon";
    const string itemGroup = "Item";

    public HelpData ephemeral;
    public HelpData exhaust;
    public HelpData surplus;
    public HelpData fast;
    public HelpData heroesDeck;
    public HelpData commandCards;
    public HelpData mantraCards;
    public HelpData weaponDamage;
    public HelpData weaponMagicDamage;
    public HelpData weaponProtection;
    public HelpData heightAdvantage;
    public HelpData twoHandsWeapon;
    public List<DamageTypeHelpData> damageTypes;
    public List<WeaponCategoryHelpData> weaponCategory;
    public List<CardEffectHelpData> cardEffects;
    public List<GameplayAttributesHelpData> gameplayAttributes;
    public HelpData campFireItem;

    #endregion
    public void CollectDamageTypeHelpData(DamageType damageType, HelpDataCollection helpDatas)
	{
		// Returning early on None means an absent damage type collects nothing.
		if (damageType == DamageType.None)
			return;

		foreach (DamageTypeHelpData current in damageTypes)
		{
			// HasFlag is true when every bit of the entry's flag is set in damageType, so a
			// combined value A|B collects both the A entry and the B entry.
			if (damageType.HasFlag(current.damageType))
			{
				// Entries are added in list order, once for each matching list entry.
				helpDatas.Add(current.helpDatas);
			}
		}
	}
}
