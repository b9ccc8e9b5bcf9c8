/*
 * Fills a character detail panel for one character at a time: a portrait cropped from the
 * character's head-shot camera texture, localized name and description, and life, armor and aggro
 * kept current by attribute listeners. It also builds monster action entries, hero weapon displays
 * and recruit or dismiss buttons. DisplayCharacterInformation is the entry point. When the
 * character changes, it releases the previous one's listeners, camera texture, spawned entries and
 * localization hooks before building the new one. Passing null only tears down, which OnDestroy
 * relies on. After the frame ends, a coroutine sizes the stats panel: either to its full content
 * with scrolling off, or to its parent with scrolling on.
 */
using System.Collections;
using System.Collections.Generic;
using CardEngine;
using CardEngine.CardEffect;
using GameplayAttributes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

namespace GameUI
{
    public class CharacterInformation : MonoBehaviour, IAttributesProvider
    {
        public EVROLIN.Character CurrentCharacter => currentCharacter;

        /// <summary>
        /// Read from the character itself, so a character must be shown; this is separate from the
        /// attributesComponent field fetched with TryGetComponent.
        /// </summary>
        public IAttributesComponent AttributesComponent => currentCharacter.AttributesComponent;

        [SerializeField]
        private GameObject characterHeadShotLayoutElement;
        [SerializeField]
        private GameObject characterStatsPanel;
        [SerializeField]
        private GameObject characterStatsPanelContent;
        [SerializeField]
        private EVROLIN.GameUI.WeaponDisplay firstWeaponDisplay;
        [SerializeField]
        private EVROLIN.GameUI.WeaponDisplay secondWeaponDisplay;
        /// <summary>
        /// When set, the stats panel grows to its whole content with scrolling disabled; otherwise
        /// it keeps the height its parent gives it and scrolls.
        /// </summary>
        [SerializeField]
        private bool expandStatsPanelToFullHeight = false;
        /// <summary>
        /// Whether hero weapons show never, only while the stats panel is open, or always.
        /// </summary>
        [SerializeField]
        private ShowWeaponPolicy showWeaponsPolicy;
        [SerializeField]
        private Button characterStatsExpandButton;
        [SerializeField]
        private GameObject characterArmorAndAggro;
        [SerializeField]
        private GameObject characterLifeBar;
        [SerializeField]
        private RawImage characterImage;
        [SerializeField]
        private LocalizeStringEvent characterName;
        [SerializeField]
        private LocalizeStringEvent characterDescription;
        [SerializeField]
        private GameObject characterAggro;
        [SerializeField]
        private TMPro.TextMeshProUGUI characterLife;
        [SerializeField]
        private Image lifeBar;
        [SerializeField]
        private TMPro.TextMeshProUGUI characterArmor;
        [SerializeField]
        private MonsterActionDisplay actionDisplayTemplate;
        [SerializeField]
        private GameObject separatorTemplate;
        [SerializeField]
        private GameObject descriptionSeparator;
        [SerializeField]
        private UnityEngine.UI.Button recruitButton;
        [SerializeField]
        private UnityEngine.UI.Button dismissButton;

        private EVROLIN.Character currentCharacter;
        /// <summary>
        /// Texture returned by the character's StartHeadShotCamera, handed back to
        /// StopHeadShotCamera when the character changes.
        /// </summary>
        private RenderTexture headShotTexture;
        /// <summary>
        /// Separators and action entries spawned for the current monster, destroyed together on the
        /// next character change.
        /// </summary>
        private readonly List<GameObject> monsterActionDisplaysAndSeparators = new List<GameObject>();
        private TMPro.TextMeshProUGUI characterAggroTxt;
        private AttributesComponent attributesComponent;
        private GameplayAttributesSettings gameplayAttributesSettings;
        /// <summary>
        /// Merges localization updates, so several strings refreshing before the coroutine runs
        /// start only one layout refresh.
        /// </summary>
        private bool layoutRefreshPending = false;
        private UnityEngine.UI.ScrollRect statsPanelScrollRect;
        /// <summary>
        /// Events this panel listens to, kept so the listeners can be removed before re-tracking or
        /// at teardown.
        /// </summary>
        private readonly List<LocalizeStringEvent> trackedLocalizeEvents = new List<LocalizeStringEvent>();

