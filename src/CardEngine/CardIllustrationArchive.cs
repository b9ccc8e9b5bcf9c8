/*
 * Stores a list of card illustrations, each with its sprite, generation prompt and model and
 * quality text, tagged with an illustration type, and exposes them read-only. Two static helpers
 * work beside the list: one maps a card descriptor to an illustration type from its category and,
 * for hero cards, its weapon filter; the other turns a type into a readable name with spaces
 * between words.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Text.RegularExpressions;
using System;

namespace CardEngine
{
    public class CardIllustrationArchive : ScriptableObject
    {
        public enum CardIllustrationType
        {
            /// <summary>
            /// Listed first, so it is the default value of an Entry's illustrationType.
            /// </summary>
            Unknown,
            CommandCard,
            Mantra,
            GenericHeroCard,
            BowCard,
            MagicWandCard,
            SwordCard,
            ShieldCard,
            HammerCard,
            AxeCard
        }

        [Serializable]
        public class Entry
        {
            public Sprite image;
            public string prompt;
            public string imageModel;
            public string imageQuality;
            public CardIllustrationType illustrationType;
        }

        [SerializeField]
        private List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Read-only view over the same list, so callers cannot add or remove entries.
        /// </summary>
        public IReadOnlyList<Entry> Entries => entries;

        public static string GetCardIllustrationTypeName(CardIllustrationType type)
        {
            // Inserts a space before every capital letter except the first, so MagicWandCard
            // becomes "Magic Wand Card" and Unknown stays "Unknown".
            return Regex.Replace(type.ToString(), "(?<!^)([A-Z])", " $1");
        }

        public static CardIllustrationType GetCardIllustrationType(CardDescriptor descriptor)
        {
            switch (descriptor.CardCategory)
            {
                case CardCategory.CommandCard:
                    return CardIllustrationType.CommandCard;
                case CardCategory.MantraCard:
                    return CardIllustrationType.Mantra;
                case CardCategory.HeroCard:
                    // Compared with ==, so only an exact match of one of the six weapon values
                    // picks a weapon type; any other filter value falls through to
                    // GenericHeroCard.
                    var weaponCategory = descriptor.CardUser.GetWeaponFilter();
                    if (weaponCategory == HeroWeapon.CategoryFlags.Sword)
                        return CardIllustrationType.SwordCard;
                    else if (weaponCategory == HeroWeapon.CategoryFlags.Bow)
                        return CardIllustrationType.BowCard;
                    else if (weaponCategory == HeroWeapon.CategoryFlags.MagicWand)
                        return CardIllustrationType.MagicWandCard;
                    else if (weaponCategory == HeroWeapon.CategoryFlags.Shield)
                        return CardIllustrationType.ShieldCard;
                    else if (weaponCategory == HeroWeapon.CategoryFlags.Hammer)
                        return CardIllustrationType.HammerCard;
                    else if (weaponCategory == HeroWeapon.CategoryFlags.Axe)
                        return CardIllustrationType.AxeCard;

                    return CardIllustrationType.GenericHeroCard;

                // Any category other than command, mantra or hero maps to Unknown.
                default:
                    return CardIllustrationType.Unknown;
            }
        }
    }
}
