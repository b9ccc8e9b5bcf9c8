/*
 * Drives battles through the game's own managers and UI. A test starts a run from the new-run
 * popup, then either walks the main hero from sector to sector until the BattleManager reports a
 * battle, or acts on a battle directly by clicking the end-turn button, killing the monsters or
 * killing the hero. WalkToNextSector finds a screen point whose pointer ray lands on a tile of an
 * unvisited sector and selects it, so each step uses the same raycast-and-select path a player
 * uses. WalkIntoEncounter repeats that step until IsInBattle is true. The visited set passed
 * between walks lets a later walk skip sectors an earlier one already crossed, so a test that
 * keeps walking after a battle must reuse the same set.
 */
using System.Collections.Generic;
using System.Linq;
using Battle;
using EVROLIN;
using EVROLIN.Navigation;
using EVROLIN.Save;
using EVROLIN.WorldMap;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 5 (a monster encounter and its battle) and job 7 (monsters act), through the game's own battle code.</summary>
    public class BattleTests : GameTest
    {
        /// <summary>
        /// Scene path of the battle UI instance: the end-turn button and RunSummary are found under
        /// it, and its absence shows the UI was removed after a battle.
        /// </summary>
        private const string BattleUIPath = "Scene/SceneCanvas/BattleUI(Clone)";

        /// <summary>The player's walk: selects (as `select X Y` does) the nearest tile, on the party's paths, of a sector not yet visited that
        /// the camera sees, then runs frames until the party stops or a battle starts. Returns the sector the hero reached.</summary>
        private static Sector WalkToNextSector(HashSet<Sector> visited)
        {
            var hero = MainHero;
            var grid = GameManagers.WorldMap.GetComponent<NavigationGridComponentBase>();
            var worldMap = GameManagers.WorldMapComponent;
            // The hero's current sector counts as visited, so none of its tiles can be picked as a
            // target.
            visited.Add(worldMap.GetSector(hero.transform.position));
            // The flags argument lists cell flags that may be crossed, so adding
            // CellFlags.Undiscovered keeps undiscovered cells in the fill instead of stopping at
            // them.
            foreach (var cell in grid.FloodFill(hero.NavigationAnchor.CurrentCell, hero.NavigationContext.WalkableFlags | CellFlags.Undiscovered))
            {
                var screen = Camera.main.WorldToScreenPoint(cell.GetPosition());
                // A cell is skipped if it is a waypoint, if it lies in a visited sector, if the
                // camera ray through its screen point hits nothing on layer 11 within 500 units,
                // or if the ray first hits a different grid node, such as a taller tile in front
                // of it.
                if (cell.IsWaypoint() || visited.Contains(worldMap.GetSector(cell.GetPosition()))
                    || !Physics.Raycast(Camera.main.ScreenPointToRay(screen), out var hit, 500f, 1 << 11)
                    || grid.FindNodeFromPosition(hit.point + Vector3.down * 0.01f).GridNodeID != cell.GridNodeID)
                    continue;
                // Selecting the screen point and then running one frame lets the game's own input
                // handling turn the selection into a move order.
                InputStandIn.Select(new Vector2(screen.x, screen.y));
                PlayerLoopRunner.RunFrame();
                var battleManager = GameManagers.GetManager<BattleManager>();
                // Up to 1200 frames run until the hero stops or a battle begins. A battle can
                // start mid-walk, so the sector returned is wherever the hero stands then, which
                // may not be the chosen one.
                RunUntil(() => !hero.GetComponent<LocomotionComponent>().IsMoving() || battleManager.IsInBattle(), 1200);
                return worldMap.GetSector(hero.transform.position);
            }
            // Null means no reachable cell passed the checks; callers assert against it.
            return null;
        }

        /// <summary>The walk from sector to sector until an encounter starts; its "Start battle" button then starts the first turn.</summary>
        private static BattleManager WalkIntoEncounter(HashSet<Sector> visited)
        {
            var battleManager = GameManagers.GetManager<BattleManager>();
            while (!battleManager.IsInBattle())
                Assert.NotNull(WalkToNextSector(visited));
            return BeginFirstTurn(battleManager);
        }

        [Fact]
        public void WalkingIntoALandEncounterSpawnsMonstersOnItsLand()
        {
            Boot(3);
            Click("Scene/SceneCanvas/NewRunPopup(Clone)/StartButton", 30);
            var battleManager = WalkIntoEncounter(new HashSet<Sector>());

            // The hero must have stopped on a cell without shallow water, which makes this a land
            // encounter.
            Assert.False(MainHero.NavigationAnchor.CurrentCell.HasFlag(CellFlags.ShallowWater));
            var monsters = battleManager.BattleMonsters.Cast<Monster>().ToList();
            Assert.NotEmpty(monsters);
            // Example: two monsters of challenge 1 give a sum of 2, which lies inside the range.
            Assert.InRange(monsters.Sum(m => m.Challenge), 1, 3);  // the encounter's challenge range at the run's start
            // At least one monster must stand off shallow water; the others may stand in it.
            Assert.Contains(monsters, m => !m.NavigationAnchor.CurrentCell.HasFlag(CellFlags.ShallowWater));
        }

        [Fact]
        public void AWonBattleClearsItsSectorAndTheNextEncounterComesAfterTheEmptySectors()
        {
            Boot(3);
            Click("Scene/SceneCanvas/NewRunPopup(Clone)/StartButton", 30);
            var visited = new HashSet<Sector>();
            var battleManager = WalkIntoEncounter(visited);
            // Kept before the battle ends so it can be compared with the next encounter's sector.
            var battleSector = battleManager.BattleSector;
            foreach (var monster in battleManager.BattleMonsters.Cast<Monster>().ToList())
                monster.LifeComponent.ApplyDamage(new DamageContext(monster.LifeComponent.Life + monster.LifeComponent.Armor, MainHero));
            // Three frames let the win register and the loot popup appear; closing the popup with
            // CancelButton is what ends the battle.
            PlayerLoopRunner.RunFrames(3);
            Assert.True(InputStandIn.Click(Object.FindObjectsOfType<GameUI.LootPopup>().Single().transform.Find("CancelButton").gameObject));
            PlayerLoopRunner.RunFrames(2);

            var run = SaveDataSingleton<RunSaveData>.ActiveSave;
            // A win adds the sector to the cleared list and resets the count of sectors cleared
            // since the last battle to 0.
            Assert.Contains(battleSector.SectorId, run.clearedSectors);
            Assert.Equal(0, run.numberOfSectorClearedSinceLastBattle);

            // The walk goes on: the sectors open to battles pass empty (at least 1, at most 3 by the world map's data) before the next one.
            var emptySectors = 0;
            while (!battleManager.IsInBattle())
            {
                var sector = WalkToNextSector(visited);
                Assert.NotNull(sector);
                // Only battle-valid sectors reached without starting a battle are counted. The
                // walk that starts the next battle is not counted, and sectors not valid for
                // battle are passed without a check.
                if (sector.ValidForBattle && !battleManager.IsInBattle())
                {
                    // Each counted sector must already be marked cleared.
                    Assert.True(sector.IsCleared());
                    emptySectors++;
                }
            }
            Assert.InRange(emptySectors, 1, 3);
            // The next battle must take place in a different sector than the one just won.
            Assert.NotEqual(battleSector, battleManager.BattleSector);
            // Monsters may appear some frames after IsInBattle turns true, so frames run until the
            // list fills.
            RunUntil(() => battleManager.BattleMonsters.Any());
            Assert.NotEmpty(battleManager.BattleMonsters);
        }

        [Fact]
        public void WalkedIntoWolvesComeNearerOrBiteTheHeroAtEachEndTurnWithoutAnError()
        {
            // Seeded before Boot so the map generated afterwards, and its first encounter, repeat
            // on every run.
            UnityEngine.Random.InitState(17);  // the island whose first encounter on the walk is two wolves
            Boot(3);
            Click("Scene/SceneCanvas/NewRunPopup(Clone)/StartButton", 30);
            var battleManager = WalkIntoEncounter(new HashSet<Sector>());
            var wolves = battleManager.BattleMonsters.Cast<Monster>().ToList();
            Assert.Equal(new[] { "Wolf(Clone)", "Wolf(Clone)" }, wolves.Select(w => w.name));
            var hero = MainHero;
            var logManager = GameManagers.GetManager<GameUI.LogManager>();
            // Error count taken before the turns, so the check at the end shows the monsters'
            // actions logged no errors.
            int errors = logManager.ErrorCount;
            // Recomputed on every call, because both the wolves and the hero move.
            float Nearest() => wolves.Min(w => Vector3.Distance(w.transform.position, hero.transform.position));

            // The first turn the wolves charge toward the hero, the next they bite it.
            for (int turn = 0; turn < 2; turn++)
            {
                float distance = Nearest();
                int life = hero.LifeComponent.Life;
                Click(BattleUIPath + "/EndTurnButton", 600);
                // When Click returns, the monsters' phases must have finished and handed the turn
                // back to the heroes.
                Assert.Equal(TurnPhase.HeroesTurn, battleManager.CurrentTurnPhase);
                // Either outcome counts as progress: a wolf nearer than before, or the hero hurt.
                Assert.True(Nearest() < distance || hero.LifeComponent.Life < life);
            }
            Assert.Equal(errors, logManager.ErrorCount);
        }

        [Fact]
        public void EnteringAFreshSectorStartsItsEncounterAndSpawnsItsMonstersOutsideTheDeployArea()
        {
            var battleManager = EnterEncounter(onLand: true);

            Assert.True(battleManager.IsInBattle());
            Assert.NotNull(Player.Program.Find(BattleUIPath + "/EndTurnButton"));
            Assert.NotNull(battleManager.CardsManager);
            Assert.NotEmpty(battleManager.DeployArea);
            // The hero's cell belongs to the deploy area; the monsters are later checked to stand
            // outside it.
            Assert.Contains(MainHero.NavigationAnchor.CurrentCell, battleManager.DeployArea);

            // Monster positions are checked only once DeployementValid is true.
            RunUntil(() => battleManager.DeployementValid);
            var monsters = battleManager.BattleMonsters.Cast<Monster>().ToList();
            Assert.NotEmpty(monsters);
            Assert.All(monsters, m => Assert.DoesNotContain(m.NavigationAnchor.CurrentCell, battleManager.DeployArea));
        }

        [Fact]
        public void OneTurnRunsItsPhasesInOrderBleedsTheHeroAndLetsTheMonsterPlayItsPlan()
        {
            var battleManager = StartBattle(onLand: true);
            // The first hand of a fresh battle holds 7 cards.
            Assert.Equal(7, battleManager.CardsManager.GetCardsInHand().Count);
            var hero = MainHero;
            var monster = battleManager.BattleMonsters.Cast<Monster>().Single();
            var monsterCell = monster.NavigationAnchor.CurrentCell;
            int lifeBefore = hero.LifeComponent.Life, lifeAfterBleeding = 0;
            var phases = new List<TurnPhase>();
            // Records every phase entered. Life is read on entering FinalizeHeroesTurn, which
            // comes right after the hero's bleeding phase.
            battleManager.onChangeBattlePhase.AddListener((from, to) =>
            {
                phases.Add(to);
                if (to == TurnPhase.FinalizeHeroesTurn)
                    lifeAfterBleeding = hero.LifeComponent.Life;
            });

            // Bleeding as a card's modifier sets it; the hand ends the turn.
            hero.AttributesComponent.AddModifier(new GameplayAttributes.IntModifier(GlobalSettings.GameplayAttributes.bleeding, 2,
                GameplayAttributes.ValueOperation.Add, GameplayAttributes.Modifier.Target.CurrentValue, GameplayAttributes.LifeSpan.NumberOfTurns, 1, GameplayAttributes.Modifier.Category.Debuff));
            // Clicking ends the turn, and frames then run until the listener sees HeroesTurn
            // again, which is one full round.
            Assert.True(InputStandIn.Click(Player.Program.Find(BattleUIPath + "/EndTurnButton")));
            RunUntil(() => phases.LastOrDefault() == TurnPhase.HeroesTurn, 1200);

            // The list starts at ApplyHeroBleeding because the listener was added during
            // HeroesTurn; it runs through the monsters' phases and wraps back to HeroesTurn.
            Assert.Equal(new[] { TurnPhase.ApplyHeroBleeding, TurnPhase.FinalizeHeroesTurn, TurnPhase.MonstersTurn, TurnPhase.ApplyMonsterBleeding,
                TurnPhase.FinalizeMonsterTurn, TurnPhase.EndTurn, TurnPhase.BeginTurn, TurnPhase.DrawHand, TurnPhase.HeroesTurn }, phases);
            // A bleeding of 2 removes exactly 2 life during ApplyHeroBleeding.
            Assert.Equal(lifeBefore - 2, lifeAfterBleeding);
            // BattleBrain's plan: the salamander spits at the hero from the water.
            Assert.Equal(monsterCell, monster.NavigationAnchor.CurrentCell);
            Assert.True(hero.LifeComponent.Life < lifeAfterBleeding);
        }

        [Fact]
        public void ABattleIsWonWhenItsMonstersDieAndItsLootClosesIt()
        {
            var battleManager = StartBattle(onLand: true);
            var hero = MainHero;
            foreach (var monster in battleManager.BattleMonsters.Cast<Monster>().ToList())
                monster.LifeComponent.ApplyDamage(new DamageContext(monster.LifeComponent.Life + monster.LifeComponent.Armor, hero));
            PlayerLoopRunner.RunFrames(3);

            Assert.Equal(BattleManager.BattleStatus.Won, battleManager.battleStatus);
            // The count is 1 because this is the run's first battle.
            Assert.Equal(1, SaveDataSingleton<RunSaveData>.ActiveSave.numberOfBattleWon);
            var loot = Object.FindObjectsOfType<GameUI.LootPopup>().SingleOrDefault();
            Assert.NotNull(loot);

            // Closing the rewards ends the battle and goes back to exploration.
            Assert.True(InputStandIn.Click(loot.transform.Find("CancelButton").gameObject));
            PlayerLoopRunner.RunFrames(2);
            Assert.False(battleManager.IsInBattle());
            // Once the battle ends, its UI is no longer in the scene.
            Assert.Null(Player.Program.Find(BattleUIPath));
            // A won battle keeps the run save.
            Assert.NotNull(SaveDataSingleton<RunSaveData>.ActiveSave);
        }

        [Fact]
        public void ABattleIsLostWhenTheMainHeroDiesAndItsEndEndsTheRun()
        {
            var battleManager = StartBattle(onLand: true);
            MainHero.LifeComponent.Kill();
            // Three frames after the kill let the loss be detected.
            PlayerLoopRunner.RunFrames(3);

            Assert.Equal(BattleManager.BattleStatus.Lost, battleManager.battleStatus);
            // On a loss, the run summary is shown under the battle UI.
            Assert.NotNull(Player.Program.Find(BattleUIPath + "/RunSummary"));

            // The end-turn button now reads "Retry": it ends the run (end-game popup, run save gone).
            Assert.True(InputStandIn.Click(Player.Program.Find(BattleUIPath + "/EndTurnButton")));
            PlayerLoopRunner.RunFrames(2);
            Assert.False(battleManager.IsInBattle());
            Assert.NotNull(Object.FindObjectsOfType<GameUI.EndGamePopup>().SingleOrDefault());
            // Ending a lost run deletes its save.
            Assert.Null(SaveDataSingleton<RunSaveData>.ActiveSave);
        }
    }
}
