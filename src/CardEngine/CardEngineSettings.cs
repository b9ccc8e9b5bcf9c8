/*
 * Holds the card engine's global settings as an editable asset: the card prefab, targeting arrow
 * and colours, the multi-target popup prefab, drop offsets, keyword texts and the active discard
 * table. OnEnable connects each localized keyword to the public keywords object, so a change of
 * localized text updates the matching field and raises KeywordsChanged. GetActiveDiscardDescriptor
 * looks up the descriptor whose configured value matches the one asked for.
 */
using System.Collections.Generic;
using System;
using GameplayAttributes;
using UnityEngine;
using UnityEngine.Localization;

namespace CardEngine
{
    [CreateAssetMenu(fileName = "CardEngineSettings", menuName = "Shining Legacy/Global Settings/Card Engine Settings")]
    public class CardEngineSettings: ScriptableObject
    {
        /// <summary>
        /// Current keyword texts, written only by the StringChanged handlers added in OnEnable;
        /// each field stays null until its handler has run.
        /// </summary>
        public class Keywords
        {
            public string exhaust;
            public string ephemeral;
            public string commandCard;
            public string surplus;
            public string fast;
        }

        public GameObject cardInstancePrefab;
        public Arrow.ArrowRenderer targetArrow;
        public Color friendlyTargetColor;
        public Color regularTargetColor;
        public Color invalidTargetColor;
        public GameUI.MultiTargetsSelectionPopup multiTargetsSelectionPopupPrefab;
        public Keywords keywords = new Keywords();
        /// <summary>
        /// Raised after any single keyword field changes, so listeners should re-read the whole
        /// keywords object.
        /// </summary>
        public event Action KeywordsChanged;

        [SerializeField] LocalizedString keywordExhaust;
        [SerializeField] LocalizedString keywordSurplus;
        [SerializeField]  LocalizedString keywordEphemeral;
        [SerializeField]  LocalizedString keywordFast;
        [SerializeField]  LocalizedString keywordCommandCard;
        [SerializeField] public LocalizedString arrowEffectTemplateString;
        
        [SerializeField] public DataEnumAttribute activeDiscardAttribute;
        [Serializable]
        class ActiveDiscardConfig
        {
            /// <summary>
            /// Not saved with the asset and set again in OnEnable; the property drawer on
            /// activeDiscardValue reaches the parent's activeDiscardAttribute through this
            /// reference.
            /// </summary>
            [NonSerialized] public CardEngineSettings parent;
            [GameplayAttributeValuePropertyDrawer("parent.activeDiscardAttribute")] public int activeDiscardValue;
            public ActiveDiscardDescriptor activeDiscardDescriptor;
        }

        [SerializeField] private List<ActiveDiscardConfig> activeDiscardEffects;

        /// <summary>
        /// Linear scan that returns the first entry whose value matches, so with duplicate values
        /// the earlier one wins; with entries for 1 and 2, asking for 3 returns null.
        /// </summary>
        public ActiveDiscardDescriptor GetActiveDiscardDescriptor(int value)
        {
            foreach(var d in activeDiscardEffects)
                if (d.activeDiscardValue == value)
                    return d.activeDiscardDescriptor;

            return null;
        }

        public float playCardDropOffset = 0.2f;
        public float playCardNeutralZone = 0.05f;
        public float activeDiscardDropOffset = -0.1f;
        private const string playcardConfigGroup = "Play Card Config";
        private const string targetModeGroup = "Target Mode";
        private const string keywordGroup = "Keywords";
        private const string activeDiscardGroup = "ActiveDiscard";

        void OnEnable()
        {
            // Each handler stores the new text before invoking KeywordsChanged, so listeners
            // already see the updated value.
            keywordExhaust.StringChanged += (str) => { keywords.exhaust = str; KeywordsChanged?.Invoke();};
            keywordSurplus.StringChanged += (str) => { keywords.surplus = str; KeywordsChanged?.Invoke(); };
            keywordEphemeral.StringChanged += (str) => { keywords.ephemeral = str; KeywordsChanged?.Invoke(); };
            keywordFast.StringChanged += (str) => { keywords.fast = str; KeywordsChanged?.Invoke(); };
            keywordCommandCard.StringChanged += (str) => { keywords.commandCard= str; KeywordsChanged?.Invoke(); };

            // Restores the back-reference that serialization drops, which the drawer attribute on
            // each entry depends on.
            foreach (var e in activeDiscardEffects)
                e.parent = this;
        }
    }
}