        private void Awake()
        {
            characterAggroTxt = characterAggro.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            gameplayAttributesSettings = GlobalSettings.GameplayAttributes;
            statsPanelScrollRect = characterStatsPanel.GetComponentInChildren<UnityEngine.UI.ScrollRect>();
            // The expand button is optional; without it only DisplayCharacterInformation sets the
            // panel's state.
            if (characterStatsExpandButton)
            {
                characterStatsExpandButton.onClick.AddListener(OnClickExpandButton);
            }
        }

        private void OnDestroy()
        {
            UntrackLocalization();
            // For a shown character, passing null stops the head-shot camera, removes attribute
            // listeners and destroys spawned entries; it also hides both buttons.
            DisplayCharacterInformation(null, true, true, true);
        }

        private void OnClickExpandButton()
        {
            if (characterStatsPanel)
            {
                characterStatsPanel.SetActive(!characterStatsPanel.activeSelf);
                if (currentCharacter is Hero)
                {
                    // Re-evaluated on each toggle because OnlyWithStatsPanel ties weapon
                    // visibility to the panel's new state; a slot with no weapon stays hidden.
                    var weaponNeedDisplay = (showWeaponsPolicy == ShowWeaponPolicy.Always || (showWeaponsPolicy == ShowWeaponPolicy.OnlyWithStatsPanel && characterStatsPanel.activeSelf));
                    if (firstWeaponDisplay) firstWeaponDisplay.gameObject.SetActive(weaponNeedDisplay && firstWeaponDisplay.HeroWeapon != null);
                    if (secondWeaponDisplay) secondWeaponDisplay.gameObject.SetActive(weaponNeedDisplay && secondWeaponDisplay.HeroWeapon != null);
                }
                // Layout is refreshed only on opening; a coroutine cannot start on an inactive
                // object, hence the isActiveAndEnabled check.
                if (characterStatsPanel.activeSelf && isActiveAndEnabled)
                {
                    StartCoroutine(RefreshStatsPanelLayout());
                }
            }
        }

        /// <summary>
        /// Shared handler for all four attribute listeners; the descriptor is ignored and every
        /// shown value is refreshed.
        /// </summary>
        private void OnValueChanged(AttributeDescriptor attributeDescriptor)
        {
            UpdateCharacterInformation();
        }

        private void UpdateCharacterInformation()
        {
            var maxLife = attributesComponent.GetBaseValue(gameplayAttributesSettings.life);
            var currentLife = attributesComponent.GetCurrentValue(gameplayAttributesSettings.life);
            // The float cast keeps the division fractional: 30 life of 40 gives a fill of 0.75 and
            // the text 30/40.
            lifeBar.fillAmount = ((float)currentLife) / maxLife;
            characterLife.text = $"{currentLife}/{maxLife}";
            characterArmor.text = $"{attributesComponent.GetCurrentValue(gameplayAttributesSettings.armor)}";
            // Aggro is shown only for heroes; for other characters the whole aggro object is
            // hidden.
            if (currentCharacter is Hero)
            {
                characterAggroTxt.text = $"{attributesComponent.GetCurrentValue(gameplayAttributesSettings.aggro)}";
                characterAggro.SetActive(true);
            }
            else
            {
                characterAggro.SetActive(false);
            }
        }

        /// <summary>
        /// Crops the portrait texture around its center to the panel's aspect ratio, so it fills
        /// the panel without stretching.
        /// </summary>
        private void UpdateHeadShotUVRect()
        {
            if (headShotTexture == null)
            {
                return;
            }

            var panelRect = (characterHeadShotLayoutElement.transform as RectTransform).rect;
            // A zero height on either side falls back to a ratio of 1 instead of dividing by zero.
            var panelRatio = panelRect.height > 0f ? panelRect.width / panelRect.height : 1f;
            var textureRatio = headShotTexture.height > 0
                ? (float)headShotTexture.width / headShotTexture.height
                : 1f;

            Rect uvRect;
            // Panel wider than texture: full width, central band of height. A 200x100 panel (ratio
            // 2) over a square texture gives visibleHeight 0.5 and uvRect (0, 0.25, 1, 0.5).
            if (panelRatio > textureRatio)
            {
                var visibleHeight = textureRatio / panelRatio;
                uvRect = new Rect(0f, (1f - visibleHeight) * 0.5f, 1f, visibleHeight);
            }
            else
            {
                // Panel as wide or narrower: full height, central band of width. A 100x200 panel
                // (0.5) over a square texture gives (0.25, 0, 0.5, 1).
                var visibleWidth = panelRatio / textureRatio;
                uvRect = new Rect((1f - visibleWidth) * 0.5f, 0f, visibleWidth, 1f);
            }

            characterImage.uvRect = uvRect;
        }

