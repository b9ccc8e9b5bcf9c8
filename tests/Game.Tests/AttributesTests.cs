/*
 * Tests the gameplay attribute system on new copies of the Sword weapon prefab: modifiers with
 * fixed or expression values, value operations and clamping, conditions, and lifespans tied to
 * battle ends. Each test instantiates its own sword, reads its attributes component and expects
 * weapon damage to start at 2. The constructor subscribes to logged messages and collects the
 * errors that mention expressions, so tests can assert that valid expressions log none and each
 * bad one logs one. Expressions are read from JSON and evaluated against a context that an
 * allocator builds from a weapon card effect context.
 */
using System.Collections.Generic;
using System.Linq;
using Battle;
using CardEngine;
using CardEngine.CardEffect;
using EVROLIN;
using ExpressionEngine;
using GameplayAttributes;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 8: attributes, modifiers, conditions and expressions, on the shipped weapon prefab and attribute data.</summary>
    public class AttributesTests : GameTest
    {
        /// <summary>
        /// Filled by OnLog; xUnit creates a new class instance for each test, so every test starts
        /// with an empty list.
        /// </summary>
        private readonly List<string> errors = new();

        public AttributesTests()
        {
            // Removed again in Dispose, so the handler of a finished test stops receiving messages
            // logged by later tests.
            Debug.MessageLogged += OnLog;
        }

        public override void Dispose()
        {
            Debug.MessageLogged -= OnLog;
            base.Dispose();
        }

        private void OnLog(string message, string stack, LogType type)
        {
            // "xpression" leaves out the first letter so it matches both "Expression" and
            // "expression"; only errors are counted, not warnings.
            if (type == LogType.Error && message.Contains("xpression"))
                errors.Add(message);
        }

        /// <summary>
        /// Instantiates a new copy on each call, so every test works on its own sword and its own
        /// attributes component.
        /// </summary>
        private static HeroWeapon Sword() => Object.Instantiate(Resources.Load<GameObject>("Weapons/Sword")).GetComponent<HeroWeapon>();

        /// <summary>
        /// The same attribute instance is used both to build modifiers and to read values back, so
        /// they refer to one attribute.
        /// </summary>
        private static IntAttribute WeaponDamage => GlobalSettings.GameplayAttributes.weaponDamage;

        [Fact]
        public void CardModifierWithExpressionChangesTheWeaponAttributesAsACardAppliesIt()
        {
            var sword = Sword();
            Assert.Equal(2, sword.GetDamage());
            var effectContext = CardEffectContext.CreateWeaponContext(sword, null, null);

            // A card's modifier whose value is an expression over the card's weapon, as ApplyWeaponAttributeModifier evaluates and adds it.
            var modifier = JsonUtility.FromJson<SerializedModifierWithExpression<CardTargetExpressionContext>>(@"{
                ""attribute"": {""$asset"": ""Attributes/weaponMagicDamage""},
                ""modifier"": {""$type"": ""GameplayAttributes.IntModifier"", ""attribute"": {""$asset"": ""Attributes/weaponMagicDamage""},
                    ""operation"": ""Add"", ""target"": ""CurrentValue"", ""lifeSpanType"": ""Permanent"", ""lifeSpan"": 1, ""category"": ""Neutral""},
                ""useExpression"": true,
                ""value"": {""$type"": ""ExpressionEngine.IntExpression`1[[CardEngine.CardEffect.CardTargetExpressionContext, Game]], Game"", ""expression"": ""Weapon.weaponDamage * 2 + 1""}
            }");
            // The allocator builds the context the expression reads Weapon from; with the sword's
            // damage 2, Weapon.weaponDamage * 2 + 1 gives 5, the amount the modifier adds.
            var evaluated = modifier.Evaluate(() => new CardTargetExpressionContext(effectContext, Target.nullTarget));
            sword.AttributesComponent.AddModifier(evaluated);

            // Magic damage starts at 0 and the modifier targets CurrentValue, so the current value
            // becomes 5 while the base value stays 0.
            Assert.Equal(5, sword.GetMagicDamage());
            Assert.Equal(0, sword.GetBaseMagicDamage());
            Assert.Empty(errors);
        }

        [Fact]
        public void DamageExpressionReadsContextMembersAttributesAndBlackBoardAndReportsAMalformedOne()
        {
            var sword = Sword();
            var effectContext = CardEffectContext.CreateWeaponContext(sword, null, null);
            effectContext.AddValueToBlackBoard("combo", 3);
            ContextAllocator<CardEffectExpressionContext> allocator = () => new CardEffectExpressionContext(effectContext);

            var damage = JsonUtility.FromJson<IntExpression<CardEffectExpressionContext>>(@"{""expression"": ""Weapon.weaponDamage * 2 + BlackBoardValue('combo') - (Weapon.ignoreArmor ? 10 : 0)""}");
            // 2 * 2 + combo 3 - 0 = 7, which holds only if ignoreArmor reads false on this sword.
            Assert.Equal(7, damage.Evaluate(allocator));
            Assert.Empty(errors);

            var malformed = JsonUtility.FromJson<IntExpression<CardEffectExpressionContext>>(@"{""expression"": ""Weapon.weaponDamage * (2""}");
            // The unclosed parenthesis makes evaluation return 0 and log an error instead of
            // throwing.
            Assert.Equal(0, malformed.Evaluate(allocator));
            var unknown = JsonUtility.FromJson<IntExpression<CardEffectExpressionContext>>(@"{""expression"": ""Weapon.noSuchAttribute + 1""}");
            Assert.Equal(0, unknown.Evaluate(allocator));
            // One error from the malformed expression and one from the unknown attribute; the
            // valid expression logged none.
            Assert.Equal(2, errors.Count);

            // A constant expression, as card effects build their defaults.
            Assert.True(new IntExpression<CardEffectExpressionContext>(4).TryEvaluateConst(out var constant));
            Assert.Equal(4, constant);
        }

        [Fact]
        public void EachValueOperationChangesTheAttributeClampedAfterEachModifier()
        {
            var attributes = Sword().AttributesComponent;
            IReadOnlyAttributesComponent read = attributes;

            // Each call adds one modifier and checks the current value right away, so each
            // assertion sees the running result of the chain so far.
            void Add(int value, ValueOperation operation, int expected, Modifier.Target target = Modifier.Target.CurrentValue)
            {
                attributes.AddModifier(new IntModifier(WeaponDamage, value, operation, target));
                Assert.Equal(expected, read.GetCurrentValue(WeaponDamage));
            }

            Add(10, ValueOperation.Substract, 0);                   // 2 - 10 clamped to the minimum 0 at once...
            Add(3, ValueOperation.Add, 3);                          // ...so the next modifier starts from 0
            Add(100, ValueOperation.AddPercentageOfBaseValue, 5);   // + 100% of the base value 2
            Add(7, ValueOperation.Set, 7);
            // The expected values are the base value plus this modifier's 1: 2 + 1 = 3 here, and 6
            // + 1 = 7 once the base becomes 6 below; the handle is kept so it can be removed.
            var toBase = attributes.AddModifier(new IntModifier(WeaponDamage, 1, ValueOperation.SetToBaseValue));
            Assert.Equal(3, read.GetCurrentValue(WeaponDamage));

            Add(4, ValueOperation.Add, 7, Modifier.Target.BaseValue); // base 6: the current chain is recomputed from it
            Assert.Equal(6, read.GetBaseValue(WeaponDamage));
            // Without the SetToBaseValue modifier, the chain from base 6 runs 6 - 10 clamped to 0,
            // then + 3 = 3, then + 100% of 6 = 9, then Set 7 = 7.
            attributes.RemoveModifier(toBase);
            Assert.Equal(7, read.GetCurrentValue(WeaponDamage));
        }

        [Fact]
        public void EndValueClampLetsTheChainGoBelowTheMinimum()
        {
            var attribute = ScriptableObject.CreateInstance<IntAttribute>();
            attribute.name = "endClamped";
            attribute.autoCreate = true;
            attribute.defaultValue = 2;
            attribute.baseValueCampConfig = new ValueAttribute<int>.ClampConfig();
            // minValue keeps its default, which these asserts treat as 0; only the result of the
            // whole chain is clamped, to at most 4.
            attribute.currentValueClampConfig = new ValueAttribute<int>.ClampConfig { hasMinValue = ClampPolicy.ClampEndValue, hasMaxValue = ClampPolicy.ClampEndValue, maxValue = 4 };
            var attributes = Sword().AttributesComponent;

            attributes.AddModifier(new IntModifier(attribute, 10, ValueOperation.Substract));
            Assert.Equal(0, attributes.GetCurrentValue(attribute));
            attributes.AddModifier(new IntModifier(attribute, 9, ValueOperation.Add));
            Assert.Equal(1, attributes.GetCurrentValue(attribute));    // 2 - 10 + 9, not 0 + 9 clamped to 4
        }

        [Fact]
        public void ConditionsOnAttributesFollowTheModifiers()
        {
            var attributes = Sword().AttributesComponent;
            // True at the start because weapon damage is 2 and ignoreArmor is false.
            var byExpression = JsonUtility.FromJson<SerializedCondition>(@"{""useExpression"": true, ""expression"": {""expression"": ""AttributesComponent.weaponDamage >= 2 && !AttributesComponent.ignoreArmor""}}");
            // Compares the current weapon damage with its base value; false at the start because
            // both are 2.
            var byCondition = JsonUtility.FromJson<SerializedCondition>(@"{""attribute"": {""$asset"": ""Attributes/weaponDamage""},
                ""condition"": {""$type"": ""GameplayAttributes.IntCondition"", ""attribute"": {""$asset"": ""Attributes/weaponDamage""}, ""condition"": ""StrictlyInferiorThanBaseValue""}}");

            Assert.True(byExpression.IsTrue(attributes));
            Assert.False(byCondition.IsTrue(attributes));
            // The attributes an expression reads are listed, so weaponDamage appears here.
            Assert.Contains(WeaponDamage, byExpression.Attributes);

            // Current 1 against base 2: the expression's >= 2 now fails, and the strictly-lower
            // condition now holds.
            attributes.AddModifier(new IntModifier(WeaponDamage, 1, ValueOperation.Substract));
            Assert.False(byExpression.IsTrue(attributes));
            Assert.True(byCondition.IsTrue(attributes));
            Assert.Empty(errors);
        }

        [Fact]
        public void ModifiersExpireWithTheBattlesOfTheBattleManager()
        {
            Boot();
            var battleManager = GameManagers.GetManager<BattleManager>();
            var attributes = Sword().AttributesComponent;
            PlayerLoopRunner.RunFrames(1);
            IReadOnlyAttributesComponent read = attributes;

            // Lifespans of 3 turns and 2 battles; the third modifier has no lifespan given and
            // survives both battle ends below.
            attributes.AddModifier(new IntModifier(WeaponDamage, 1, ValueOperation.Add, Modifier.Target.CurrentValue, LifeSpan.NumberOfTurns, 3));
            attributes.AddModifier(new IntModifier(WeaponDamage, 10, ValueOperation.Add, Modifier.Target.CurrentValue, LifeSpan.NumberOfBattles, 2));
            attributes.AddModifier(new IntModifier(WeaponDamage, 100, ValueOperation.Add));
            // 2 + 1 + 10 + 100 = 113.
            Assert.Equal(113, read.GetCurrentValue(WeaponDamage));

            battleManager.onBattleStop.Invoke();    // turn modifiers end with the battle, battle modifiers count down
            Assert.Equal(112, read.GetCurrentValue(WeaponDamage));
            battleManager.onBattleStop.Invoke();
            // The second end uses up the 2-battle lifespan, so 112 - 10 = 102, the base 2 plus the
            // permanent 100.
            Assert.Equal(102, read.GetCurrentValue(WeaponDamage));
        }
    }
}
