/*
 * Defines a card reward item. Using it produces a list of cards to choose from, drawn from a loot
 * deck through DecksManager. The card count and the chance of upgraded cards are expressions
 * evaluated against a context that exposes battle attributes and the days spent on the island.
 * Because the item is ephemeral, InventoryManager.AddItem only runs its take hook and never stores
 * it.
 */
using CardEngine;
using ExpressionEngine;
using GameplayAttributes;
using UnityEngine;
using System.Collections.Generic;
using Battle;

namespace EVROLIN.Inventory
{
    [CreateAssetMenu(fileName = "new Card Item", menuName = "Shining Legacy/Item/Card Item", order = 1)]
    public class CardItemDescriptor : ItemDescriptor
    {
        public class ExpressionContext : ContextWithBattleAttributes
        {
            public ExpressionContext(IAttributesComponent battleAttributes) : base(battleAttributes)
            {
            }

            /// <summary>
            /// Falls back to 0 when no run save is active, so the expressions can still be
            /// evaluated outside a run.
            /// </summary>
            public int DaysOnTheIsland => Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave == null ? 0 :
                Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.numberOfDaysSpentOnTheIsland;
        }

        [SerializeField] DeckDescriptor cardsLootTable;
        [SerializeField] IntExpression<ExpressionContext> numberOfCardsToChooseFrom = new();
        [SerializeField] FloatExpression<ExpressionContext> chancesOfUpgradedCards = new();

        public override bool Stackable => false;
        public override bool Ephemeral => true;

        public List<CardInstance> GenerateCardList()
        {
            var decksManager = GameManagers.GetManager<DecksManager>();
            var battleManager = GameManagers.GetManager<BattleManager>();
            // The context is built by a factory passed to Evaluate. When no BattleManager is
            // registered, the context gets null attributes.
            int numberOfCards = numberOfCardsToChooseFrom.Evaluate(
                () => new(battleManager != null ? battleManager.AttributesComponent : null));
            float chancesOfUpgrade = chancesOfUpgradedCards.Evaluate(
                () => new(battleManager != null ? battleManager.AttributesComponent : null));
            return decksManager.GenerateCardList(cardsLootTable, numberOfCards, true, chancesOfUpgrade, true, true, true, true);
        }
    }
}
