using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using TMPro;
using EVROLIN;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using Coffee.UIEffects;
using EVROLIN.GameUI;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

#if UNITY_EDITOR
using UnityEditor;
#endif

namespace CardEngine
{
    public class CardDisplay : MonoBehaviour
    {
        public delegate void OnCardDisplayReady();

        private CardInstance pendingCardInstance;

        [SerializeField]
        private TextMeshProUGUI cardName;

        [SerializeField]
        private TextMeshProUGUI cardSummary;

        [SerializeField]
        private TextMeshProUGUI cardCost;

        [SerializeField]
        private Image cardPicture;

        [SerializeField]
        private GameObject badgesTemplate;

        [SerializeField]
        private GameObject weaponIconTemplate;

        [SerializeField]
        private GameObject commandCardText;

        [SerializeField]
        private GameObject mantraCardText;

        [SerializeField]
        private GameObject weaponIconsLayout;

        [SerializeField]
        private GameObject heroBadgesLayout;

        [SerializeField]
        private GameObject helpButton;

        [SerializeField]
        private GameObject pictureFrame;

        [SerializeField]
        private UIEffectTweener uiEffectTweener;

        [SerializeField]
        private UIEffect uiEffectRoot;

        [SerializeField]
        private UIEffectPreset exhaustEffectPreset;

        [SerializeField]
        private UIEffectPreset upgradeEffectPreset;

        [SerializeField]
        private UIEffectPreset grayscaleEffectPreset;

        [SerializeField]
        private CanvasGroup highlightEffect;

        [SerializeField]
        private CanvasGroup glowEffect;

        [SerializeField]
        private GameObject commonBackground;
        [SerializeField]
        private GameObject rareBackground;
        [SerializeField]
        private GameObject legendaryBackground;

        private CardInstance cardInstance;
        private Tween highlightTween;
        private Tween glowTween;

        [System.NonSerialized]
        public UnityEvent onUiEffectComplete = new UnityEvent();

        private LocalizedString cardSummaryString;

        private Dictionary<string, string> cardSummaryArgs = new Dictionary<string, string>();

        private UIEffectPreset activePreset;
        private OnCardDisplayReady onReady;

        private bool isHighlighted;
        private bool isGlowing;

        [System.Serializable]
        private class WeaponIcon
        {
            public Sprite icon;
            public HeroWeapon.CategoryFlags filter;
        }

        public CardDescriptor CardDescriptor => cardInstance != null ? cardInstance.CardDescriptor : pendingCardInstance.CardDescriptor;
        public CardInstance CardInstance => cardInstance;

        private void UpdateCardName(string s)
        {
            cardName.text = cardInstance.GenerateCardNameWithUpgrade(s);
        }

        private void UpdateCardSummary(string s)
        {
            string keyWords = GenerateKeyWords();
            if (keyWords != null)
                cardSummary.text = s + "<br><line-height=50%><br><line-height=100%>" + keyWords;
            else
                cardSummary.text = s;
        }

        private string GenerateKeyWords()
        {
            string AddKeyword(string prevString, bool hasKeyword, string keywordString)
            {
                if (hasKeyword && keywordString != null)
                {
                    if (keywordString == null)
                        return prevString;

                    keywordString = char.ToUpper(keywordString[0]) + keywordString[1..];
                    if (prevString != null)
                    {
                        return prevString + "\n" + keywordString + ".";
                    }

                    return keywordString + ".";
                }

                return prevString;
            }

            string result = null;
            result = AddKeyword(result, cardInstance.Exhaust, GlobalSettings.CardEngine.keywords.exhaust);
            result = AddKeyword(result, cardInstance.Ephemeral, GlobalSettings.CardEngine.keywords.ephemeral);
            result = AddKeyword(result, cardInstance.Surplus, GlobalSettings.CardEngine.keywords.surplus);
            result = AddKeyword(result, cardInstance.Fast, GlobalSettings.CardEngine.keywords.fast);

            if (result != null)
            {
                result = "<b><align=\"center\">" + result + "</align></b>";
            }
            return result;
        }

        public void Setup(CardInstance cardInstance, OnCardDisplayReady onReady = null)
        {
            if (!cardInstance.gameObject.activeInHierarchy)
            {
                Debug.LogError("Setting up a CardDisplay with an inactive CardInstance");
            }
            this.onReady = onReady;
            helpButton.SetActive(false);
            highlightEffect.gameObject.SetActive(false);
            glowEffect.gameObject.SetActive(false);
            isHighlighted = false;
            isGlowing = false;
            if (didStart)
            {
                ApplyCardInstance(cardInstance);
                onReady?.Invoke();
            }
            else
            {
                pendingCardInstance = cardInstance;
            }
        }

        public void ShowHelpButton(bool show)
        {
            helpButton.SetActive(show);
        }

        public enum HighLightState
        {
            None,
            Highlighted,
            Glowing
        };

