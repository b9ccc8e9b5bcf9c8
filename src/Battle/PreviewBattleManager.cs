/*
 * Battle manager used inside the preview. It exposes the preview characters, preview cards and
 * preview attributes to the shared trigger logic in BattleManagerBase, so effects run against the
 * copies. Heroes, monsters and characters are filtered live from the preview's AllCharacters,
 * which is reached through the real BattleManager. Members that only belong to the live turn flow
 * throw NotSupportedException.
 */
using System.Collections.Generic;
using CardEngine;
using GameplayAttributes;
using EVROLIN;
using EVROLIN.Navigation;
using EVROLIN.WorldMap;
using UnityEngine;

namespace Battle
{
    public class PreviewBattleManager : BattleManagerBase
    {
        private IAttributesComponent battleAttributes;
        private CardsManagerBase cardsManager;
        private BattleManager originalBattleManager;
        private NavigationGridComponentBase navigationGridComponent;

        /// <summary>
        /// Relies on the preview cards and attributes components already being on this GameObject,
        /// as CreateBattlePreview arranges.
        /// </summary>
        private void Awake()
        {
            cardsManager = GetComponent<PreviewCardsManager>();
            battleAttributes = GetComponent<PreviewAttributesComponent>();
            originalBattleManager = GameManagers.GetManager<BattleManager>();
            navigationGridComponent = GetComponent<NavigationGridComponentBase>();
        }

        public void Sync(PreviewConfig previewConfig)
        {
        }

        public override void AddMovementPoints(int amount)
        {
            // Positive amounts count as a buff; zero or negative amounts count as a debuff.
            var modifierCategory =
                amount > 0 ? Modifier.Category.Buff : Modifier.Category.Debuff;
            // Adds to the preview attributes' current movement points for one turn and leaves the
            // real attributes untouched. Example: an amount of -2 adds a debuff modifier of -2.
            IntModifier movementPointsModifier =
                new(GlobalSettings.GameplayAttributes.movementPoints, amount, ValueOperation.Add,
                    Modifier.Target.CurrentValue, LifeSpan.NumberOfTurns, 1, modifierCategory);
            battleAttributes.AddModifier(movementPointsModifier);
        }

        public override void RequestEndHeroesTurn()
        {
            throw new System.NotSupportedException();
        }

        public override bool IsInPhase(TurnPhase turnPhase)
        {
            throw new System.NotSupportedException();
        }
        
        /// <summary>
        /// Counts heroes in the real CharactersManager, not the preview characters that
        /// BattleHeroes yields.
        /// </summary>
        public override int BattleHeroesCount { get => GameManagers.GetManager<CharactersManager>().Heroes.Count; }

        public override IEnumerable<ICharacter> BattleHeroes
        {
            get
            {
                // Lazy iteration over the preview list, so callers that add or remove characters
                // while looping should copy it first, as DoApplyTriggeredEffects does.
                foreach (PreviewCharacter previewCharacter in originalBattleManager.BattlePreview.AllCharacters)
                {
                    if (previewCharacter.MatchFilter(CharacterFilter.Hero, MatchingPolicy.Any))
                    {
                        yield return previewCharacter;
                    }
                }
            }
        }

        public override IEnumerable<ICharacter> BattleMonsters
        {
            get
            {
                foreach (PreviewCharacter previewCharacter in originalBattleManager.BattlePreview.AllCharacters)
                {
                    if (previewCharacter.MatchFilter(CharacterFilter.Monster, MatchingPolicy.Any))
                    {
                        yield return previewCharacter;
                    }
                }
            }
        }

        public override IEnumerable<ICharacter> BattleCharacters
        {
            get
            {
                foreach (PreviewCharacter previewCharacter in originalBattleManager.BattlePreview.AllCharacters)
                {
                    yield return previewCharacter;
                }
            }
        }

        public override IAttributesComponent AttributesComponent { get => battleAttributes; }

        /// <summary>
        /// Asking the preview for its sector throws, so callers must not use it here.
        /// </summary>
        public override Sector BattleSector { get => throw new System.NotSupportedException(); }

        public override CardsManagerBase CardsManagerBase { get => cardsManager; }

        public override NavigationGridComponentBase NavigationGridComponent { get => navigationGridComponent; }
    }
}
