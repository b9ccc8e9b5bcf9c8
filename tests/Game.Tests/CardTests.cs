using System.Linq;
using CardEngine;
using EVROLIN;
using EVROLIN.GameUI;
using GameUI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    /// <summary>Cards and decks (jobs 6 and 10), driven as the hand and the popups drive them.</summary>
    public class CardTests : GameTest
    {
        private static string[] CardNames(Transform root) =>
            root.GetComponentsInChildren<CardDisplay>().Select(d => d.transform.Find("Name").GetComponent<TextMeshProUGUI>().text).ToArray();

        [Fact]
        public void CardDetailsPreviewShowsTheCardAtEachUpgradeLevel()
        {
            Boot(3);
            var decksManager = GameManagers.GetManager<DecksManager>();
            var strike = decksManager.AllCards().First(c => c.CardDescriptor.name == "Strike");
 int deckCount = decksManager.CollectCardInstance().Count;
            int temporaryCount = decksManager.AllCards(CardInstanceType.TemporaryCard).Count();

            // the card of a deck list that the hand clicked on
            var details = Resources.Load<CardDetailsPopup>("Popups/CardDetailsPopup");
            var listEntry = Object.Instantiate(details.transform.Find("Card").gameObject, GameManagers.SceneCanvas.transform).GetComponent<CardDisplay>();
            listEntry.Setup(strike);
            PlayerLoopRunner.RunFrames(1);
            Popup.CreateAndOpen(details, new CardDetailsPopupParameters { cardDisplay = listEntry }, listEntry.gameObject);
            PlayerLoopRunner.RunFrames(1);
            Assert.Equal(new[] { "Strike" }, CardNames(Player.Program.Find("Scene/SceneCanvas/CardDetailsPopup(Clone)").transform).Take(1));

            InputStandIn.Click(Player.Program.Find("Scene/SceneCanvas/CardDetailsPopup(Clone)/Buttons/NeutralButton(Clone)"));
            PlayerLoopRunner.RunFrames(1);
            var preview = Player.Program.Find("Scene/SceneCanvas/UpgradeCardPreviewPopup(Clone)");
            Assert.Equal(new[] { "Strike", "Strike+" }, CardNames(preview.transform.Find("Scroll/Layout")));
            Assert.Equal(temporaryCount + 2, decksManager.AllCards(CardInstanceType.TemporaryCard).Count());
            Assert.Equal(deckCount, decksManager.CollectCardInstance().Count); // what a battle takes as its deck

            // closing the preview removes its temporary cards, the deck keeps its own
            InputStandIn.Click(preview.transform.Find("CloseButton").gameObject);
            PlayerLoopRunner.RunFrames(1);
            Assert.Equal(temporaryCount, decksManager.AllCards(CardInstanceType.TemporaryCard).Count());
        }
    

        [Fact]
        public void CardsTransferBetweenDecksAndAnUpgradeSurvivesTheSave()
        {
            Boot(3);
            var decksManager = GameManagers.GetManager<DecksManager>();
            var heroDeck = decksManager.AllCards().First().DeckId;
            var otherDeck = DeckID.Generate();
            int heroCards = decksManager.CountCardInstance(heroDeck);

            decksManager.TransfertCardsBetweenDecks(heroDeck, otherDeck, cardFilter: c => c.CardDescriptor.name == "Strike");
            Assert.Equal(4, decksManager.CountCardInstance(otherDeck));
            Assert.Equal(heroCards - 4, decksManager.CountCardInstance(heroDeck));

            // two equal cards make one upgraded card; no twin is left for it afterwards
            var strike = decksManager.CollectCardInstance(otherDeck).First();
            var twin = decksManager.FindMatchingCardForUpgrade(strike);
            Assert.NotNull(twin);
            Assert.NotEqual(strike.CardInstanceId, twin.CardInstanceId);
            strike.UpgradeCard();
            decksManager.RemoveCard(twin.CardInstanceId);
            Assert.Null(decksManager.FindMatchingCardForUpgrade(strike));

            var saved = new DecksManager.SaveData();
            decksManager.WriteToSaveData(saved);
            decksManager.InitializeFromSaveData(saved);
            PlayerLoopRunner.RunFrames(1);
            var reloaded = decksManager.CollectCardInstance(otherDeck);
            Assert.Equal(3, reloaded.Count);
            Assert.Equal(new[] { 0, 0, 1 }, reloaded.Select(c => c.GetUpgradeLevel()).OrderBy(l => l).ToArray());
        }
    }
}
