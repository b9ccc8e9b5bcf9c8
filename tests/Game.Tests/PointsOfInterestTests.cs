/*
 * Drives points of interest on the generated island the way a player reaches them. Landmark cells
 * are looked up, or one is placed on a free land tile. Their POI is taken once streaming settles,
 * the camera turns until the POI is in front, and its screen point is selected so the heroes walk
 * to it. Popups are then found by their clone path under the scene canvas and their buttons
 * clicked. The tests check inventory, decks, run save data and progression afterwards, and Restart
 * shows what the save folder keeps. Fixed Random seeds choose islands that hold the landmarks a
 * test needs.
 */
using System.Linq;
using EVROLIN;
using EVROLIN.GPE;
using EVROLIN.Inventory;
using EVROLIN.Progression;
using EVROLIN.Save;
using EVROLIN.WorldMap;
using GameUI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    /// <summary>Points of interest, items and progression, driven as the hand and the world map drive them.</summary>
    public class PointsOfInterestTests : GameTest
    {
        /// <summary>
        /// Root of every popup path: instantiated popups sit under it with Unity's "(Clone)"
        /// suffix, which Popup and the click paths append.
        /// </summary>
        private const string Canvas = "Scene/SceneCanvas/";

        /// <summary>The island's landmarks of that type, else one set on a free land tile as the landmark placement does.</summary>
        private static System.Collections.Generic.List<HeightMap.Cell> Landmarks(string landmarkType)
        {
            var worldMap = GameManagers.WorldMapComponent;
            // Loads the LandmarkType asset of that name and lists the height map cells that
            // already hold such a landmark.
            var cells = worldMap.HeightMap.Landmarks(Resources.Load<LandmarkType>("WorldMap/LandmarkTypes/" + landmarkType)).ToList();
            // When the island has none, a landmark is placed. If no cell qualifies, cells[0] below
            // throws, so the list returned is never empty.
            if (cells.Count == 0)
            {
                // The cells.Count == 0 test keeps only the first qualifying cell while the loop
                // walks the whole map. The cell must belong to a sector, be dry land, not be
                // flooded, not hold a landmark already, and lie inside its sector's margin.
                foreach (var free in worldMap.HeightMap)
                    if (cells.Count == 0 && free.sector != null && !free.isSea && !free.IsFlooded && !free.takenByLandmark && Inside(free))
                        cells.Add(free);
                // The POI prefab of the same name is attached to the chosen cell, so SpawnPoi can
                // build its content reference as for a generated landmark.
                cells[0].landmark = new HeightMap.Cell.Landmark { prefab = Resources.Load<POI>("WorldMap/POIs/" + landmarkType) };
            }
            return cells;
        }

        /// <summary>Far enough from its sector's border for a POI's tiles.</summary>
        private static bool Inside(HeightMap.Cell cell)
        {
            // Local coordinates are the tile coordinates modulo the sector size. With size 16,
            // tile x 33 gives local 1, which is rejected; only locals 2 to 13 pass, keeping two
            // tiles from each border.
            int size = (int)cell.sector.SectorSize, x = cell.xCoordinate % size, z = cell.zCoordinate % size;
            return x > 1 && z > 1 && x < size - 2 && z < size - 2;
        }

        /// <summary>The POI of a landmark, as its sector spawns it once the sectors around the party are streamed in.</summary>
        private static GameObject SpawnPoi(HeightMap.Cell cell)
        {
            var worldMap = GameManagers.WorldMapComponent;
            // Streaming must end first, or the sector holding the POI may not have spawned its
            // content yet and Single below would find nothing.
            RunUntil(() => !worldMap.IsStreaming);
            // The content reference gives the tile where the sector places this landmark's POI.
            // The spawned POI is the one whose world position converts to exactly that tile.
            // Single throws if no POI or several POIs match.
            var at = worldMap.BuildPoiContentReference(cell, cell.landmark.prefab.gameObject).Coordinates;
            return worldMap.GetComponentsInChildren<POI>().Single(p => worldMap.ConvertToTileCoordinates(p.transform.position) == at).gameObject;
        }

        /// <summary>
        /// Spawns the first landmark of that type, placing one first when the island has none.
        /// </summary>
        private static GameObject SpawnPoi(string landmarkType) => SpawnPoi(Landmarks(landmarkType)[0]);

        /// <summary>The player turns the camera until the POI is in front of it, selects its screen point (as `select X Y` does), then the
        /// heroes it sends walk to its anchors.</summary>
        private static void Interact(GameObject poi)
        {
            var interaction = poi.GetComponentInChildren<InteractionComponent>();
            // The collider's bounds center is both the point the camera must face and the point
            // that gets selected.
            var center = interaction.GetComponent<Collider>().bounds.center;
            // A negative screen-space z means the point is behind the camera. Up to four left
            // rotations, each given 60 frames to turn, bring it in front. After four turns the
            // selection goes ahead regardless.
            for (int turns = 0; turns < 4 && Camera.main.WorldToScreenPoint(center).z < 0; turns++)
            {
                InputStandIn.SendAction("CameraRotateLeft", null);
                PlayerLoopRunner.RunFrames(60);
            }
            // After the select, RunUntil waits for the interaction to begin, and one more frame
            // lets the popup it opens appear.
            InputStandIn.Select(Camera.main.WorldToScreenPoint(center));
            RunUntil(interaction.IsInteracting);
            PlayerLoopRunner.RunFrames(1);
        }

        /// <summary>
        /// Finds a popup by its clone name directly under the canvas. The closed-popup asserts
        /// compare its result with null.
        /// </summary>
        private static GameObject Popup(string name) => Player.Program.Find(Canvas + name + "(Clone)");

        /// <summary>Opens the chest; its loot is drawn at random, so the cheats' regenerate button draws it again until it holds what the test needs.</summary>
        private static GameObject OpenChest(GameObject chest, System.Func<InventoryItemDisplay[], bool> holds)
        {
            // The cheats are switched on so that the loot popup's regenerate button is available.
            GameSettings.ActiveSave.cheats.cheatsActive = true;
            Interact(chest);
            // Up to 100 redraws are made, each followed by one frame so the popup rebuilds its
            // item displays. If no draw satisfies holds, the last popup is returned and the test's
            // own asserts decide.
            for (int i = 0; i < 100 && !holds(Popup("LootPopup").GetComponentsInChildren<InventoryItemDisplay>()); i++)
            {
                Click(Canvas + "LootPopup(Clone)/RegenerateButton");
                PlayerLoopRunner.RunFrames(1);
            }
            return Popup("LootPopup");
        }

        [Fact]
        public void ChestOpensIntoTheLootPopupAndEveryLootTakenClosesItForGood()
        {
            UnityEngine.Random.InitState(7); // an island with a chest near the party
            Boot(3);
            var inventory = GameManagers.GetManager<InventoryManager>();
            var chest = SpawnPoi("Chest");
            // Any non-empty loot is enough for this test.
            OpenChest(chest, displays => displays.Length > 0);

            var popup = Popup("LootPopup");
            // Card scrolls are left out of the taking loop, because taking one opens a card picker
            // instead of filling the inventory.
            var shown = popup.GetComponentsInChildren<InventoryItemDisplay>().Where(d => !(d.Item is CardItemDescriptor)).ToList();
            Assert.NotEmpty(popup.GetComponentsInChildren<InventoryItemDisplay>());
            foreach (var display in shown)
            {
                // Item and quantity are read before the click, because taking the item can remove
                // its display.
                var (item, quantity) = (display.Item, display.Quantity);
                // Each action button takes its item. A non-ephemeral item must then be in the
                // inventory in exactly the quantity shown; ephemeral items are not checked there.
                Assert.True(InputStandIn.Click(display.transform.Find("ActionButton").gameObject));
                if (!item.Ephemeral)
                    Assert.Equal(quantity, inventory.GetItemQuantity(item));
            }
            // The popup can close by itself once its last loot is taken; if it is still open,
            // cancel closes it.
            if (Popup("LootPopup") != null)
                Click(Canvas + "LootPopup(Clone)/CancelButton"); // card scrolls left: closing gives them up
            PlayerLoopRunner.RunFrames(1);
            Assert.Null(Popup("LootPopup"));
            // The run save records the opened chest by the tile of its first child's position. The
            // chest's interaction is disabled so it cannot be opened again.
            var coordinates = GameManagers.WorldMapComponent.ConvertToTileCoordinates(chest.transform.GetChild(0).position);
            Assert.Contains(coordinates, SaveDataSingleton<RunSaveData>.ActiveSave.openChests);
            Assert.False(chest.GetComponentInChildren<InteractionComponent>().enabled);
        }

        [Fact]
        public void ACardScrollFromTheChestLetsTheHeroPickACardIntoItsDeck()
        {
            UnityEngine.Random.InitState(7); // an island with a chest near the party
            Boot(3);
            Click(Canvas + "NewRunPopup(Clone)/StartButton");
            var decks = GameManagers.GetManager<CardEngine.DecksManager>();
            int cardsBefore = decks.CountCardInstance(MainHero.DeckID);
            // The loot is redrawn until it holds a card scroll.
            OpenChest(SpawnPoi("Chest"), displays => displays.Any(d => d.Item is CardItemDescriptor));

            var scroll = Popup("LootPopup").GetComponentsInChildren<InventoryItemDisplay>().First(d => d.Item is CardItemDescriptor);
            // Taking the scroll opens a picker that proposes three cards. Picking the first opens
            // its details, and that popup's add-to-deck button closes both popups and adds one
            // card to the hero's deck.
            Assert.True(InputStandIn.Click(scroll.transform.Find("ActionButton").gameObject));
            PlayerLoopRunner.RunFrames(1);
            var proposed = Popup("CardsPickerPopup").GetComponentsInChildren<CardEngine.CardDisplay>();
            Assert.Equal(3, proposed.Length);
            Assert.True(InputStandIn.Click(proposed[0].gameObject));
            PlayerLoopRunner.RunFrames(1);
            Click(Canvas + "CardDetailsPopup(Clone)/Buttons/AddToDeckButton(Clone)");

            Assert.Null(Popup("CardsPickerPopup"));
            Assert.Null(Popup("CardDetailsPopup"));
            Assert.Equal(cardsBefore + 1, decks.CountCardInstance(MainHero.DeckID));
        }

        [Fact]
        public void WeaponChestsGiveTheirWeaponToTheBackpackOrAHeroHandAndStayOpenAfterARestart()
        {
            UnityEngine.Random.InitState(26); // an island with two weapon chests
            Boot(3);
            Click(Canvas + "NewRunPopup(Clone)/StartButton");
            // Both weapon chests of the island. The test expects the seed's island to have two,
            // since cells[1] is used below.
            var cells = Landmarks("WeaponChest");
            var popup = Canvas + "WeaponChestPopup(Clone)/";
            // Collects the text of every TMP text named Name below a path, which is where weapon
            // displays show their weapon.
            string[] Names(string path) => Player.Program.Find(path).GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.name == "Name").Select(t => t.text).ToArray();
            Interact(SpawnPoi(cells[0]));
            // Assert.Single checks that the chest holds exactly one weapon and returns its name.
            // Take then moves that weapon to the backpack and closes the popup.
            var taken = Assert.Single(Names(popup + "ChestContent"));
            Click(popup + "Buttons/TakeButton");
            Assert.Null(Popup("WeaponChestPopup"));

            // the other chest's weapon dragged onto the hero's right hand, whose weapon goes to the backpack
            Interact(SpawnPoi(cells[1]));
            var equipped = Assert.Single(Names(popup + "ChestContent"));
            Click(popup + "Buttons/EquipButton");
            // In equip mode, the weapon is dragged from the chest's display onto the listed hero's
            // right-hand slot.
            Assert.True(InputStandIn.Drag(Player.Program.Find(popup + "ChestContent/WeaponDisplay(Clone)/Content"), Player.Program.Find(popup + "Heroes/HeroWithWeapon(Clone)/RightHand")));
            Click(popup + "CloseButton");
            Assert.Null(Popup("WeaponChestPopup"));
            Click(Canvas + "GameToolbar/HeroesButton", 2);
            var hero = Canvas + "InventoryPopup(Clone)/Tabs/Heroes/Content/Viewport/HeroDisplay(Clone)/";
            Assert.Equal(equipped, Assert.Single(Names(hero + "RightHand")));
            // The backpack then holds the first chest's weapon and the hand's previous weapon, a
            // Sword. Both sides are sorted because the order is not asserted.
            Assert.Equal(new[] { "Sword", taken }.OrderBy(n => n), Names(hero + "BackPack/Weapons").OrderBy(n => n));

            // a new program on the same save folder: both chests stay open
            Restart();
            // Each chest's POI, spawned again after the restart, has its interaction disabled.
            foreach (var cell in cells)
                Assert.False(SpawnPoi(cell).GetComponentInChildren<InteractionComponent>().enabled);
        }

        [Fact]
        public void BattleLootHerbsHealAHeroAtTheCampFireAndRestEndsTheDay()
        {
            // No seed is set here; the herb check depends on the loot table's own System.Random
            // seeded with 3.
            Boot(3);
            var inventory = GameManagers.GetManager<InventoryManager>();
            var progression = GameManagers.GetManager<ProgressionManager>();
            var herbs = Resources.Load<ItemDescriptor>("Items/HealingHerbs");
            // The battle loot table draws from the generator it is given, so seed 3 yields a fixed
            // loot containing one healing herb.
            foreach (var loot in progression.BattleLootTable.GenerateLoot(inventory, new System.Random(3)))
                inventory.AddItem(loot.item, loot.quantity);
            Assert.Equal(1, inventory.GetItemQuantity(herbs));

            var hero = MainHero;
            var life = hero.LifeComponent;
            // The hero is hurt first so that the herbs' healing shows as a rise in life.
            life.ApplyDamage(new EVROLIN.DamageContext(10));
            int hurt = life.Life;
            int days = SaveDataSingleton<RunSaveData>.ActiveSave.numberOfDaysSpentOnTheIsland;

            Interact(SpawnPoi("CampFire"));
            // A fresh camp fire offers 8 hours. Using the herbs costs two of them (8 to 6), heals
            // 5 life and uses up the only herb.
            Assert.Equal("8", Text(Canvas + "CampFirePopup(Clone)/HoursLeft"));
            var herbsDisplay = Popup("CampFirePopup").GetComponentsInChildren<InventoryItemDisplay>().Single(d => d.Item == herbs);
            Assert.True(InputStandIn.Click(herbsDisplay.transform.Find("ActionButton").gameObject));
            PlayerLoopRunner.RunFrames(2);
            Assert.Equal(hurt + 5, life.Life);
            Assert.Equal(0, inventory.GetItemQuantity(herbs));
            Assert.Equal("6", Text(Canvas + "CampFirePopup(Clone)/HoursLeft"));

            // Resting closes the popup and adds one day to the run save's count.
            Click(Canvas + "CampFirePopup(Clone)/RestButton");
            Assert.Null(Popup("CampFirePopup"));
            Assert.Equal(days + 1, SaveDataSingleton<RunSaveData>.ActiveSave.numberOfDaysSpentOnTheIsland);
            // the popup counts the day that begins, in the language the settings select
            var shown = Canvas + "DaysOnTheIslandPopup(Clone)/Days";
            // If the count was d before resting, the save now holds d+1 and the popup shows d+2.
            // With d = 0, it reads "2 days on the island".
            Assert.Equal($"{days + 2} days on the island", Text(shown));
            Click(Canvas + "GameToolbar/SettingsButton", 2);
            Click(Canvas + "SettingsPopup(Clone)/Language/Dropdown");
            // Item 1 of the language dropdown is the French locale, and the days popup that is
            // already open updates its text.
            Click(Canvas + "SettingsPopup(Clone)/Language/Dropdown/List/Item 1");
            Assert.Equal($"{days + 2} jours sur l'île", Text(shown));
        }

        [Fact]
        public void ACardIsUpgradedAtTheCampFireWithItsTwinThenWithAnItemWhileTheFireHasHours()
        {
            Boot(3);
            Click(Canvas + "NewRunPopup(Clone)/StartButton");
            var decks = GameManagers.GetManager<CardEngine.DecksManager>();
            var inventory = GameManagers.GetManager<InventoryManager>();
            var shard = Resources.Load<ItemDescriptor>("Items/CommonUpgrade");
            // One common upgrade shard is given so that a card without a twin can still be
            // upgraded.
            inventory.AddItem(shard, 1);
            // The deck's count of Strike cards, used to check that the upgrade uses up one of
            // them.
            int strikes = decks.AllCards().Count(c => c.CardDescriptor.name == "Strike");
            Interact(SpawnPoi("CampFire"));
            PlayerLoopRunner.RunFrames(1); // the deck list fills on its start
            var campFire = Popup("CampFirePopup");
            string Name(Component card) => card.transform.Find("Name").GetComponent<TMPro.TMP_Text>().text;
            string Summary(Component card) => card.transform.Find("Summary").GetComponent<TMPro.TMP_Text>().text;
            // Takes the first display of that card still at upgrade level 0, so an upgraded copy
            // is never picked.
            CardEngine.CardDisplay Card(string name) => campFire.GetComponentsInChildren<CardEngine.CardDisplay>()
                .First(d => d.CardDescriptor.name == name && d.CardInstance.GetUpgradeLevel() == 0);
            // the shard is the upgrade material of common cards: the deck list marks them
            Assert.True(Card("ShieldBash").transform.Find("UpgradeBadge/Available").gameObject.activeSelf);

            // Clicks the card and uses its details popup's green button to open the upgrade popup.
            // It checks the title and the "+"-suffixed result name, then confirms with the given
            // button.
            void Upgrade(CardEngine.CardDisplay card, string button)
            {
                Assert.True(InputStandIn.Click(card.gameObject));
                PlayerLoopRunner.RunFrames(1);
                Click(Canvas + "CardDetailsPopup(Clone)/Buttons/GreenButton(Clone)");
                Assert.Null(Popup("CardDetailsPopup"));
                Assert.Equal("Upgrade " + Name(card), Popup("UpgradeCardPopup").transform.Find("Title").GetComponent<TMPro.TMP_Text>().text);
                Assert.Equal(Name(card) + "+", Name(Popup("UpgradeCardPopup").transform.Find("Display/Result/Card")));
                Click(Canvas + "UpgradeCardPopup(Clone)/" + button);
                Assert.Null(Popup("UpgradeCardPopup"));
            }

            // two Strikes make one Strike+, for the fire's hours
            Upgrade(Card("Strike"), "Display/UpgradeButton");
            // The twin is used up while the upgraded card keeps its descriptor, so the number of
            // Strike descriptors drops by exactly one.
            Assert.Equal(strikes - 1, decks.AllCards().Count(c => c.CardDescriptor.name == "Strike"));
            Assert.Single(decks.AllCards(), c => c.GetUpgradeLevel() == 1);
            var strikePlus = campFire.GetComponentsInChildren<CardEngine.CardDisplay>().Single(d => Name(d) == "Strike+");
            Assert.Equal("Deal 3 + weapon damage.", Summary(strikePlus)); // a Strike's 2, one more
            // The twin upgrade takes 4 of the fire's 8 hours, and the shard upgrade below takes
            // the other 4, leaving 0.
            Assert.Equal("4", campFire.transform.Find("HoursLeft").GetComponent<TMPro.TMP_Text>().text);

            // a card without a twin takes the shard instead (the popup hides the twin's button)
            Upgrade(Card("ShieldBash"), "Display/UseItemButton");
            Assert.Equal(1, decks.AllCards().Single(c => c.CardDescriptor.name == "ShieldBash").GetUpgradeLevel());
            Assert.Equal(0, inventory.GetItemQuantity(shard));
            Assert.Equal("0", campFire.transform.Find("HoursLeft").GetComponent<TMPro.TMP_Text>().text);

            // no hours left for a third
            Assert.True(InputStandIn.Click(Card("Block").gameObject));
            PlayerLoopRunner.RunFrames(1);
            // With 0 hours left, the details popup's green button is no longer interactable.
            Assert.False(Popup("CardDetailsPopup").transform.Find("Buttons/GreenButton(Clone)").GetComponent<UnityEngine.UI.Button>().interactable);
            Click(Canvas + "CardDetailsPopup(Clone)/CloseButton");
            Click(Canvas + "CampFirePopup(Clone)/LeaveButton");

            // the Decks tab reads Strike+ so too
            Click(Canvas + "GameToolbar/DecksButton", 2);
            var decksTab = Player.Program.Find(Canvas + "InventoryPopup(Clone)/Tabs/Decks/Content/Viewport");
            Assert.Equal("Deal 3 + weapon damage.", Summary(decksTab.GetComponentsInChildren<CardEngine.CardDisplay>().Single(d => Name(d) == "Strike+")));
            Click(Canvas + "InventoryPopup(Clone)/CloseButton");

            // in a battle, beside a monster: Strikes and Strike+ (drawn by the game's draw) aimed at it deal what they read, Strike+ one more
            var cardsManager = BeginFirstTurn(EnterEncounter(onLand: false, newRun: false)).CardsManager;
            var monster = GameManagers.GetManager<CharactersManager>().Monsters.First();
            // The monster's base life is raised by 20 and refilled before it is hit three times.
            monster.LifeComponent.AddToBaseValue(20);
            monster.LifeComponent.Heal();
            // The hero is moved to the cell beside the monster before the Strikes are aimed at it.
            MainHero.GetComponent<LocomotionComponent>().Teleport(NearestCellBeside(monster).GetPosition());
            // Rotation stops once the monster's center is in the upper half of the screen, with
            // screen y counted from the bottom. At most four turns are made.
            for (int turns = 0; turns < 4 && Camera.main.WorldToScreenPoint(monster.GetComponent<Collider>().bounds.center).y < Screen.height / 2f; turns++)
            {
                InputStandIn.SendAction("CameraRotateLeft", null); // the camera turned at the camp fire: turned on until the monster shows above the hand
                PlayerLoopRunner.RunFrames(60);
            }
            int Hit(int upgradeLevel)
            {
                bool IsStrike(CardEngine.CardInstance card) => card.CardDescriptor.name == "Strike" && card.GetUpgradeLevel() == upgradeLevel;
                // The draw is filtered to Strikes of the wanted level. The wait lasts until the
                // draw task is no longer pending and the card tweens have stopped, so the card is
                // in hand and still.
                var draw = cardsManager.DrawCards(1, filter: IsStrike);
                RunUntil(() => draw.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending && !cardsManager.IsTweening());
                var strike = cardsManager.GetCardsInHand().First(c => IsStrike(c.CardInstance));
                int life = monster.LifeComponent.Life;
                // The summary is read while the card is held over the monster, when it shows the
                // damage against that target. The card is then released, and the text must match
                // the life the monster actually lost.
                DragCard(strike, Camera.main.WorldToScreenPoint(monster.GetComponent<Collider>().bounds.center));
                var text = Summary(strike.CardDisplay);
                Release(cardsManager);
                Assert.Equal($"Deal <color=red>{life - monster.LifeComponent.Life}</color> damage.", text);
                return life - monster.LifeComponent.Life;
            }
            Hit(0); // the warrior's first attack of a turn is doubled: a Strike takes it, then a Strike and Strike+ side by side
            // C# evaluates arguments left to right, so the plain Strike is played before the
            // Strike+, which must deal exactly one more.
            Assert.Equal(Hit(0) + 1, Hit(1));
        }
            [Fact]
        public void LitCrystalsLetTheStatueEndTheGame()
        {
            UnityEngine.Random.InitState(7); // an island with a crystal and the statue
            Boot(3);
            var progression = GameManagers.GetManager<ProgressionManager>();
            var statue = SpawnPoi("EndingStatue");
            Interact(statue);
            // Before any crystal is lit, the end-game button is inactive or absent; ?? false
            // counts an absent button as inactive.
            Assert.False(Player.Program.Find("Scene/SceneCanvas/StatuePopup(Clone)/EndGameButton")?.activeSelf ?? false);
            Click(Canvas + "StatuePopup(Clone)/CancelButton");
            // Cancelling the popup ends the statue's interaction.
            Assert.False(statue.GetComponentInChildren<InteractionComponent>().IsInteracting());

            foreach (var cell in Landmarks("ActivationCrystal"))
            {
                var crystal = SpawnPoi(cell);
                Interact(crystal);
                PlayerLoopRunner.RunFrames(250); // the crystal rises, then turns to the statue
                var at = GameManagers.WorldMapComponent.ConvertToTileCoordinates(crystal.transform.GetChild(0).position);
                // The failure message lists the tile checked and every activated crystal's
                // coordinates.
                Assert.True(progression.IsCrystalActivated(at), $"{at} / {string.Join(",", progression.RunSaveData.activatedCrystals.Select(c => c.coordinates))}");
                crystal.SetActive(false);
                crystal.SetActive(true); // streamed in again: an activated crystal offers no interaction
                Assert.False(crystal.GetComponentInChildren<InteractionComponent>().enabled);
            }
            // Every crystal listed by Landmarks has been lit, which AreAllCrystalsActivated must
            // accept.
            Assert.True(progression.AreAllCrystalsActivated());

            Interact(statue);
            Click(Canvas + "StatuePopup(Clone)/EndGameButton");
            Assert.Null(Popup("StatuePopup"));
            Assert.NotNull(Popup("EndGamePopup"));
        }

        [Fact]
        public void PortalsTeleportThePartyToTheMarkedPortal()
        {
            Boot(3);
            var worldMap = GameManagers.WorldMapComponent;
            var cells = Landmarks("Portal");
            var here = SpawnPoi(cells[0]);
            Interact(here);
            // With no other portal known, the popup's map display is not active.
            Assert.False(Player.Program.Find("Scene/SceneCanvas/TeleportationPortalPopup(Clone)/MapDisplay")?.activeSelf ?? false);
            Click(Canvas + "TeleportationPortalPopup(Clone)/CancelButton");

            // a second portal, known from a visit before: the player marks it on the popup's map
            var otherCell = cells.Count > 1 ? cells[1] : null;
            // When the island has a single portal, a second one with the first portal's prefab is
            // placed on the first free land cell of another sector, so the teleport changes
            // sector.
            if (otherCell == null)
            {
                foreach (var free in worldMap.HeightMap)
                    if (otherCell == null && free.sector != null && free.sector != cells[0].sector && !free.isSea && !free.IsFlooded && !free.takenByLandmark && Inside(free))
                        otherCell = free;
                otherCell.landmark = new HeightMap.Cell.Landmark { prefab = cells[0].landmark.prefab };
            }
            // The portal's coordinates are added to the run save's known portals and its sector is
            // discovered, as an earlier visit would have left them.
            var target = worldMap.BuildPoiContentReference(otherCell, otherCell.landmark.prefab.GetComponentInChildren<TeleportationPortal>());
            SaveDataSingleton<RunSaveData>.ActiveSave.portalsCoordinates.Add(target.Coordinates);
            worldMap.GetSector(target.Coordinates).SetDiscovered();

            Interact(here);
            // The popup's map shows an icon at the known portal's coordinates. Clicking it selects
            // that portal, and Teleport, given 120 frames, moves the party there.
            var icon = Popup("TeleportationPortalPopup").GetComponentsInChildren<EVROLIN.GameUI.InventoryMapPoi>().Single(i => i.MarkerData.coordinates == target.Coordinates);
            Assert.True(InputStandIn.Click(icon.gameObject));
            PlayerLoopRunner.RunFrames(1);
            Click(Canvas + "TeleportationPortalPopup(Clone)/TeleportButton");
            PlayerLoopRunner.RunFrames(120);
            Assert.Null(Popup("TeleportationPortalPopup"));
            var hero = MainHero;
            // Success is checked by sector rather than by tile: the hero must end in the target
            // portal's sector.
            Assert.Equal(worldMap.GetSector(target.Coordinates), worldMap.GetSector(hero.transform.position));
        }

        [Fact]
        public void AMapRevealsAPointOfInterestThatTheMapDisplayDraws()
        {
            Boot(3);
            GameManagers.GetManager<InventoryManager>().AddItem(Resources.Load<ItemDescriptor>("Items/Map"), 1);
            // Adding a map item creates exactly one intel, and it points to a sector that is not
            // yet charted.
            var intel = Assert.Single(GameManagers.GetManager<IntelsManager>().Intels);
            Assert.False(SaveDataSingleton<RunSaveData>.ActiveSave.IsSectorCharted(GameManagers.WorldMapComponent.GetSector(intel.intelCoordinates)));

            // the portal popup's map (two portals known) draws it
            SaveDataSingleton<RunSaveData>.ActiveSave.portalsCoordinates.Add(new TypedCoordinates<TileCoordinates>(0, 0));
            Interact(SpawnPoi("Portal"));
            // One frame lets the map build its icons.
            PlayerLoopRunner.RunFrames(1);
            Assert.Contains(Popup("TeleportationPortalPopup").GetComponentsInChildren<EVROLIN.GameUI.InventoryMapPoi>(), icon => icon.MarkerData.coordinates == intel.intelCoordinates);
        }

        [Fact]
        public void AWanderingHeroWaitingAtACampFireIsRecruitedThere()
        {
            UnityEngine.Random.InitState(7); // an island with a camp fire where a hero waits
            Boot(3);
            var worldMap = GameManagers.WorldMapComponent;
            // Only a camp fire of type CampingHeroes has a hero waiting at it.
            var cell = Landmarks("CampFire").First(c => c.landmark.prefab.GetComponentInChildren<CampFire>().CampFireType == CampFireType.CampingHeroes);
            var at = worldMap.BuildPoiContentReference(cell, cell.landmark.prefab.GetComponentInChildren<CampFire>()).Coordinates;
            bool arrived = false;
            // The whole party is teleported to the fire. Frames run, up to 300, until the callback
            // has fired and streaming has ended.
            worldMap.TeleportAllHeroesToCoordinates(at, () => arrived = true);
            for (int i = 0; i < 300 && (!arrived || worldMap.IsStreaming); i++)
                PlayerLoopRunner.RunFrames(1);

            // the sector streamed in spawned the camp fire and the hero dispatched to it
            var campFire = worldMap.GetComponentsInChildren<CampFire>().Single(c => worldMap.ConvertToTileCoordinates(c.transform.position) == at);
            // The waiting hero is the world map's only Hero child of type CampingHero.
            var wanderer = worldMap.GetComponentsInChildren<Hero>().Single(h => h.GetHeroType() == Hero.HeroType.CampingHero);
            Assert.DoesNotContain(GameManagers.GetManager<CharactersManager>().Heroes, h => h.name == wanderer.name); // never a hero of the team
            Interact(campFire.gameObject);
            // Accepting makes the wanderer a teammate and records the fire's coordinates in the
            // run save; the camp fire's own popup opens next.
            Click(Canvas + "RecruitHeroPopup(Clone)/AcceptButton");
            Assert.Contains(wanderer, GameManagers.GetManager<CharactersManager>().Heroes);
            Assert.Equal(Hero.HeroType.Teammate, wanderer.GetHeroType());
            Assert.Contains(at, SaveDataSingleton<RunSaveData>.ActiveSave.recruitedCampFires);
            Assert.NotNull(Popup("CampFirePopup")); // then the camp fire itself
        }

        [Fact]
        public void MarkersAndIntelsAreKeptWithTheRun()
        {
            Boot(3);
            var worldMap = GameManagers.WorldMapComponent;
            // A landmark in an uncharted sector, so an intel about it is new.
            var cell = worldMap.HeightMap.Landmarks().First(c => !SaveDataSingleton<RunSaveData>.ActiveSave.IsSectorCharted(c.sector));
            var content = worldMap.BuildPoiContentReference(cell, cell.landmark.prefab.gameObject);
            Assert.True(GameManagers.GetManager<IntelsManager>().AddIntel(content));
            Assert.False(GameManagers.GetManager<IntelsManager>().AddIntel(content)); // already known
            GameManagers.GetManager<PlayerMarkersManager>().SetCustomMarker(content.Coordinates);
            // The save is forced so that the restart reads the intel and the marker.
            SaveDataSingleton<RunSaveData>.ForceSave();

            Restart();
            // After the restart, exactly one intel and exactly one marker, the custom one, are
            // restored at those coordinates.
            Assert.Equal(content.Coordinates, Assert.Single(GameManagers.GetManager<IntelsManager>().Intels).intelCoordinates);
            var marker = Assert.Single(GameManagers.GetManager<PlayerMarkersManager>().Markers);
            Assert.True(marker.isCustomMarker);
            Assert.Equal(content.Coordinates, marker.coordinates);
        }

        [Fact]
        public void TheMapTabShowsThePoisAndTheirTooltipsAndKeepsAMarkerPutOnItsBackground()
        {
            UnityEngine.Random.InitState(25); // an island whose first charted sectors hold a chest, a weapon chest and the statue
            Boot(3);
            Click(Canvas + "NewRunPopup(Clone)/StartButton", 30);
            const string map = Canvas + "InventoryPopup(Clone)/Tabs/Map/Content/MapDisplay/Content";
            Click(Canvas + "GameToolbar/MapButton", 2);
            // The map tab shows the hero's icon and the pier.
            Assert.NotNull(Player.Program.Find(map + "/Pois/Hero"));
            Assert.NotNull(Player.Program.Find(map + "/Pois/Pier(Clone)"));
            // with fewer sectors charted than the fog's first step, the uncleared fog shows at its lightest
            Assert.Equal(0.4f, Player.Program.Find(map + "/UnclearedFog").GetComponent<UnityEngine.UI.RawImage>().color.a, 3);

            // the weapon chest's tooltip shows its weapon; its Mark button closes it
            Click(map + "/Pois/WeaponChest(Clone)", 2);
            // The tooltip's weapon name must be one of these four weapons.
            Assert.Contains(Text(map + "/Pois/WeaponChest(Clone)/TooltipAnchor/WeaponChestToolTip(Clone)/WeaponDisplay/Content/Name"), new[] { "Sword", "Shield", "Staff", "Bow" });
            Click(map + "/Pois/WeaponChest(Clone)/TooltipAnchor/WeaponChestToolTip(Clone)/MarkButton", 2);

            // a click on the background puts the player's marker at that point, a click on the statue opens its tooltip
            Click(map, 2);
            Assert.NotNull(Player.Program.Find(map + "/Pois/CustomMarker(Clone)"));
            Click(map + "/Pois/EndingStatue(Clone)", 2);
            // The statue's tooltip also offers a Mark button.
            Assert.Equal("Mark", Text(map + "/Pois/EndingStatue(Clone)/TooltipAnchor/ToolTip(Clone)/MarkButton/Text"));
            Click(Canvas + "InventoryPopup(Clone)/CloseButton");

            // the run is saved with the next chest opened; a restart shows the marker again
            Interact(SpawnPoi("Chest"));
            Click(Canvas + "LootPopup(Clone)/CancelButton");
            Restart();
            Click(Canvas + "GameToolbar/MapButton", 2);
            Assert.NotNull(Player.Program.Find(map + "/Pois/CustomMarker(Clone)"));
        }

        [Fact]
        public void ProgressionTiersGrowWithTheSectorsDistanceFromTheShore()
        {
            Boot(1);
            var worldMap = GameManagers.WorldMapComponent;
            var sectors = worldMap.EnumerateSectors().ToList();
            // The island must have at least one sector away from the shore for the tier checks to
            // mean anything.
            int farthest = sectors.Max(sector => sector.GetDistanceFromShore());
            Assert.True(farthest > 0);
            ProgressionTier TierOf(Sector sector) => worldMap.GetProgressionTier(worldMap.ConvertToTileCoordinates(sector.GetSectorCenter()));
            // the farthest land is the last tier, the shore the first; farther never gives a lower tier
            Assert.Equal(ProgressionTier.Tier3, TierOf(sectors.First(sector => !sector.Flooded && sector.GetDistanceFromShore() == farthest)));
            // Every flooded sector and every shore sector (distance 0) is Tier1.
            foreach (var sector in sectors.Where(sector => sector.Flooded || sector.GetDistanceFromShore() == 0))
                Assert.Equal(ProgressionTier.Tier1, TierOf(sector));
            // Land sectors are sorted by distance, and their tiers must never fall along the list;
            // sectors at equal distances may share a tier.
            var land = sectors.Where(sector => !sector.Flooded).OrderBy(sector => sector.GetDistanceFromShore()).ToList();
            for (int i = 1; i < land.Count; i++)
                Assert.True(TierOf(land[i]) >= TierOf(land[i - 1]));
            // A tile far outside the map has no tier.
            Assert.Equal(ProgressionTier.None, worldMap.GetProgressionTier(new TypedCoordinates<TileCoordinates>(-100, -100)));
        }
    }
}
