using System.Linq;
using System.Text.RegularExpressions;
using Battle;
using CardEngine;
using Cysharp.Threading.Tasks;
using EVROLIN.Save;
using EVROLIN.WorldMap;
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
            // The list entry is made from the popup prefab's own "Card" child, so it is the same
            // display the popup opens from.
            var listEntry = Object.Instantiate(details.transform.Find("Card").gameObject, GameManagers.SceneCanvas.transform).GetComponent<CardDisplay>();
            listEntry.Setup(strike);
            PlayerLoopRunner.RunFrames(1);
            Popup.CreateAndOpen(details, new CardDetailsPopupParameters { cardDisplay = listEntry }, listEntry.gameObject);
            PlayerLoopRunner.RunFrames(1);
            // Only the first name is checked, the one of the clicked card.
            Assert.Equal(new[] { "Strike" }, CardNames(Player.Program.Find("Scene/SceneCanvas/CardDetailsPopup(Clone)").transform).Take(1));

            // The neutral button opens the upgrade preview.
            InputStandIn.Click(Player.Program.Find("Scene/SceneCanvas/CardDetailsPopup(Clone)/Buttons/NeutralButton(Clone)"));
            PlayerLoopRunner.RunFrames(1);
            var preview = Player.Program.Find("Scene/SceneCanvas/UpgradeCardPreviewPopup(Clone)");
            Assert.Equal(new[] { "Strike", "Strike+" }, CardNames(preview.transform.Find("Scroll/Layout")));
            // The preview adds one temporary card per level shown: Strike and Strike+, two.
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
            // The deck of the first card listed is taken as the hero's deck.
            var heroDeck = decksManager.AllCards().First().DeckId;
            // A freshly generated deck starts with no cards.
            var otherDeck = DeckID.Generate();
            int heroCards = decksManager.CountCardInstance(heroDeck);

            decksManager.TransfertCardsBetweenDecks(heroDeck, otherDeck, cardFilter: c => c.CardDescriptor.name == "Strike");
            // All four Strikes of the hero's deck move, and only they.
            Assert.Equal(4, decksManager.CountCardInstance(otherDeck));
            Assert.Equal(heroCards - 4, decksManager.CountCardInstance(heroDeck));

            // two equal cards make one upgraded card; no twin is left for it afterwards
            var strike = decksManager.CollectCardInstance(otherDeck).First();
            var twin = decksManager.FindMatchingCardForUpgrade(strike);
            Assert.NotNull(twin);
            Assert.NotEqual(strike.CardInstanceId, twin.CardInstanceId);
            strike.UpgradeCard();
            decksManager.RemoveCard(twin.CardInstanceId);
            // The two plain Strikes left do not match the upgraded one, so a match needs the same
            // upgrade level.
            Assert.Null(decksManager.FindMatchingCardForUpgrade(strike));

            var saved = new DecksManager.SaveData();
            decksManager.WriteToSaveData(saved);
            // The manager is reloaded from the data it has just written, a full round trip.
            decksManager.InitializeFromSaveData(saved);
            PlayerLoopRunner.RunFrames(1);
            var reloaded = decksManager.CollectCardInstance(otherDeck);
            // 4 Strikes moved, minus the twin removed: 3, one of them upgraded.
            Assert.Equal(3, reloaded.Count);
            Assert.Equal(new[] { 0, 0, 1 }, reloaded.Select(c => c.GetUpgradeLevel()).OrderBy(l => l).ToArray());
        }

        // ---- job 6: playing cards in a battle, through the hand's press, drag and release on the card ----

        /// <summary>The card shuffled into the hero's deck, then drawn by the game's draw.</summary>
        private static CardLogic Draw(CardsManager cardsManager, string cardName)
        {
            var descriptor = Resources.Load<CardDescriptor>("Cards/" + cardName);
            // The card goes into the deck first, so the draw below takes it through the game's own
            // path.
            cardsManager.AddCard(MainHero.DeckID, descriptor, CardDestination.Deck);
            var draw = cardsManager.DrawCards(1, drawSpecificCard: descriptor);
            // The card is not in the hand, or not yet in place, until the draw task ends and the
            // tweens stop.
            RunUntil(() => draw.Status != UniTaskStatus.Pending && !cardsManager.IsTweening());
            // Last, since the hand may already hold a copy of the card.
            return cardsManager.GetCardsInHand().Last(c => c.CardDescriptor == descriptor);
        }

        private static void Play(CardsManager cardsManager, CardLogic card, Vector3 worldTarget)
        {
            DragCard(card, Camera.main.WorldToScreenPoint(worldTarget));
            Release(cardsManager);
        }

        /// <summary>
        /// A world point 10 units in front of the camera at 60% of the screen height: above the
        /// hand, on no target.
        /// </summary>
        private static Vector3 AboveHand => Camera.main.ScreenToWorldPoint(new Vector3(Screen.width / 2f, Screen.height * 0.6f, 10f));

        private static int Life(EVROLIN.Character character) => character.LifeComponent.Life;

        /// <summary>The weapon in the main hero's right hand, its sword to the backpack: the cards of that weapon are his to play.</summary>
        private static void Equip(string weapon) => MainHero.EquipWeapon(HeroWeapon.Hand.Right,
            Object.Instantiate(Resources.Load<GameObject>("Weapons/" + weapon)).GetComponent<HeroWeapon>(), Hero.UnequipPolicy.ReturnToInventory);

        [Fact]
        public void ACardDraggedOntoAMonsterPreviewsItsDamageThenDealsItThroughItsModifiers()
        {
            var cardsManager = StartBattle().CardsManager;
            var monster = GameManagers.GetManager<CharactersManager>().Monsters.First();
            // Base life is raised by 20 and then healed, so the monster stays alive through the 20
            // damage checked below.
            monster.LifeComponent.AddToBaseValue(20);
            monster.LifeComponent.Heal();
            var blink = Draw(cardsManager, "Blink");
            var powerStrike = Draw(cardsManager, "PowerStrike");

            // Blink (teleport onto a chosen cell): next to the monster
            var besideMonster = NearestCellBeside(monster);
            Play(cardsManager, blink, besideMonster.GetPosition());
            Assert.Equal(besideMonster, MainHero.NavigationAnchor.CurrentCell);
            Assert.Contains(blink, cardsManager.GetCardsInDiscardPile());

            // Power Strike aimed at the monster: the card shows what the battle preview computes, (3 + the sword's 2) x 2 x 2
            int lifeBefore = Life(monster);
            DragCard(powerStrike, Camera.main.WorldToScreenPoint(monster.transform.position));
            Assert.True(cardsManager.HasEnoughTarget(powerStrike));
            Assert.Equal("Deal <color=red>20</color> damage, doubled from above.", powerStrike.CardDisplay.transform.Find("Summary").GetComponent<TextMeshProUGUI>().text);
            Release(cardsManager);
            // The damage dealt equals the 20 the summary showed.
            Assert.Equal(lifeBefore - 20, Life(monster));
            Assert.Contains(powerStrike, cardsManager.GetCardsInDiscardPile());
        }

        // ---- the same from the player's commands: screen points read from `tree`, cards dragged with `drag X1 Y1 X2 Y2` ----

        private static void Run(string commands) => Player.Program.Run(new System.IO.StringReader(commands), System.IO.TextWriter.Null);

        /// <summary>
        /// `tree` prints a node as "name @(x,y)"; the match becomes "x y", the form a drag command
        /// reads.
        /// </summary>
        private static string ShownAt(string name) =>
            Regex.Match(Player.Program.Tree(), Regex.Escape(name) + @" @\((\d+),(\d+)\)").Result("$1 $2");

        /// <summary>Where `tree` shows the card of the hand whose name text follows it.</summary>
        private static string CardShownAt(string cardName) =>
            Regex.Match(Player.Program.Tree(), @"CardInstance\(Clone\) @\((\d+),(\d+)\)\n(?:(?!.*CardInstance).*\n)*?\s*Name """ + cardName + "\"").Result("$1 $2");

        [Fact]
        public void CardsDraggedFromThePlayerTakeTheHeroBesideTheMonsterAndHitItThenTheMonsterActs()
        {
            var battleManager = StartBattle();
            var cardsManager = battleManager.CardsManager;
            var monster = GameManagers.GetManager<CharactersManager>().Monsters.First();
            monster.LifeComponent.AddToBaseValue(20); // the sword's Strike would kill it before it acts
            monster.LifeComponent.Heal();
            Draw(cardsManager, "Blink");
            var besideMonster = NearestCellBeside(monster);
            var beside = Camera.main.WorldToScreenPoint(besideMonster.GetPosition());

            // After the drag, 60 frames let the move play out before the cell is checked.
            Run($"drag {CardShownAt("Blink")} {beside.x:0} {beside.y:0}\nframes 60\n");
            Assert.Equal(besideMonster, MainHero.NavigationAnchor.CurrentCell);
            int monsterLife = Life(monster), heroLife = Life(MainHero);
            Run($"drag {CardShownAt("Strike")} {ShownAt("Salamander(Clone)")}\nframes 60\n");
            Assert.True(Life(monster) < monsterLife);

            // Ending the turn hands play to the monster; within 600 frames the turn comes back to
            // the heroes.
            Run("click Scene/SceneCanvas/BattleUI(Clone)/EndTurnButton\nframes 600\n");
            Assert.Equal(TurnPhase.HeroesTurn, battleManager.CurrentTurnPhase);
            Assert.True(Life(MainHero) < heroLife);
        }

        [Fact]
        public void CardsPlayedInAWonBattleUseTheHerosWeaponsAndShowInTheCollectionAfterARestart()
        {
            UnityEngine.Random.InitState(5); // a salamander on land
            var battleManager = StartBattle(onLand: true);
            var hero = MainHero;
            var monster = GameManagers.GetManager<CharactersManager>().Monsters.First();

            // Block by Aldric takes the shield of his left hand: 3 + 2
            int armor = Armor(hero);
            // Integer division puts the drop at 60% of the screen height, the same point as
            // AboveHand.
            Run($"drag {CardShownAt("Block")} {Screen.width / 2} {Screen.height * 6 / 10}\nframes 60\n");
            Assert.Equal(armor + 5, Armor(hero));

            // Dash onto the land beside the monster, then Strike with the sword: (2 + 2), doubled, kills it
            var beside = Enumerable.Range(0, Cell(monster).GetNeighboorsCount()).Select(Cell(monster).GetNeighboor)
                .Where(n => !n.HasFlag(EVROLIN.Navigation.CellFlags.ShallowWater)).OrderBy(n => Vector3.Distance(n.GetPosition(), hero.transform.position)).First();
            var point = Camera.main.WorldToScreenPoint(beside.GetPosition());
            Run($"drag {CardShownAt("Dash")} {point.x:0} {point.y:0}\nframes 120\n");
            Assert.Equal(beside, Cell(hero));
            // 8 = (2 + the sword's 2) x 2, the amount that kills the monster.
            Assert.Matches(@"Name ""Strike""\n\s*Summary ""Deal <color=red>8</color> damage.""", Player.Program.Tree());
            Run($"drag {CardShownAt("Strike")} {ShownAt("Salamander(Clone)")}\nframes 60\n");
            Assert.Equal(BattleManager.BattleStatus.Won, battleManager.battleStatus);
            // The loot popup has to close before the toolbar can be clicked.
            Run("click Scene/SceneCanvas/LootPopup(Clone)/CancelButton\nframes 2\n");

            // the cards played are listed with the hero cards of the collection, in this run and after a restart
            void CollectionShowsThePlayedCards()
            {
                Run("click Scene/SceneCanvas/GameToolbar/DecksButton\nframes 2\nclick Scene/SceneCanvas/InventoryPopup(Clone)/Tabs/Collection/Header\nframes 5\n");
                var collection = "Scene/SceneCanvas/InventoryPopup(Clone)/Tabs/Collection/Content/Layout/";
                Assert.Equal(new[] { "Block", "Dash", "Strike" }, CardNames(Player.Program.Find(collection + "HeroCards").transform));
                // 3 of 18 hero cards are collected: the three played.
                Assert.Equal("Hero cards 3/18", Text(collection + "HeroHeader/Text"));
            }
            CollectionShowsThePlayedCards();
            // The restart reloads the saved run, so the collection must come from the save.
            Restart();
            CollectionShowsThePlayedCards();
        }

        [Fact]
        public void ACardIsRefusedWhileItsUserConditionFailsAndItsUpgradeAddsADraw()
        {
            var cardsManager = StartBattle().CardsManager;
            var hero = MainHero;
            var bandage = Draw(cardsManager, "Bandage");
            // The hand size is counted with Bandage still in it.
            int handCount = cardsManager.GetCardsInHand().Count;

            // Bandage is for a hurt hero only: at full life, released above the hand, it stays there
            Play(cardsManager, bandage, AboveHand);
            Assert.Contains(bandage, cardsManager.GetCardsInHand());
            Assert.Equal(hero.LifeComponent.MaxLife, Life(hero));

            // hurt, with the card upgraded: it heals 3 and its upgraded-only effect draws a card
            hero.LifeComponent.ApplyDamage(new EVROLIN.DamageContext(5));
            int hurtLife = Life(hero);
            bandage.CardInstance.UpgradeCard();
            Play(cardsManager, bandage, AboveHand);
            Assert.Equal(hurtLife + 3, Life(hero));
            Assert.Contains(bandage, cardsManager.GetCardsInDiscardPile());
            Assert.Equal(handCount, cardsManager.GetCardsInHand().Count); // -1 played, +1 drawn
        }

        [Fact]
        public void DiscardAndExhaustTakeCardsOutOfTheHand()
        {
            var cardsManager = StartBattle().CardsManager;
            var purge = Draw(cardsManager, "Purge");
            var sacrifice = Draw(cardsManager, "Sacrifice");
            var strike = Resources.Load<CardDescriptor>("Cards/Strike");
            var hand = cardsManager.GetCardsInHand().ToList();
            Assert.Contains(hand, c => c.CardDescriptor == strike);
            int discarded = cardsManager.GetCardsInDiscardPile().Count;

            // Purge (an exhaust card): one random card of the hand goes to the discard pile, Purge itself is exhausted
            Play(cardsManager, purge, AboveHand);
            // Purge leaves the hand, and one other card goes with it: 2 fewer.
            Assert.Equal(hand.Count - 2, cardsManager.GetCardsInHand().Count);
            // Only the random card reaches the discard pile; Purge does not.
            Assert.Equal(discarded + 1, cardsManager.GetCardsInDiscardPile().Count);
            // The exhausted Purge's object may be gone, and a destroyed Unity object compares
            // equal to null.
            Assert.True(purge == null || purge.Exhausted);

            // Sacrifice (ephemeral): exhausts a Strike of the hand, then itself instead of being discarded
            int strikes = cardsManager.GetCardsInHand().Count(c => c.CardDescriptor == strike);
            // Cards that are not exhausted, counted across hand, deck and discard pile.
            int cards = cardsManager.GetCardsInHand().Concat(cardsManager.GetCardsInDeck()).Concat(cardsManager.GetCardsInDiscardPile()).Count(c => !c.Exhausted);
            Play(cardsManager, sacrifice, AboveHand);
            // The exhausts are checked only after two more frames have run.
            PlayerLoopRunner.RunFrames(2);
            Assert.Equal(strikes - 1, cardsManager.GetCardsInHand().Count(c => c.CardDescriptor == strike && !c.Exhausted));
            // Two cards fewer: the Strike and Sacrifice itself.
            Assert.Equal(cards - 2, cardsManager.GetCardsInHand().Concat(cardsManager.GetCardsInDeck()).Concat(cardsManager.GetCardsInDiscardPile()).Count(c => !c.Exhausted));
        }

        [Fact]
        public void CardsGenerateUpgradeAndElectrocute()
        {
            var battleManager = StartBattle();
            var cardsManager = battleManager.CardsManager;
            var monster = GameManagers.GetManager<CharactersManager>().Monsters.First();

            // Conjure: a new Strike in the hand
            var conjure = Draw(cardsManager, "Conjure");
            int strikes = cardsManager.GetCardsInHand().Count(c => c.CardDescriptor.name == "Strike");
            Play(cardsManager, conjure, AboveHand);
            // The conjured Strike reaches the hand only after the card is played, so the test
            // waits for it.
            RunUntil(() => cardsManager.GetCardsInHand().Count(c => c.CardDescriptor.name == "Strike") > strikes);
            Assert.Equal(strikes + 1, cardsManager.GetCardsInHand().Count(c => c.CardDescriptor.name == "Strike"));

            // Whetstone: another card of the hand upgraded
            var whetstone = Draw(cardsManager, "Whetstone");
            Play(cardsManager, whetstone, AboveHand);
            Assert.Contains(cardsManager.GetCardsInHand(), c => c.CardInstance.GetUpgradeLevel() == 1);

            // Lightning, a staff's card, on the monster's cell: electrocuted for 2 + the staff's magic damage 2
            Equip("Staff");
            var lightning = Draw(cardsManager, "Lightning");
            int life = Life(monster);
            Play(cardsManager, lightning, monster.NavigationAnchor.CurrentCell.GetPosition());
            // 4 = 2 + the staff's magic damage 2.
            Assert.Equal(life - 4, Life(monster));
        }
    
        private static EVROLIN.Navigation.NavigationNode Cell(EVROLIN.Character character) => character.NavigationAnchor.CurrentCell;

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        private static int Armor(EVROLIN.Character character) => character.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.armor);

        [Fact]
        public void ShieldBashPushesTheMonsterAwayAndDashWalksTheHeroAroundTheWater()
        {
            var cardsManager = StartBattle(onLand: true).CardsManager;
            var hero = MainHero;
            var monster = GameManagers.GetManager<CharactersManager>().Monsters.First();
            var shieldBash = Draw(cardsManager, "ShieldBash");
            var dash = Draw(cardsManager, "Dash");

            // the monster stands in the water beside the hero: Shield Bash pushes it 2 cells further along the line hero -> monster
            var heroCell = Cell(hero);
            // The monster is placed 2 units left of the hero's cell.
            monster.GetComponent<LocomotionComponent>().Teleport(heroCell.GetPosition() + Vector3.left * 2);
            var origin = Cell(monster);
            Play(cardsManager, shieldBash, monster.transform.position);
            // The push goes twice the hero-to-monster offset beyond the monster's cell: with that
            // offset 2 units, it lands 4 further left. Heights are ignored.
            Assert.Equal(Flat(origin.GetPosition() + (origin.GetPosition() - heroCell.GetPosition()) * 2), Flat(Cell(monster).GetPosition()));

            // Dash: the hero walks to a cell 2 steps away, around the water cell between (not walkable for it)
            var destination = heroCell.GetPosition() + new Vector3(-2, 0, 2);
            Play(cardsManager, dash, destination);
            Assert.Equal(Flat(destination), Flat(Cell(hero).GetPosition()));
        }

        [Fact]
        public void FireSpreadsAlongSproutedVegetationAndRetaliateArmorsTheHeroItBurns()
        {
            var cardsManager = StartBattle().CardsManager;
            var hero = MainHero;
            var monster = GameManagers.GetManager<CharactersManager>().Monsters.First();
            monster.LifeComponent.AddToBaseValue(20);
            monster.LifeComponent.Heal();

            // Sprout, three times: vegetation under the hero, then beside vegetation twice, up to the monster's cell
            var heroCell = Cell(hero);
            var monsterCell = Cell(monster);
            // A neighbour of the hero's cell that also neighbours the monster's cell; First throws
            // when there is none.
            var between = Enumerable.Range(0, heroCell.GetNeighboorsCount()).Select(heroCell.GetNeighboor).First(n => n.IsNeighboor(monsterCell.GridNodeID));
            var cells = new[] { heroCell, between, monsterCell };
            foreach (var cell in cells)
            {
                Play(cardsManager, Draw(cardsManager, "Sprout"), cell.GetPosition());
                Assert.True(cell.HasFlag(EVROLIN.Navigation.CellFlags.Vegetation));
            }
            // The flammable anchor each Sprout left on its cell, checked for burning below.
            var trees = cells.Select(c => c.FindFirstAnchorsWithComponent<FlammableComponent>()).ToList();

            // Firebolt, a staff's card, on the monster (2 + the staff's magic damage 2, doubled): its cell takes fire, which burns it and spreads cell by cell to the hero's.
            // Each Retaliate of the hand gives 1 armor to the hero the fire hits, none to the monster.
            Draw(cardsManager, "Retaliate");
            Equip("Staff");
            var firebolt = Draw(cardsManager, "Firebolt");
            // Retaliates are counted after the draw, since the hand may already hold others.
            int retaliates = cardsManager.GetCardsInHand().Count(c => c.CardDescriptor.name == "Retaliate");
            int heroLife = Life(hero), monsterLife = Life(monster), heroArmor = Armor(hero), monsterArmor = Armor(monster);
            Play(cardsManager, firebolt, monster.transform.position);
            Assert.All(trees, tree => Assert.False(tree.IsIdle));
            // 8 from the Firebolt, (2 + 2) x 2, and 8 more from the fire on its cell.
            Assert.Equal(monsterLife - 8 - 8, Life(monster));
            // The hero takes only the fire's 8, which reached his cell.
            Assert.Equal(heroLife - 8, Life(hero));
            Assert.Equal(heroArmor + retaliates, Armor(hero));
            Assert.Equal(monsterArmor, Armor(monster));
        }

        [Fact]
        public void RageRaisesTheWeaponDamageAndAnArrowFliesToTheMonster()
        {
            var cardsManager = StartBattle().CardsManager;
            var hero = MainHero;
            var monster = GameManagers.GetManager<CharactersManager>().Monsters.First();
            monster.LifeComponent.AddToBaseValue(20);
            monster.LifeComponent.Heal();
            var rage = Draw(cardsManager, "Rage");
            var arrow = Draw(cardsManager, "Arrow");

            // Rage: +1 damage on the weapon the hero attacks with, which the Strike cards of the hand read: (2 + the sword's 2 + 1) x 2
            var weapon = ((EVROLIN.ICharacter)hero).GetAttackWeapon(HeroWeapon.CategoryFlags.AllAttackWeapons);
            int weaponDamage = weapon.GetDamage();
            Play(cardsManager, rage, AboveHand);
            Assert.Equal(weaponDamage + 1, weapon.GetDamage());
            // 10 = (2 + the sword's 2 + Rage's 1) x 2.
            Assert.Matches(@"Name ""Strike""\n\s*Summary ""Deal <color=red>10</color> damage.""", Player.Program.Tree());

            // Arrow, a bow's card (the monster is in line with the hero): a projectile flies to it and hits for 2 + the bow's 2, doubled
            Equip("Bow");
            int life = Life(monster);
            Play(cardsManager, arrow, monster.transform.position);
            // 8 = (2 + the bow's 2) x 2.
            Assert.Equal(life - 8, Life(monster));
            // The projectile is gone once it has hit.
            Assert.Empty(Object.FindObjectsOfType<Projectile>());
            Assert.Contains(arrow, cardsManager.GetCardsInDiscardPile());
        }
    }
}
