using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Battle;
using EVROLIN;
using EVROLIN.Navigation;
using EVROLIN.Save;
using EVROLIN.WorldMap;
using CardEngine;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using Xunit;

// The engine stand-in and the game keep static state (the scene, the managers, the settings): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Each test starts from an empty scene and a save folder of its own.</summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder under
        /// the temp path.
        /// </summary>
        protected readonly string saveFolder = Path.Combine(Path.GetTempPath(), "GameTests", Guid.NewGuid().ToString("N"));

        protected GameTest()
        {
            // Set before any Load below, so every save is read from and written to this folder.
            Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH", saveFolder);
            PlayerLoopRunner.Reset();
            // The same island each run: the map's seed comes from Unity's random numbers.
            UnityEngine.Random.InitState(1);
            // A new program reads its saves from the (empty) save folder.
            RunSaveData.Load();
            GlobalSaveData.Load();
            IslandSaveData.Load();
            GameSettings.Load();
            // English is fixed so text assertions compare English strings.
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.GetLocale("en");
        }

        public virtual void Dispose()
        {
            // The engine is reset before the folder goes, then the folder is deleted with its
            // contents.
            PlayerLoopRunner.Reset();
            if (Directory.Exists(saveFolder))
                Directory.Delete(saveFolder, true);
        }

        /// <summary>What the player does at its start: the boot object with GameManagers, then frames.</summary>
        protected static void Boot(int frames = 2)
        {
            Player.Program.Boot();
            PlayerLoopRunner.RunFrames(frames);
        }

        /// <summary>A new program on the same save folder: the engine anew, the saves read again, then the boot.</summary>
        protected static void Restart(int frames = 3)
        {
            PlayerLoopRunner.Reset();
            RunSaveData.Load();
            GlobalSaveData.Load();
            Boot(frames);
        }

        // ---- helpers shared by the test classes ----

        protected static Hero MainHero => GameManagers.GetManager<CharactersManager>().GetMainHero();

        protected static void RunUntil(Func<bool> condition, int maxFrames = 600)
        {
            // The condition is checked before each frame: already true, no frame runs. Reaching
            // maxFrames asserts nothing; the caller checks.
            for (int i = 0; i < maxFrames && !condition(); i++)
                PlayerLoopRunner.RunFrame();
        }

        /// <summary>Clicks the object at that hierarchy path (it must take the click), then runs frames.</summary>
        protected static void Click(string path, int frames = 1)
        {
            // The path is the assertion message, so a failed click names its target.
            Assert.True(InputStandIn.Click(Player.Program.Find(path)), path);
            PlayerLoopRunner.RunFrames(frames);
        }

        protected static string Text(string path) => Player.Program.Find(path).GetComponent<TMP_Text>().text;

        /// <summary>
        /// Every CardDisplay under root must have a "Name" child holding a TMP_Text.
        /// </summary>
        protected static string[] CardNames(Transform root) =>
            root.GetComponentsInChildren<CardDisplay>().Select(d => d.transform.Find("Name").GetComponent<TMP_Text>().text).ToArray();

        /// <summary>Press on a visible part of the card (cards of the hand overlap) and drag it to a point of the screen, without releasing.</summary>
        protected static void DragCard(CardLogic card, Vector2 to)
        {
            Vector2 from = default;
            var collider = card.GetComponent<Collider>();
            // Points across the card's local x from -0.9 to 0.9, step 0.1; the first one whose ray
            // hits this card's own collider is used. If none hits, the last point tried is used.
            for (float x = -0.9f; x <= 0.9f; x += 0.1f)
            {
                from = Camera.main.WorldToScreenPoint(card.transform.TransformPoint(new Vector3(x, 0, 0)));
                if (Physics.Raycast(Camera.main.ScreenPointToRay(from), out var hit) && hit.collider == collider)
                    break;
            }
            InputStandIn.SendAction("Select", from);
            PlayerLoopRunner.RunFrame();
            // A midway move before the target, so the press becomes a drag.
            InputStandIn.SendAction("Select", Vector2.Lerp(from, to, 0.5f));
            PlayerLoopRunner.RunFrame();
            // the card leaves the hand (target mode), then the cursor rests on the target
            for (int i = 0; i < 2; i++)
            {
                InputStandIn.SendAction("Select", to);
                PlayerLoopRunner.RunFrame();
            }
        }

        protected static void Release(CardsManager cardsManager)
        {
            // A null position ends the press, which plays the card on whatever is under the
            // cursor.
            InputStandIn.SendAction("Select", null);
            PlayerLoopRunner.RunFrame();
            // Returns once the card's effects and tweens are done.
            RunUntil(() => !cardsManager.IsBusy() && !cardsManager.IsTweening());
        }

        /// <summary>The cell beside the character that is nearest to the main hero.</summary>
        protected static EVROLIN.Navigation.NavigationNode NearestCellBeside(EVROLIN.Character character)
        {
            var cell = character.NavigationAnchor.CurrentCell;
            // Neighbours are sorted by distance to the main hero; First throws if the cell has
            // none.
            return Enumerable.Range(0, cell.GetNeighboorsCount()).Select(cell.GetNeighboor)
                .OrderBy(n => Vector3.Distance(n.GetPosition(), MainHero.transform.position)).First();
        }

        /// <summary>Boot, a new run (else the run under way), then the party enters a fresh sector that must hold an encounter (the forced-encounter
        /// count of the run is reached): the world map's locus update starts the battle there. onLand: on the sector's land cell nearest its center,
        /// else at its center (in the shore's water). Returns once the deployment is prepared.</summary>
        protected static BattleManager EnterEncounter(bool onLand, bool newRun = true)
        {
            if (newRun)
            {
                Boot(3);
                Click("Scene/SceneCanvas/NewRunPopup(Clone)/StartButton", 30);
            }
            var hero = MainHero;
            Assert.NotNull(hero);
            // The first sector of the island open to battles: a shore whose water holds the monsters.
            var sector = UnityEngine.Object.FindObjectsOfType<Sector>().First(s => s.ValidForBattle && !s.IsCleared() && s.gameObject.activeInHierarchy);
            var position = sector.GetSectorCenter();
            if (onLand)
            {
                var grid = GameManagers.WorldMap.GetComponent<NavigationGridComponentBase>();
                var land = new List<NavigationNode>();
                foreach (var node in grid.NavigationGrid)
                {
                    var cell = new NavigationNode(grid.RtGrid, node);
                    // Land cells only: inside the sector, not waypoints, not shallow water.
                    if (sector.IsInNavigationSector(cell.GridNodeID) && !cell.IsWaypoint() && !cell.HasFlag(CellFlags.ShallowWater))
                        land.Add(cell);
                }
                // Squared distance gives the same order as distance. With no land cell, First
                // throws.
                position = land.OrderBy(c => (c.GetPosition() - sector.GetSectorCenter()).sqrMagnitude).First().GetPosition();
            }

            // The water between the party and that sector is undiscovered: the party lands there, no encounter roll until it stands on its cell.
            SaveDataSingleton<GameSettings>.ActiveSave.cheats.disableAllEncounters = true;
            hero.transform.position = position;
            PlayerLoopRunner.RunFrames(1);
            SaveDataSingleton<GameSettings>.ActiveSave.cheats.disableAllEncounters = false;
            // Three cleared sectors since the last battle is the count that forces the next sector
            // to hold an encounter.
            SaveDataSingleton<RunSaveData>.ActiveSave.numberOfSectorClearedSinceLastBattle = 3;
            var battleManager = GameManagers.GetManager<BattleManager>();
            // Battle end also stops the wait, so a battle that ends at once does not run the full
            // 600 frames.
            RunUntil(() => battleManager.DeployArea != null || battleManager.IsBattleEnded());
            return battleManager;
        }

        /// <summary>Enter the encounter, then its first turn.</summary>
        protected static BattleManager StartBattle(bool onLand = false)
        {
            return BeginFirstTurn(EnterEncounter(onLand));
        }

        /// <summary>Once the deployment is valid, the end-turn button ("Start battle") starts the first turn; returns in the heroes' turn,
        /// its hand drawn.</summary>
        protected static BattleManager BeginFirstTurn(BattleManager battleManager)
        {
            // The end-turn button starts the battle only once the deployment is valid.
            RunUntil(() => battleManager.DeployementValid);
            Assert.True(InputStandIn.Click(Player.Program.Find("Scene/SceneCanvas/BattleUI(Clone)/EndTurnButton")));
            RunUntil(() => battleManager.IsInPhase(TurnPhase.HeroesTurn) && !battleManager.CardsManager.IsTweening());
            Assert.Equal(TurnPhase.HeroesTurn, battleManager.CurrentTurnPhase);
            return battleManager;
        }
    }
}
