/*
 * Shows a hero offered for recruitment and, on accept, adds it to the group. When the group is
 * full, a chooser popup lists the heroes whose type is not Main. If the picked hero still owns
 * permanent cards, a deck transfer popup first asks whether those cards move; otherwise the picked
 * hero is replaced directly. Recruit first passes the choice to the optional recruitAction and
 * only changes progression itself when autoRecruitHeroOnAccept is set. Open must run before
 * OnAccept, since it fills popupParameters, progressionManager and wanderingHero.
 */
using System.Collections.Generic;
using CardEngine;
using Dino.LocalizationKeyGenerator;
using EVROLIN.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace GameUI
{
    public class RecruitHeroPopup : PopupWithParameters<RecruitHeroPopupParameters>
    {
        [SerializeField] private HeroDisplay heroDisplay;
        [SerializeField] private TextMeshProUGUI recruitementText;

        [SerializeField] private Button acceptButton;
        [SerializeField, PrefabWithComponentPicker] private HeroChooserPopup heroChooserPopup;
        [SerializeField, PrefabWithComponentPicker] private DeckTransfertPopup deckTransfertPopup;

        [SerializeField, AutoKey("{rootName}_ReplaceHero", new[] { "Style" })] private LocalizedString heroReplacementText;

        private Hero wanderingHero;
        private RecruitHeroPopupParameters popupParameters;
        
        private ProgressionManager progressionManager;
        
        public override void Open(GameObject parent, RecruitHeroPopupParameters popupParameters)
        {
            progressionManager = GameManagers.GetManager<ProgressionManager>();
            this.popupParameters = popupParameters;
            // This uses Unity's object truth test. A missing or destroyed wanderingHero in the
            // parameters falls back to the Hero found on the parent or its ancestors.
            wanderingHero = popupParameters.wanderingHero ? popupParameters.wanderingHero : parent.GetComponentInParent<Hero>();
            heroDisplay.Setup(wanderingHero);
            // The heroName argument is injected only when the text carries a LocalizeStringEvent;
            // RefreshString then re-formats the text with it.
            if (recruitementText.TryGetComponent<LocalizeStringEvent>(out LocalizeStringEvent localizeStringEvent))
            {
                localizeStringEvent.StringReference.Add("heroName", wanderingHero.GetCharacterName());
                localizeStringEvent.StringReference.RefreshString();
            }
            acceptButton.onClick.AddListener(OnAccept);
        }

        private void OnAccept()
        {
            var deckManager = GameManagers.GetManager<DecksManager>();
            // In a full group the player must pick a hero to dismiss before the wandering hero can
            // join.
            if (progressionManager.IsGroupFull())
            {
                HeroChooserPopup heroChooserPopupInstance = null; //ugly but that will have to do
                // This local function captures heroChooserPopupInstance by reference, so on
                // selection it sees the instance assigned further down.
                void HeroSelected(Hero heroToDismiss)
                {
                    // Only heroes holding at least one permanent card get the transfer question;
                    // the others are dismissed with no transfer.
                    if (deckManager.CountCardInstance(heroToDismiss.DeckID, CardInstanceType.PermanentCard) > 0)
                    {
                        Popup.CreateAndOpen(deckTransfertPopup, new DeckTransfertPopup.Parameters
                        {
                            sourceHero = heroToDismiss,
                            destHero = wanderingHero,
                            acceptAction = (transferDeck) => {
                                Recruit(wanderingHero, heroToDismiss, transferDeck);
                                // Once the transfer answer arrives, both this popup and the
                                // chooser beneath it are closed.
                                Close();
                                heroChooserPopupInstance.Close();
                            }
                        });
                    }
                    else
                    {
                        Recruit(wanderingHero, heroToDismiss, false);
                        Close();
                        heroChooserPopupInstance.Close();
                    }
                }

                CharactersManager characterManager = GameManagers.GetManager<CharactersManager>();
                List<Hero> recruitedHeroes = new List<Hero>(2);
                foreach(Hero hero in characterManager.Heroes)
                {
                    // Excluding the Main hero keeps it out of the dismissal choices.
                    if(hero.GetHeroType() != Hero.HeroType.Main)
                    {
                        recruitedHeroes.Add(hero);
                    }
                }
                heroChooserPopupInstance = CreateAndOpen(heroChooserPopup, new HeroChooserPopup.Parameters{
                    heroes = recruitedHeroes,
                    onHeroSelected = HeroSelected,
                    selectionText = heroReplacementText
                }); 
            }
            else
            {
                Recruit(wanderingHero);
                Close();
            }
        }

        private void Recruit(Hero heroToRecruit, Hero heroToDismiss = null, bool transfertDeck = false)
        {
            // recruitAction receives the choice whether or not auto-recruit is on, so callers can
            // react even when this popup leaves progression untouched.
            popupParameters.recruitAction?.Invoke(wanderingHero, heroToDismiss, transfertDeck);
            if (popupParameters.autoRecruitHeroOnAccept)
            {
                if (heroToDismiss != null)
                {
                    if (transfertDeck)
                    {
                        // Only permanent cards pass, and among them only those the filter finds
                        // potentially playable by the recruit; the rest stay in the dismissed
                        // hero's deck.
                        GameManagers.GetManager<CardEngine.DecksManager>().TransfertCardsBetweenDecks(heroToDismiss.DeckID, heroToRecruit.DeckID, CardEngine.CardInstanceType.PermanentCard, (cardInstance) =>
                        {
                            return cardInstance.IsPotentiallyPlayableBy(heroToRecruit);
                        });
                    }
                    // Dismissal runs after the cards have moved and before RecruitHero adds the
                    // new hero.
                    progressionManager.DismissHero(heroToDismiss, popupParameters.dismissedHeroType);
                }
                progressionManager.RecruitHero(heroToRecruit);
            }
        }
    }
}