        public void SetHighlightState(HighLightState state)
        {
            bool shouldHighlight = state != HighLightState.None;
            bool shouldGlow = state == HighLightState.Glowing;

            if (shouldHighlight && !isHighlighted)
            {
                isHighlighted = true;
                highlightEffect.gameObject.SetActive(true);
                highlightEffect.alpha = 0;
                highlightTween?.Kill();
                highlightTween = highlightEffect.DOFade(1, 0.5f).OnComplete(() => highlightTween = null);
            }
            else if (!shouldHighlight && isHighlighted)
            {
                isHighlighted = false;
                highlightTween?.Kill();
                highlightTween = highlightEffect.DOFade(0, 0.5f).OnComplete(() => {
                    highlightTween = null;
                    highlightEffect.gameObject.SetActive(false);
                });
 
            }

            if (shouldGlow && !isGlowing)
            {
                isGlowing = true;
                glowEffect.gameObject.SetActive(true);
                glowEffect.alpha = 0;
                glowTween?.Kill();
                glowTween = glowEffect.DOFade(1, 0.5f).OnComplete(() => glowTween = null);
            }
            else if (!shouldGlow && isGlowing)
            {
                isGlowing = false;
                glowTween?.Kill();
                glowTween = glowEffect.DOFade(0, 0.5f).OnComplete(() => {
                    glowTween = null;
                    glowEffect.gameObject.SetActive(false);
                });
            }
        }

        void Start()
        {
            if (pendingCardInstance != null)
            {
                ApplyCardInstance(pendingCardInstance);
                pendingCardInstance = null;
            }
            else
            {
                Debug.LogError("Call setup first");
            }

            onReady?.Invoke();
            uiEffectTweener.onComplete.AddListener(OnUiEffectComplete);
        }

        void OnUiEffectComplete()
        {
            onUiEffectComplete?.Invoke();
        }

        void SwitchUiEffectPreset(UIEffectPreset preset)
        {
            if (activePreset && activePreset == preset)
                return;
            if (preset != null)
            {
                uiEffectRoot.LoadPreset(preset);
                activePreset = preset;
            }
            else
            {
                uiEffectRoot.Clear();
                activePreset = null;
            }
        }

        public void PlayUpgradeEffect(System.Action onComplete = null)
        {
            SwitchUiEffectPreset(upgradeEffectPreset);
            uiEffectTweener.PlayForward();
            if (onComplete != null)
                uiEffectTweener.onComplete.AddListener(cbk);
            void cbk()
            {
                onComplete();
                uiEffectTweener.onComplete.RemoveListener(cbk);
            }
        }

        public void SetGrayscale(bool grayscale)
        {
            SwitchUiEffectPreset(grayscale ? grayscaleEffectPreset : null);
        }

        public void PlayExhaustEffect(System.Action onComplete = null)
        {
            SetHighlightState(HighLightState.None);
            SwitchUiEffectPreset(exhaustEffectPreset);
            uiEffectTweener.PlayForward();
            if (onComplete != null)
                uiEffectTweener.onComplete.AddListener(cbk);
            void cbk()
            {
                onComplete();
                uiEffectTweener.onComplete.RemoveListener(cbk);
            }
        }

        public void PlayAppearanceEffect(System.Action onComplete = null)
        {
            SwitchUiEffectPreset(exhaustEffectPreset);
            uiEffectTweener.PlayReverse();
            if (onComplete != null)
                uiEffectTweener.onComplete.AddListener(cbk);
            void cbk()
            {
                onComplete();
                uiEffectTweener.onComplete.RemoveListener(cbk);
            }
        }

        public bool IsPlayingEffect()
        {
            return uiEffectTweener.isTweening;
        }

        void OnCardCostChange(GameplayAttributes.AttributeDescriptor attributeDescriptor)
        {
            UpdateCardCost();
        }

        void UpdateCardCost()
        {
            cardCost.text = cardInstance.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.cardCost).ToString();
        }

