using System;
using System.Collections.Generic;
using CardEngine.CardTarget;
using CardEngine.CardUser;
using GameplayAttributes;
using Helpers.Localization;
using EVROLIN.GameUI;
using UnityEngine.Serialization;
using UnityEngine.Localization;

#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;

namespace CardEngine
{
    [CreateAssetMenu(fileName = "Card", menuName = "Shining Legacy/Card", order = 1)]
    public class CardDescriptor : ScriptableObject
    {
        private const string propertiesTabs = "Properties";
        private const string cardEffectsTabs = "Card Effects";
        private const string cardTargetsTabs = "Card Targets";
        private const string cardUserTabs = "Card User";
        private const string cardUpgradesTabs = "Card Upgrades";

        public Sprite cardPicture;
        [SerializeField] private bool cardFrame = true;
        [Dino.LocalizationKeyGenerator.AutoKey("{rootName}_Name", isReadOnly: true)]
        [SerializeField] private LocalizedString cardName;

        [Dino.LocalizationKeyGenerator.AutoKey("{rootName}_Description", "CardDescription", "Style")]
        [SerializeField]
        private LocalizedString cardSummary;

        [SerializeField] private int cardCost = 1;


        [SerializeField] private CardCategory cardCategory = CardCategory.Auto;
        [SerializeField] private CardRarity rarity = CardRarity.Rare;

        [SerializeField] private bool exhaust;
        [SerializeField] private bool ephemeral;
        [SerializeField] [FormerlySerializedAs("patient")] private bool surplus;
        [SerializeField] private bool fast;

        [SerializeField] private bool recenterCardOnPlay;

        [SerializeField] private int maxUpgradeLevel;

        [SerializeField]
        private List<UpgradeLevelModifiers> upgradeModifiers = new();

        [SerializeField]
        private CardDescriptorId uniqueID;

        public Sprite CardPicture { get => cardPicture; set => cardPicture = value; }
        public bool CardFrame => cardFrame;
        public LocalizedString CardName => cardName;
        public LocalizedString CardSummary => cardSummary;
        public int CardCost => cardCost;
        public bool Exhaust => exhaust;
        public bool Ephemeral => ephemeral;
        public bool Surplus => surplus;
        public bool Fast => fast;

        public int MaxUpgradeLevel => maxUpgradeLevel;
        public List<UpgradeLevelModifiers> UpgradeModifiers => upgradeModifiers;

        public CardRarity Rarity => rarity;
        public bool RecenterCardOnPlay => recenterCardOnPlay;

        public CardCategory CardCategory
        {
            get
            {
                if (cardCategory != CardCategory.Auto)
                {
                    return cardCategory;
                }
                else
                {
                    if (cardUser is CardUser.BattleManager)
                    {
                        return CardCategory.CommandCard;
                    }
                    else if (cardUser is NotPlayable)
                    {
                        return CardCategory.MantraCard;
                    }

                    return CardCategory.HeroCard;
                }
            }
        }

        [SerializeReference] private CardUserBase cardUser = new AnyHero();

        public CardUserBase CardUser => cardUser;

        [SerializeReference] private List<CardEffect.CardEffectBase> playEffects = new();

        public List<CardEffect.CardEffectBase> PlayEffects => playEffects;

        [SerializeField] private List<CardEffect.TriggeredEffects> triggeredEffects = new();

        public List<CardEffect.TriggeredEffects> TriggeredEffects => triggeredEffects;

        [SerializeReference]
        private List<MetaDataProvider.MetaDataProviderBase> metaDataProviders = new();
        public List<MetaDataProvider.MetaDataProviderBase> MetaDataProviders => metaDataProviders;
        
        [SerializeField]
        private List<HelpData> additionalHelpData = new();
        public List<HelpData> AdditionalHelpData => additionalHelpData;

        [SerializeReference] private CardTargetBase cardTarget = new SingleCharacter();

        public CardTargetBase CardTarget => cardTarget;

        public TargetType GetTargetType()
        {
            return cardTarget.GetTargetType();
        }

        public Sprite AssetIcon => cardPicture;

        private bool ShowCardCategoryInfoBox()
        {
            return cardCategory == CardCategory.Auto;
        }

        private static IEnumerable<Type> GetCardEffectClasses()
        {
            return Helpers.Class.GetDerivedClass<CardEffect.CardEffectBase>();
        }

        private static IEnumerable<Type> GetCardTargetClasses()
        {
            return Helpers.Class.GetDerivedClass<CardTargetBase>();
        }

        private static IEnumerable<Type> GetCardUserClasses()
        {
            return Helpers.Class.GetDerivedClass<IHeroCardUser>();
        }
        private static IEnumerable<Type> GetTokenProvidersClasses()
        {
            return Helpers.Class.GetDerivedClass<MetaDataProvider.MetaDataProviderBase>();
        }

        public CardDescriptorId UniqueID => uniqueID;
        
        [Serializable]
        public class UpgradeLevelModifiers
        {
            public Vector2Int upgradeRange = new Vector2Int(1, 10);
            public List<SerializedModifier> modifiers = new List<SerializedModifier>();

            public bool IsInUpgradeRange(int upgradeLevel)
            {
                return upgradeLevel >= upgradeRange.x && upgradeLevel <= upgradeRange.y;
            }
        }
    }
}
