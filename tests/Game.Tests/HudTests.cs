/*
 * Tests the HUD toolbar buttons and the popups they open, reading displayed text through hierarchy
 * paths under the scene canvas. Each test boots, clicks a toolbar button and compares TextMeshPro
 * texts with the game's data. The backpack is checked against items added to the inventory
 * manager, the heroes tab against the main hero, the decks tab against the deck manager's cards,
 * and a card's details against its help panel.
 */
using System.Linq;
using CardEngine;
using EVROLIN;
using EVROLIN.Inventory;
using EVROLIN.Save;
using GameUI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static Player.Program;

namespace Game.Tests
{
    /// <summary>The HUD's toolbar and the screens its buttons open: heroes, backpack, decks, collection, settings.</summary>
    public class HudTests : GameTest
    {
        private const string Canvas = "Scene/SceneCanvas/";
        /// <summary>
        /// Path prefix of the inventory popup's tabs, shared by the backpack, heroes and decks
        /// screens.
        /// </summary>
        private const string Inventory = Canvas + "InventoryPopup(Clone)/Tabs/";

        [Fact]
        public void BackpackShowsAPickedUpItemAndItsDetails()
        {
            Boot(3);
            // Two healing herbs are added straight to the inventory, so the backpack shows one
            // entry with quantity 2.
            GameManagers.GetManager<InventoryManager>().AddItem(Resources.Load<ItemDescriptor>("Items/HealingHerbs"), 2);
            Click(Canvas + "GameToolbar/InventoryButton", 2);

            var item = Inventory + "Backpack/Content/Items/InventoryItemDisplay(Clone)";
            Assert.Equal("Healing herbs", Text(item + "/Name"));
            Assert.Equal("2", Text(item + "/Quantity"));
            Click(item, 2);
            var details = Canvas + "ItemDetailsPopup(Clone)/";
            Assert.Equal("Healing herbs", Text(details + "Name"));
            Assert.Equal("2", Text(details + "Quantity/Text"));
        }

        [Fact]
        public void HeroesShowThePartyAndAHerosDetails()
        {
            Boot(3);
            var hero = MainHero;
            Click(Canvas + "GameToolbar/HeroesButton", 2);

            var entry = Inventory + "Heroes/Content/Viewport/HeroDisplay(Clone)";
            // The expected name is the hero's localized name, in the English locale each test
            // selects.
            var heroName = hero.GetCharacterName().GetLocalizedString();
            Assert.Equal(heroName, Text(entry + "/CharacterInformation/Name"));
            Assert.Equal("Sword", Text(entry + "/RightHand/Content/Name"));
            Click(entry + "/DetailsButton", 2);
            Assert.Equal(heroName, Text(Canvas + "HeroDetailsPopup(Clone)/CharacterInformation/Name"));
        }

        [Fact]
        public void DecksShowTheDeckCards()
        {
            Boot(3);
            // A run is started so that the main hero's deck exists in the decks manager.
            Click(Canvas + "NewRunPopup(Clone)/StartButton", 2);
            var deck = GameManagers.GetManager<DecksManager>().CollectCardInstance(MainHero.DeckID)
                .Select(card => card.CardDescriptor.CardName.GetLocalizedString());
            Click(Canvas + "GameToolbar/DecksButton", 2);
            // Names are compared sorted, so display order does not matter, but duplicates must
            // match in count.
            Assert.Equal(deck.OrderBy(n => n), CardNames(Find(Inventory + "Decks/Content/Viewport").transform).OrderBy(n => n));
            // hero cards: neither the command nor the mantra label
            Assert.DoesNotMatch("(Command|Mantra)CardText", Tree());
        }

        [Fact]
        public void ACardsDetailsShowTheHelpOfItsEffectsAndAttributes()
        {
            Boot(3);
            Click(Canvas + "NewRunPopup(Clone)/StartButton", 2);
            Click(Canvas + "GameToolbar/DecksButton", 2);
            // The Block card is found by its displayed name among the deck's displays, then
            // clicked to open its details.
            var block = Find(Inventory + "Decks/Content/Viewport").GetComponentsInChildren<CardDisplay>()
                .First(d => d.transform.Find("Name").GetComponent<TMP_Text>().text == "Block");
            Assert.True(InputStandIn.Click(block.gameObject));
            PlayerLoopRunner.RunFrames(2);
            // the card's own cost; out of a battle (no card user) its text names what the armor adds up from
            Assert.Equal("1", Text(Canvas + "CardDetailsPopup(Clone)/Card/Cost"));
            Assert.Equal("Gain 3 + weapon armor.", Text(Canvas + "CardDetailsPopup(Clone)/Card/Summary"));

            // Block's AddArmor names the weapon's protection and the armor attribute
            var help = Find(Canvas + "CardDetailsPopup(Clone)/HelpPanel");
            // The help panel lists one text per referenced term, in order: the weapon's
            // protection, then the armor attribute.
            Assert.True(help.activeInHierarchy);
            Assert.Equal(new[] { "Armor given by the weapon.", "Armor absorbs damage before life." },
                help.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray());
        }
    }
}
