/*
 * Tests the character layer on a booted game: damage drains armor before life and kills at zero
 * life, character filters accept or refuse by policy, the animation state machine follows damage
 * and death, and MoveTo walks a path while holding a reservation on its destination cell.
 * Characters come from prefabs instantiated under the world map. Armor is raised through an
 * attribute modifier rather than set directly. Each test calls Boot first, so spawning and the
 * managers work on a started scene.
 */
using System.Collections.Generic;
using System.Linq;
using AnimationFsm;
using EVROLIN;
using EVROLIN.Navigation;
using GameplayAttributes;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    public class CharacterTests : GameTest
    {
        /// <summary>
        /// Instantiates the prefab loaded from Resources under the world map's transform and
        /// returns its component of type T, which is null if the prefab has none.
        /// </summary>
        private static T Spawn<T>(string prefab) where T : Component
        {
            var go = Object.Instantiate(Resources.Load<GameObject>(prefab), GameManagers.WorldMap.transform);
            return go.GetComponent<T>();
        }

        /// <summary>
        /// Armor is an attribute, so it is raised by adding an integer modifier to the character's
        /// attributes component; the life component's Armor reflects it afterwards.
        /// </summary>
        private static void AddArmor(Character character, int armor)
        {
            character.GetComponent<AttributesComponent>().AddModifier(new IntModifier(GlobalSettings.GameplayAttributes.armor, armor));
        }

        [Fact]
        public void DamageGoesIntoArmorFirstThenLifeAndALethalHitKills()
        {
            Boot();
            var monster = Spawn<Monster>("Monsters/Wolf");
            var life = monster.LifeComponent;
            // The wolf prefab starts with 6 life, and the worked numbers below depend on it.
            Assert.Equal(6, life.Life);
            AddArmor(monster, 2);
            var lost = new List<int>();
            var died = 0;
            life.onArmorLost.AddListener(lost.Add);
            life.onDie.AddListener(() => died++);

            // 5 damage against 2 armor: the armor absorbs 2, reported once to onArmorLost, and the
            // remaining 3 come off life, 6 to 3. ApplyDamage returns the 3 life lost.
            Assert.Equal(3, life.ApplyDamage(new DamageContext(5)));
            Assert.Equal(new[] { 2 }, lost);
            Assert.Equal(0, life.Armor);
            Assert.Equal(3, life.Life);
            Assert.False(life.IsDead());

            AddArmor(monster, 4);
            // IgnoreArmor skips the 4 fresh armor: all 3 damage hit life, 3 to 0, which kills the
            // wolf once while its armor stays at 4.
            Assert.Equal(3, life.ApplyDamage(new DamageContext(3, damageType: DamageType.IgnoreArmor)));
            Assert.True(life.IsDead());
            Assert.Equal(1, died);
            Assert.Equal(4, life.Armor);
            // A dead character takes no more damage: the call returns 0, and onDie is not raised a
            // second time.
            Assert.Equal(0, life.ApplyDamage(new DamageContext(3)));
            Assert.Equal(1, died);
        }

        [Fact]
        public void CharacterFilterMatchesAndRefusesByPolicy()
        {
            Boot();
            var hero = Spawn<Hero>("Heroes/Warrior");
            var monster = Spawn<Monster>("Monsters/Wolf");

            // With the default policy a filter passes when the character fits any of its flags, so
            // a hero fits All. MatchingPolicy.All demands every flag, and ExactMatch demands the
            // filter itself, which a plain hero meets only for Hero.
            Assert.True(hero.MatchFilter(CharacterFilter.Hero));
            Assert.False(hero.MatchFilter(CharacterFilter.Monster));
            Assert.True(hero.MatchFilter(CharacterFilter.All));
            Assert.False(hero.MatchFilter(CharacterFilter.All, MatchingPolicy.All));
            Assert.False(hero.MatchFilter(CharacterFilter.All, MatchingPolicy.ExactMatch));
            Assert.True(hero.MatchFilter(CharacterFilter.Hero, MatchingPolicy.ExactMatch));

            Assert.True(monster.MatchFilter(CharacterFilter.Monster));
            Assert.False(monster.MatchFilter(CharacterFilter.Hero));
            // A monster with the fake-hero attribute passes for a hero too.
            monster.GetComponent<AttributesComponent>().AddModifier(new BoolModifier(GlobalSettings.GameplayAttributes.fakeHero, true));
            Assert.True(monster.MatchFilter(CharacterFilter.Hero));
            // Now fitting both hero and monster, the fake hero also passes the All filter under
            // the All policy.
            Assert.True(monster.MatchFilter(CharacterFilter.All, MatchingPolicy.All));
        }

        [Fact]
        public void AnimationControllerSwitchesToHitOnDamageAndToDeathForGood()
        {
            Boot();
            // A monster: a teammate hero's death autosaves the party, whose main hero is not on the map before a run starts.
            var monster = Spawn<Monster>("Monsters/Wolf");
            // The model stays inactive while its components are added and the Animancer reference
            // is assigned, so their Awake and OnEnable run only at SetActive(true), with the
            // controller already wired.
            var model = new GameObject("Model");
            model.SetActive(false);
            model.transform.SetParent(monster.transform, false);
            var animancer = model.AddComponent<Animancer.AnimancerComponent>();
            model.AddComponent<IdleState>();
            model.AddComponent<HitState>();
            model.AddComponent<DeathState>();
            var controller = model.AddComponent<AnimationStateMachineController>();
            controller.Animancer = animancer;
            var changes = new List<MacroState>();
            controller.onMacroStateChange.AddListener((go, state) => changes.Add(state));
            model.SetActive(true);
            Assert.Equal(MacroState.Idle, controller.GetCurrentMacroState());

            // One point of damage moves the controller into Hit; Kill then forces Death.
            monster.LifeComponent.ApplyDamage(new DamageContext(1));
            Assert.Equal(MacroState.Hit, controller.GetCurrentMacroState());
            monster.LifeComponent.Kill();
            Assert.Equal(MacroState.Death, controller.GetCurrentMacroState());
            // Death is final: requests for any other macro state return null, and running frames
            // does not move it out either.
            Assert.Null(controller.TrySetMacroState(MacroState.Hit));
            Assert.Null(controller.TrySetMacroState(MacroState.Idle));
            PlayerLoopRunner.RunFrames(3);
            Assert.Equal(MacroState.Death, controller.GetCurrentMacroState());
            // The listener saw exactly one change per state, the initial Idle included, so no
            // refused request was broadcast.
            Assert.Equal(new[] { MacroState.Idle, MacroState.Hit, MacroState.Death }, changes);
        }

        [Fact]
        public void MoveToWalksThePathReservingTheDestinationCellUntilArrival()
        {
            // Three boot frames, then the new-run popup's start button starts a run, so the main
            // hero stands on the map.
            Boot(3);
            InputStandIn.Click(Player.Program.Find("Scene/SceneCanvas/NewRunPopup(Clone)/StartButton"));
            PlayerLoopRunner.RunFrames(2);
            var hero = GameManagers.GetManager<CharactersManager>().GetMainHero();
            var locomotion = hero.GetComponent<LocomotionComponent>();
            var events = new List<string>();
            locomotion.onStartMoving.AddListener(_ => events.Add("start"));
            locomotion.onStopMoving.AddListener(_ => events.Add("stop"));
            locomotion.onFollowPathComplete.AddListener(_ => events.Add("complete"));

            // Already there: the one-cell path completes at once and frees its reservation.
            var start = hero.NavigationAnchor.CurrentCell;
            // Moving to its own cell gives a one-cell path: MoveTo returns 1 and completes at once
            // with only the completion event, leaving the cell unreserved.
            Assert.Equal(1, hero.MoveTo(start));
            Assert.False(start.HasFlag(CellFlags.ReservedDestination));
            Assert.Equal(new[] { "complete" }, events);
            events.Clear();

            // The last cell of a flood fill from the hero's cell, limited to 3, lies some steps
            // away, so the path has more than two cells and the destination is reserved while the
            // hero walks.
            var target = GameManagers.WorldMap.GetComponent<NavigationGridComponentBase>().FloodFill(start, CellFlags.None, 3).Last();
            Assert.True(hero.MoveTo(target) > 2);
            Assert.True(target.HasFlag(CellFlags.ReservedDestination));
            // Frames run until the hero stops, capped at 600 so a stuck walk fails the asserts
            // instead of hanging the test.
            for (int i = 0; i < 600 && locomotion.IsMoving(); i++)
                PlayerLoopRunner.RunFrame();
            Assert.Equal(target.GridNodeID, hero.NavigationAnchor.CurrentCell.GridNodeID);
            Assert.False(target.HasFlag(CellFlags.ReservedDestination));
            Assert.Equal(new[] { "start", "stop", "complete" }, events);
        }
    }
}