        public bool CharacterStatsPanelActive => characterStatsPanel ? characterStatsPanel.activeSelf : false;
        
        /// <summary>
        /// Configures the Recruit and Dismiss UI buttons with the given callbacks.
        /// Can be called independently of DisplayCharacterInformation.
        /// Pass null for a callback to hide its corresponding button.
        /// </summary>
        public void UpdateRecruitButtons(System.Action onRecruit = null, System.Action onDismiss = null)
        {
            // Set up recruit button
            if (recruitButton != null)
            {
                // Clearing first keeps repeated calls from stacking callbacks from earlier
                // characters.
                recruitButton.onClick.RemoveAllListeners();
                if (onRecruit != null)
                {
                    recruitButton.onClick.AddListener(() => onRecruit());
                    recruitButton.gameObject.SetActive(true);
                }
                else
                {
                    recruitButton.gameObject.SetActive(false);
                }
            }

            // Set up dismiss button
            if (dismissButton != null)
            {
                dismissButton.onClick.RemoveAllListeners();
                if (onDismiss != null)
                {
                    dismissButton.onClick.AddListener(() => onDismiss());
                    dismissButton.gameObject.SetActive(true);
                }
                else
                {
                    dismissButton.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The display flags only take effect when the character differs from the one shown; a call
        /// with the same character refreshes just the buttons and the layout.
        /// </summary>
        public void DisplayCharacterInformation(EVROLIN.Character character, bool showPortrait = true, bool showArmorAndAggro = true, bool showLife = true,
            bool showStatsPanel = false, bool toggleStatsPanelButton = false, System.Action onRecruit = null, System.Action onDismiss = null)
        {
            // A separator, when a template exists, goes before each action entry, and both are
            // recorded so the next character change destroys them.
            MonsterActionDisplay AddMonsterActionDisplay()
            {
                if (separatorTemplate)
                {
                    var separator = Instantiate(separatorTemplate, characterStatsPanelContent.transform);                    
                    monsterActionDisplaysAndSeparators.Add(separator);
                }
                var actionDisplay = Instantiate(actionDisplayTemplate, characterStatsPanelContent.transform);
                monsterActionDisplaysAndSeparators.Add(actionDisplay.gameObject);
                return actionDisplay;
            }

            UpdateRecruitButtons(onRecruit, onDismiss);
            
            if (currentCharacter != character)
            {
                if (characterStatsExpandButton)
                {
                    characterStatsExpandButton.enabled = toggleStatsPanelButton;
                }
                characterStatsPanel.SetActive(showStatsPanel);
                foreach (var monsterActionDisplaysAndSeparator in monsterActionDisplaysAndSeparators)
                {
                    Destroy(monsterActionDisplaysAndSeparator);
                }
                monsterActionDisplaysAndSeparators.Clear();

                // The previous character is released before setup, so its listeners and camera are
                // freed even when the new character is null.
                if (currentCharacter != null)
                {
                    UntrackLocalization();
                    if (headShotTexture != null)
                    {
                        currentCharacter.StopHeadShotCamera(headShotTexture);
                    }
                    if (attributesComponent != null)
                    {
                        // These must match the four listeners added during setup, or the old
                        // character keeps calling OnValueChanged.
                        attributesComponent.RemoveBaseValueChangedListener(gameplayAttributesSettings.life, OnValueChanged);
                        attributesComponent.RemoveCurrentValueChangedListener(gameplayAttributesSettings.life, OnValueChanged);
                        attributesComponent.RemoveCurrentValueChangedListener(gameplayAttributesSettings.armor, OnValueChanged);
                        attributesComponent.RemoveCurrentValueChangedListener(gameplayAttributesSettings.aggro, OnValueChanged);
                        attributesComponent = null;
                    }
                    characterImage.texture = null;
                    headShotTexture = null;
                    currentCharacter = null;
                    
                }
                if (character != null)
                {
                    currentCharacter = character;
                    characterArmorAndAggro.SetActive(showArmorAndAggro);
                    characterLifeBar.SetActive(showLife);
                    if (!showPortrait)
                    {
                        characterHeadShotLayoutElement.SetActive(false);
                    }
                    else
                    {
                        // The texture is assigned before UpdateHeadShotUVRect, which returns early
                        // without one.
                        headShotTexture = character.StartHeadShotCamera();
                        characterImage.texture = headShotTexture;
                        UpdateHeadShotUVRect();
                        characterHeadShotLayoutElement.SetActive(true);
                    }
                    characterName.StringReference = character.GetCharacterName();
                    bool showCharacterDescription = !character.GetCharacterDescription().IsEmpty;
                    if (showCharacterDescription)
                    {
                        characterDescription.StringReference = character.GetCharacterDescription();
                        // Adds the name string as a local variable called name, so the description
                        // text can reference it, then refreshes to apply it.
                        characterDescription.StringReference.Add("name", characterName.StringReference);
                        characterDescription.StringReference.RefreshString();                        
                    }
                    characterDescription.gameObject.SetActive(showCharacterDescription);
                    if (descriptionSeparator)
                    {
                        descriptionSeparator.SetActive(showCharacterDescription);
                    }
                    if (character is Monster monster)
                    {
                        // One entry per action, then one per triggered effect the monster exposes
                        // for the stats view, in that order.
                        foreach (var monsterCardDescriptor in monster.GetActionList())
                        {
                            AddMonsterActionDisplay().Setup(monster, monsterCardDescriptor);
                        }

                        foreach (var effect in monster.GetTriggeredEffectToShowInCharacterStats())
                        {
                            AddMonsterActionDisplay().Setup(monster, effect);
                        }
                    }
                    if (character is Hero hero && showWeaponsPolicy != ShowWeaponPolicy.Never)
                    {
                        if (firstWeaponDisplay)
                        {
                            // The as cast yields null for a weapon that is not a HeroWeapon, and a
                            // slot whose HeroWeapon is null is hidden just below.
                            firstWeaponDisplay.Setup(hero.RightHandWeapon as HeroWeapon);
                        }
                        if (secondWeaponDisplay)
                        {
                            secondWeaponDisplay.Setup(hero.LeftHandWeapon as HeroWeapon);
                        }

                        // Uses the showStatsPanel argument, while the expand button handler uses
                        // the panel's live state.
                        var weaponNeedDisplay = showWeaponsPolicy == ShowWeaponPolicy.Always || (showWeaponsPolicy == ShowWeaponPolicy.OnlyWithStatsPanel && showStatsPanel);
                        if (firstWeaponDisplay) firstWeaponDisplay.gameObject.SetActive(weaponNeedDisplay && firstWeaponDisplay.HeroWeapon != null);
                        if (secondWeaponDisplay) secondWeaponDisplay.gameObject.SetActive(weaponNeedDisplay && secondWeaponDisplay.HeroWeapon != null);
                    }
                    else
                    {
                        if (firstWeaponDisplay) firstWeaponDisplay.gameObject.SetActive(false);
                        if (secondWeaponDisplay) secondWeaponDisplay.gameObject.SetActive(false);
                    }
                    // Values are filled once before listening, so the panel is correct without
                    // waiting for a change.
                    if (character.TryGetComponent(out attributesComponent))
                    {
                        UpdateCharacterInformation();
                        attributesComponent.AddBaseValueChangedListener(gameplayAttributesSettings.life, OnValueChanged);
                        attributesComponent.AddCurrentValueChangedListener(gameplayAttributesSettings.life, OnValueChanged);
                        attributesComponent.AddCurrentValueChangedListener(gameplayAttributesSettings.armor, OnValueChanged);
                        attributesComponent.AddCurrentValueChangedListener(gameplayAttributesSettings.aggro, OnValueChanged);
                        // Includes inactive children so attribute displays on a collapsed panel
                        // are registered too.
                        foreach (var gameplayAttributeDisplay in characterStatsPanelContent.GetComponentsInChildren<GameplayAttributeDisplay>(true))
                        {
                            gameplayAttributeDisplay.RegisterToAttributesComponent();
                        }
                    }
                    else
                    {
                        Debug.LogError("Selected character doesn't have an attribute component");
                    }
                }
            }

            // Rebuilds this object's layout at once so sizes are current within this frame; the
            // stats panel is settled later by the coroutine.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            if (characterStatsPanel && characterStatsPanel.activeSelf && isActiveAndEnabled)
            {
                StartCoroutine(RefreshStatsPanelLayout());
            }
        }

        private void OnLocalizedStringUpdated(string _)
        {
            // Only the first update while no refresh is pending starts a coroutine; the coroutine
            // clears the flag when it runs.
            if (!layoutRefreshPending && isActiveAndEnabled && characterStatsPanel && characterStatsPanel.activeSelf)
            {
                layoutRefreshPending = true;
                StartCoroutine(RefreshStatsPanelLayout());
            }
        }

        private void TrackLocalizationInContent()
        {
            // Each expanded refresh calls this again, so untracking first keeps the listener from
            // being added twice.
            UntrackLocalization();
            // In scrolling mode, text changes need no height refit, so nothing is tracked.
            if (!expandStatsPanelToFullHeight)
            {
                return;
            }
            // Includes inactive children so strings on entries that become active later are still
            // followed.
            foreach (var localize in characterStatsPanelContent.GetComponentsInChildren<LocalizeStringEvent>(true))
            {
                localize.OnUpdateString.AddListener(OnLocalizedStringUpdated);
                trackedLocalizeEvents.Add(localize);
            }
        }

        private void UntrackLocalization()
        {
            foreach (var localize in trackedLocalizeEvents)
            {
                // Unity's null check skips events on objects already destroyed, such as action
                // entries removed on a character change.
                if (localize)
                {
                    localize.OnUpdateString.RemoveListener(OnLocalizedStringUpdated);
                }
            }
            trackedLocalizeEvents.Clear();
        }

        private IEnumerator RefreshStatsPanelLayout()
        {
            // Waits for the end of the frame so text and layout reflect this frame's changes
            // before anything is measured.
            yield return new WaitForEndOfFrame();
            layoutRefreshPending = false;
            // Without a scroll rect, neither layout mode applies.
            if (!statsPanelScrollRect)
            {
                yield break;
            }


            if (expandStatsPanelToFullHeight)
            {
                ApplyExpandedLayout();
                // Re-tracks after every expanded refresh because the content's localized strings
                // can change with each character.
                TrackLocalizationInContent();
            }
            else
            {
                // Restore scroll limited to parent height
                var parentLayoutElement = characterStatsPanel.GetComponent<LayoutElement>();
                if (parentLayoutElement)
                {
                    // -1 unsets the preferred height, so the panel's height comes from its parent
                    // layout again.
                    parentLayoutElement.preferredHeight = -1f;
                }
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(characterStatsPanel.transform.parent as RectTransform);
                // 1 scrolls to the top of the content.
                statsPanelScrollRect.verticalNormalizedPosition = 1f;
                statsPanelScrollRect.enabled = true;
                if (statsPanelScrollRect.verticalScrollbar)
                {
                    statsPanelScrollRect.verticalScrollbar.gameObject.SetActive(true);
                }
            }
        }

        private void ApplyExpandedLayout()
        {
            var content = characterStatsPanelContent.GetComponent<RectTransform>();
            // Content is rebuilt first so its rect height is current before it is copied.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            var parentLayoutElement = characterStatsPanel.GetComponent<LayoutElement>();
            if (!parentLayoutElement)
            {
                // Added when missing so the parent layout has a preferred height to follow.
                parentLayoutElement = characterStatsPanel.AddComponent<LayoutElement>();
            }
            // The panel's preferred height becomes the content's full height, for example 640 for
            // 640 units of content, so nothing is clipped.
            parentLayoutElement.preferredHeight = content.rect.height;
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(characterStatsPanel.transform.parent as RectTransform);
            // Flushes pending canvas updates so the new size applies before scrolling is reset and
            // turned off.
            Canvas.ForceUpdateCanvases();
            statsPanelScrollRect.verticalNormalizedPosition = 1f;
            statsPanelScrollRect.enabled = false;
            if (statsPanelScrollRect.verticalScrollbar)
            {
                statsPanelScrollRect.verticalScrollbar.gameObject.SetActive(false);
            }
        }

        private enum ShowWeaponPolicy
        {
            Never,
            OnlyWithStatsPanel,
            Always
        }

        /// <summary>
        /// Collects help entries from the character, then from each active attribute display in the
        /// stats content; a character must be shown, since currentCharacter is read directly.
        /// </summary>
        public void CollectHelpData(EVROLIN.GameUI.HelpDataCollection helpDatas)
        {
            foreach (var helpData in currentCharacter.AdditionalHelpData)
            {
                helpDatas.Add(helpData);
            }
            foreach (var gameplayAttributeDisplay in characterStatsPanelContent.GetComponentsInChildren<GameplayAttributeDisplay>())
            {
                gameplayAttributeDisplay.CollectHelpData(helpDatas);
            }
        }
    }
}
