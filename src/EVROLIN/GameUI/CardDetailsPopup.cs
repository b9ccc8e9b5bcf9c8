/*
 * Builds a popup that shows one card in detail, with a help panel and a row of buttons assembled
 * from the parameters given to Open. Open sets up the popup's own card display from the caller's
 * card instance and records the card as discovered when a progression manager exists. It then
 * fills the help panel and instantiates templates into the buttons row: an optional upgrade
 * preview button, one deck button per hero, and the caller's custom buttons. Clicks call back into
 * the caller's delegates with the popup itself, so the caller decides what moving or a custom
 * action does.
 */
using System.Collections.Generic;
using CardEngine;
using GameUI;
using EVROLIN.Progression;
using EVROLIN.Save;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace EVROLIN.GameUI
{
    [System.Serializable]
    public class CardDetailsPopupParameters : global::GameUI.PopupParameters
    {
        /// <summary>
        /// Chooses the template used for the per-hero deck buttons; NoButton spawns none.
        /// </summary>
        public enum MoveButtonsStyle
        {
            NoButton,
            AddToDeck,
            MoveToDeck
        }

        public CardDisplay                    cardDisplay;
        /// <summary>
        /// Receives the popup and the chosen deck when a deck button is clicked; if null, no deck
        /// buttons are spawned even when a style is set.
        /// </summary>
        public System.Action<CardDetailsPopup, DeckID> onMoveCard;
        public MoveButtonsStyle               moveButtonsStyle;
        /// <summary>
        /// Defaults to true, but the preview button also needs upgradeCardPreviewPopupPrefab to be
        /// assigned on the popup.
        /// </summary>
        public bool                           showCardUpgradePreviewButton = true;
        
        /// <summary>
        /// May be null; each entry spawns one button, in list order, after any deck buttons.
        /// </summary>
        public List<ButtonConfig>             customButtons;

        /// <summary>
        /// Describes one custom button: its text, whether it can be clicked, which colour template
        /// it uses, and the delegate called with the popup.
        /// </summary>
        public class ButtonConfig
        {
            public enum ButtonType
            {
                Green,
                Red,
                Neutral
            }

            public bool                   interactable      = true;
            public LocalizedString        buttonText;
            public System.Action<CardDetailsPopup>          onClick;
            public ButtonType             buttonType;
        }
    }

    public class CardDetailsPopup :
        PopupWithParameters<CardDetailsPopupParameters>
    {
        [SerializeField]
        private CardDisplay                cardDisplay;
        [SerializeField]
        private GameObject                 buttonsRow;
        [SerializeField]
        private HelpPanel                  helpPanel;
        [SerializeField]
        private LocalizedString            previewUpgradeButtonString;
        [SerializeField]
        private UpgradeCardPreviewPopup              upgradeCardPreviewPopupPrefab; // not a ref, leave it null if this popup type is not supposed to be spawnable

        [SerializeField]
        private GameObject                 addToDeckButtonTemplate;
        [SerializeField]
        private GameObject                 customRedButtonTemplate;
        [SerializeField]
        private GameObject                 customGreenButtonTemplate;
        [SerializeField]
        private GameObject                 customNeutralButtonTemplate;
        [SerializeField]
        private GameObject                 moveToDeckButtonTemplate;
        [SerializeField]
        private GameObject                 removeFromDeckButtonTemplate;

        /// <summary>
        /// Looked up with TryGetManager and may be null; Open records the card as discovered only
        /// when it was found.
        /// </summary>
        private ProgressionManager         progressionManager;
        private CharactersManager          charactersManager;

        private void Awake()
        {
            progressionManager = GameManagers.TryGetManager<ProgressionManager>();
            charactersManager = GameManagers.TryGetManager<CharactersManager>();
        }

        /// <summary>
        /// Spawning order fixes the order in the row: preview button first, then deck buttons, then
        /// custom buttons.
        /// </summary>
        public override void Open(GameObject parent, CardDetailsPopupParameters popupParameters)
        {
            // The popup shows its own display, set up from the caller's card instance rather than
            // reusing the caller's display object.
            cardDisplay.Setup(popupParameters.cardDisplay.CardInstance);

            if (progressionManager != null)
            {
                progressionManager.GlobalSaveData.AddToDiscoveredCards(popupParameters.cardDisplay.CardDescriptor);
            }

            if (helpPanel)
            {
                var helpDatas = new HelpDataCollection();
                popupParameters.cardDisplay.CardInstance.CollectHelpData(helpDatas); 
                if (helpDatas.Count > 0)
                {
                    helpPanel.Setup(helpDatas);
                }
                // The panel is hidden when the card has no help entries, and Setup is skipped in
                // that case.
                helpPanel.gameObject.SetActive(helpDatas.Count > 0);
            }

            if (popupParameters.showCardUpgradePreviewButton && upgradeCardPreviewPopupPrefab != null)
            {
                // The preview button reuses the neutral custom template, with its text replaced by
                // previewUpgradeButtonString.
                var button = Object.Instantiate(customNeutralButtonTemplate, buttonsRow.transform);
                if (button.TryGetComponent<Button>(out var buttonComponent))
                {
                    button.GetComponentInChildren<LocalizeStringEvent>().StringReference = previewUpgradeButtonString;
                    buttonComponent.onClick.AddListener(OnPreviewUpgradeClicked);
                }
            }

            if (popupParameters.moveButtonsStyle != CardDetailsPopupParameters.MoveButtonsStyle.NoButton  && popupParameters.onMoveCard != null)
            {
                // MoveToDeck picks the move template; AddToDeck picks the add template.
                var buttonTemplate = popupParameters.moveButtonsStyle == CardDetailsPopupParameters.MoveButtonsStyle.MoveToDeck ? moveToDeckButtonTemplate : addToDeckButtonTemplate;
                // Passing the card's current deck as the skip value leaves out that deck, so a
                // card already in one hero's deck only gets buttons for the other heroes.
                SpawnMoveToDeckButtons(popupParameters.cardDisplay.CardInstance, buttonTemplate, (targetDeck) =>
                {
                    // The lambda captures popupParameters and checks onMoveCard for null again at
                    // click time.
                    popupParameters.onMoveCard?.Invoke(this, targetDeck);
                }, popupParameters.cardDisplay.CardInstance.DeckId);
            }

            if (popupParameters.customButtons != null)
            {
                foreach (var buttonConfig in popupParameters.customButtons)
                {
                    // Any value outside the three listed cases maps to null, which is logged
                    // instead of spawned.
                    var buttonTemplate = buttonConfig.buttonType switch
                    {
                        CardDetailsPopupParameters.ButtonConfig.ButtonType.Red => customRedButtonTemplate,
                        CardDetailsPopupParameters.ButtonConfig.ButtonType.Green => customGreenButtonTemplate,
                        CardDetailsPopupParameters.ButtonConfig.ButtonType.Neutral => customNeutralButtonTemplate,
                        _ => null
                    };
                    if (buttonTemplate != null)
                    {
                        var button = Object.Instantiate(buttonTemplate, buttonsRow.transform);
                        if (button.TryGetComponent<Button>(out var buttonComponent))
                        {
                            buttonComponent.interactable = buttonConfig.interactable;
                            button.GetComponentInChildren<LocalizeStringEvent>().StringReference = buttonConfig.buttonText;
                            // Each iteration captures its own buttonConfig, so every button
                            // invokes its own entry's delegate.
                            buttonComponent.onClick.AddListener(() => { buttonConfig.onClick(this); });
                        }
                    }
                    else
                    {
                        Debug.LogError($"Couldn't find a template for {buttonConfig.buttonType}");
                    }
                }
            }

            // Counts every child of the row, so the row is shown if any button was spawned into it
            // or was already there.
            buttonsRow.SetActive(buttonsRow.transform.childCount > 0);
        }

        /// <summary>
        /// Opens the upgrade preview for the card currently shown in this popup's own display.
        /// </summary>
        private void OnPreviewUpgradeClicked()
        {
            var parameters = new UpgradeCardPreviewPopup.Parameters()
            {
                cardDescriptor = cardDisplay.CardDescriptor,
            };
            Popup.CreateAndOpen(upgradeCardPreviewPopupPrefab, parameters, null);
        }

        /// <summary>
        /// Spawns one button per hero in the run save; the hero whose deck equals deckToSkip is
        /// skipped only when deckToSkip.IsSet() is true.
        /// </summary>
        private void SpawnMoveToDeckButtons(CardInstance cardInstance, GameObject buttonTemplate, System.Action<DeckID> onButtonClick, DeckID deckToSkip = default)
        {
            foreach (var heroData in progressionManager.RunSaveData.EnumerateHeroData())
            {
                if (deckToSkip.IsSet() && heroData.deckID == deckToSkip)
                {
                    continue;
                }
                var buttonObject = Object.Instantiate(buttonTemplate, buttonsRow.transform);
                var textMeshProUgui = buttonObject.GetComponentInChildren<TextMeshProUGUI>();
                // The hero is found from the prefab GUID stored in the save and cast to Hero for
                // its name and weapons.
                var hero = charactersManager.FindCharacterFromOriginalPrefab(heroData.heroPrefabGuid) as Hero;
                if (textMeshProUgui.TryGetComponent<LocalizeStringEvent>(out var localizeStringEvent))
                {
                    // Fills the heroName variable of the button's localized text, then refreshes
                    // it so the new value is shown.
                    localizeStringEvent.StringReference.Add("heroName", hero.GetCharacterName());
                    localizeStringEvent.StringReference.RefreshString();
                }

                if (buttonObject.TryGetComponent<Button>(out var hitbox))
                {
                    // Filter with weapons the hero can perform
                    var weaponFilter = cardInstance.GetWeaponFilter();
                    // A card with no weapon filter can go to any hero; otherwise the hero needs at
                    // least one weapon in the filter's categories.
                    var allowCard = weaponFilter == HeroWeapon.CategoryFlags.None;
                    if (weaponFilter != HeroWeapon.CategoryFlags.None && hero.HasAnyWeaponOf(weaponFilter))
                    {
                        allowCard = true;
                    }

                    // Signature cards get a disabled button for every hero, so they cannot be
                    // moved through this popup.
                    if (allowCard && !cardInstance.Signature)
                    {
                        hitbox.interactable = true;
                        hitbox.onClick.AddListener(() =>
                        {
                            // heroData is the foreach variable, captured per iteration, so each
                            // button sends its own hero's deck.
                            onButtonClick(heroData.deckID);
                        });
                    }
                    else
                    {
                        hitbox.interactable = false;
                    }
                }
            }
        }
    }
}