        void ApplyCardInstance(CardInstance newCardInstance)
        {
            if (!newCardInstance.gameObject.activeInHierarchy)
            {
                Debug.LogError("Applying a CardInstance to a CardDisplay with an inactive CardInstance");
            }
            if (newCardInstance != null)
            {
                commonBackground.SetActive(newCardInstance.CardDescriptor.Rarity == CardRarity.Common);
                rareBackground.SetActive(newCardInstance.CardDescriptor.Rarity == CardRarity.Rare);
                legendaryBackground.SetActive(newCardInstance.CardDescriptor.Rarity == CardRarity.Legendary);
                if (cardInstance != null)
                {
                    cardInstance.CardDescriptor.CardName.StringChanged -= UpdateCardName;

                    cardSummaryString.StringChanged -= UpdateCardSummary;
                  
                    cardInstance.AttributesComponent.RemoveCurrentValueChangedListener(GlobalSettings.GameplayAttributes.cardCost, OnCardCostChange);
                }
                cardInstance = newCardInstance;

                cardPicture.sprite = cardInstance.CardDescriptor.CardPicture;
                if (cardInstance.CardDescriptor.CardName.TableReference.ReferenceType != TableReference.Type.Empty
                    && cardInstance.CardDescriptor.CardName.TableEntryReference.ReferenceType != TableEntryReference.Type.Empty)
                {
                    cardInstance.CardDescriptor.CardName.StringChanged += UpdateCardName;
                }
                else
                {
                    UpdateCardName(cardInstance.CardDescriptor.name);
                }

                cardSummaryString = new(cardInstance.CardDescriptor.CardSummary.TableReference, cardInstance.CardDescriptor.CardSummary.TableEntryReference);
                cardSummaryString.Arguments = new object[] { cardSummaryArgs };
                foreach (var variable in cardInstance.CardDescriptor.CardSummary)
                {
                    cardSummaryString.Add(variable.Key, variable.Value);
                }
                UpdateCardSummaryArgs();
                cardSummaryString.StringChanged += UpdateCardSummary;

                GlobalSettings.CardEngine.KeywordsChanged -= OnKeywordsChangedRefresh;
                GlobalSettings.CardEngine.KeywordsChanged += OnKeywordsChangedRefresh;

                UpdateCardCost();
                cardInstance.AttributesComponent.AddCurrentValueChangedListener(GlobalSettings.GameplayAttributes.cardCost, OnCardCostChange);

                if (cardInstance.HasUserRestriction())
                {
                    var users = cardInstance.GetValidUsers();
                    foreach (Transform child in heroBadgesLayout.transform)
                    {
                        if (child.gameObject == badgesTemplate) continue;
                        Destroy(child.gameObject);
                    }
                    foreach (var user in users)
                    {
                        GameObject newBadge = Instantiate(badgesTemplate, heroBadgesLayout.transform);
                        newBadge.GetComponentInChildren<LocalizeStringEvent>().StringReference = user.GetCharacterName();
                        newBadge.SetActive(true);
                    }

                    heroBadgesLayout.SetActive(true);
                    weaponIconsLayout.SetActive(false);
                }
                else
                {
                    heroBadgesLayout.SetActive(false);
                    weaponIconsLayout.SetActive(true);

                    mantraCardText.SetActive(cardInstance.CardCategory == CardCategory.MantraCard);
                    commandCardText.SetActive(cardInstance.CardCategory == CardCategory.CommandCard);

                    if (cardInstance.CardCategory == CardCategory.HeroCard)
                    {
                        if (UpdateCardIcons() == 0)
                        {
                            weaponIconsLayout.SetActive(false);
                        }
                    }

                    LayoutRebuilder.ForceRebuildLayoutImmediate(weaponIconsLayout.transform as RectTransform);
                }

                if (pictureFrame)
                {
                    pictureFrame.SetActive(cardInstance.CardDescriptor.CardFrame);
                }
            }
            else
            {
                Debug.LogError("card descriptor shouldn't be null");
            }
        }

        private void OnKeywordsChangedRefresh()
        {
            cardSummaryString?.RefreshString();
        }

        void OnDestroy()
        {
            uiEffectTweener.onComplete.RemoveListener(OnUiEffectComplete);
            highlightTween?.Kill();
            glowTween?.Kill();
            if (cardSummaryString != null)
                cardSummaryString.StringChanged -= UpdateCardSummary;
            if (cardInstance != null)
            {
                cardInstance.CardDescriptor.CardName.StringChanged -= UpdateCardName;
                cardInstance.AttributesComponent.RemoveCurrentValueChangedListener(GlobalSettings.GameplayAttributes.cardCost, OnCardCostChange);
            }
            GlobalSettings.CardEngine.KeywordsChanged -= OnKeywordsChangedRefresh;
        }

        public void UpdateCardSummaryArgs(ICharacter cardUser = null, TargetList targets = null, Battle.BattleManagerBase battleManager = null)
        {
            if (cardSummaryString != null)
            {
                cardInstance.PrepareSmartStringArgs(cardSummaryString, cardSummaryArgs, cardUser, targets, battleManager);
                cardSummaryString.RefreshString();
                cardInstance.CardDescriptor.CardName.RefreshString();
            }
        }

        private int UpdateCardIcons()
        {
            foreach (Transform child in weaponIconsLayout.transform)
            {
                if (child.gameObject == commandCardText) continue;
                if (child.gameObject == mantraCardText) continue;
                if (child.gameObject.TryGetComponent<LayoutElement>(out var layoutElement) && layoutElement.ignoreLayout) continue;
                Destroy(child.gameObject);
            }

            var filter = cardInstance.GetWeaponFilter();
            var matches = GlobalSettings.UISettings.GetIconsMatchingFilter(filter);
            foreach (var icon in matches)
            {
                var preview = Instantiate(weaponIconTemplate, weaponIconsLayout.transform);
                preview.transform.GetChild(0).GetComponent<Image>().sprite = icon;
            }
            return matches.Count;
        }
    }
}
