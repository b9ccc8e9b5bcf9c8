using System.Linq;
using Battle;
using EVROLIN;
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
        private const string BattleUIPath = "Scene/SceneCanvas/BattleUI(Clone)";

        /// <summary>Boot, set sail, then the party walks into a fresh sector that must hold an encounter (the forced-encounter count
        /// of the run is reached): the world map's locus update starts the battle there. Returns once the deployment is prepared.</summary>
        private static BattleManager EnterEncounter()
        {
            Boot(3);
            InputStandIn.Click(Player.Program.Find("Scene/SceneCanvas/NewRunPopup(Clone)/StartButton"));
            PlayerLoopRunner.RunFrames(30);
            var hero = GameManagers.GetManager<CharactersManager>().GetMainHero();
            Assert.NotNull(hero);
            var sector = Object.FindObjectsOfType<Sector>().First(s => s.ValidForBattle && !s.IsCleared() && s.gameObject.activeInHierarchy);

            // The step into the sector: no encounter roll until the hero stands on its new cell.
            SaveDataSingleton<GameSettings>.ActiveSave.cheats.disableAllEncounters = true;
            hero.transform.position = sector.GetSectorCenter();
            PlayerLoopRunner.RunFrames(1);
            SaveDataSingleton<GameSettings>.ActiveSave.cheats.disableAllEncounters = false;
            SaveDataSingleton<RunSaveData>.ActiveSave.numberOfSectorClearedSinceLastBattle = 3;
            var battleManager = GameManagers.GetManager<BattleManager>();
            RunUntil(() => battleManager.DeployArea != null || battleManager.IsBattleEnded());
            return battleManager;
        }

        private static void RunUntil(System.Func<bool> condition, int maxFrames = 300)
        {
            for (int i = 0; i < maxFrames && !condition(); i++)
                PlayerLoopRunner.RunFrame();
        }

        [Fact]
        public void EnteringAFreshSectorStartsItsEncounterAndOpensTheBattleUI()
        {
            var battleManager = EnterEncounter();

            Assert.True(battleManager.IsInBattle());
            Assert.NotNull(Player.Program.Find(BattleUIPath + "/EndTurnButton"));
            Assert.NotNull(battleManager.CardsManager);
            Assert.NotEmpty(battleManager.DeployArea);
            Assert.Contains(GameManagers.GetManager<CharactersManager>().GetMainHero().NavigationAnchor.CurrentCell, battleManager.DeployArea);
        }

        [Fact]
        public void ABattleWithoutLivingMonstersIsWonAndItsLootClosesIt()
        {
            var battleManager = EnterEncounter();
            battleManager.KillAllMonsters();
            PlayerLoopRunner.RunFrames(3);

            Assert.Equal(BattleManager.BattleStatus.Won, battleManager.battleStatus);
            Assert.Equal(1, SaveDataSingleton<RunSaveData>.ActiveSave.numberOfBattleWon);
            var loot = Object.FindObjectsOfType<GameUI.LootPopup>().SingleOrDefault();
            Assert.NotNull(loot);

            // Closing the rewards ends the battle and goes back to exploration.
            Assert.True(InputStandIn.Click(loot.transform.Find("CancelButton").gameObject));
            PlayerLoopRunner.RunFrames(2);
            Assert.False(battleManager.IsInBattle());
            Assert.Null(Player.Program.Find(BattleUIPath));
            Assert.NotNull(SaveDataSingleton<RunSaveData>.ActiveSave);
        }

        [Fact]
        public void ABattleIsLostWhenTheMainHeroDiesAndItsEndEndsTheRun()
        {
            var battleManager = EnterEncounter();
            GameManagers.GetManager<CharactersManager>().GetMainHero().LifeComponent.Kill();
            PlayerLoopRunner.RunFrames(3);

            Assert.Equal(BattleManager.BattleStatus.Lost, battleManager.battleStatus);
            Assert.NotNull(Player.Program.Find(BattleUIPath + "/RunSummary"));

            // The end-turn button now reads "Retry": it ends the run (end-game popup, run save gone).
            Assert.True(InputStandIn.Click(Player.Program.Find(BattleUIPath + "/EndTurnButton")));
            PlayerLoopRunner.RunFrames(2);
            Assert.False(battleManager.IsInBattle());
            Assert.NotNull(Object.FindObjectsOfType<GameUI.EndGamePopup>().SingleOrDefault());
            Assert.Null(SaveDataSingleton<RunSaveData>.ActiveSave);
        }
    }
}
