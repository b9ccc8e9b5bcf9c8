/*
 * Holds the per-use state of one card effect: the card, its user, the weapon and weapon filter,
 * the battle manager it runs under, and running damage totals. Initialize sets all of it at the
 * start of a use and empties the damage and variable collections, so an instance initialized again
 * carries nothing over. Effects feed AddBaseDamage and AddTargetDamage while they run, and
 * expression contexts read the totals back through TotalBaseDamageApplied and GetTargetDamage.
 * Subclasses supply the blackboard lookups.
 */
using System;
using System.Collections.Generic;
using CardEngine.Debugging;
using ExpressionEngine;
using EVROLIN;
using EVROLIN.Navigation;
using Battle;
using UnityEngine;
using UnityEngine.Localization;

namespace CardEngine.CardEffect
{
    public abstract class CardEffectContextBase
    {
        private BattleManagerBase battleManager;
        private IWeapon weapon;
        private CardInstance cardInstance;
        private ICharacter cardUser;
        private HeroWeapon.CategoryFlags weaponFilter;
        public int totalBaseDamageApplied;
        /// <summary>
        /// Damage per target character. It is created on the first AddTargetDamage, not here, so it
        /// stays null until some target takes damage.
        /// </summary>
        private Dictionary<ICharacter, int> totalTargetDamageApplied;

        /// <summary>
        /// Looked up as a component on the battle manager at every access, with no caching. It is
        /// null when no battle manager is set.
        /// </summary>
        public DamagePropagationManagerBase DamagePropagationManager =>
            BattleManager != null ? BattleManager.GetComponent<DamagePropagationManagerBase>() : null;

        /// <summary>
        /// The setter replaces the dictionary outright. Initialize clears whatever dictionary is
        /// current in place, so a dictionary assigned from elsewhere is emptied there too.
        /// </summary>
        public Dictionary<ICharacter, int> TotalTargetDamageApplied
        {
            get => totalTargetDamageApplied;
            set => totalTargetDamageApplied = value;
        }

        /// <summary>
        /// Names visible to expressions, each mapped to an AdditionalVariablesHolder that wraps the
        /// value with its declared type.
        /// </summary>
        private Dictionary<string, IAdditionalVariableInfo> additionalExpressionVariables =
            new Dictionary<string, IAdditionalVariableInfo>();

        public IWeapon Weapon => weapon;
        public BattleManagerBase BattleManager => battleManager;
        public ICharacter CardUser => cardUser;
        public CardsManagerBase CardsManager => battleManager != null ? battleManager.CardsManagerBase : null;
        public HeroWeapon.CategoryFlags WeaponFilter => weaponFilter;
        public CardInstance CardInstance => cardInstance;
        public CardDescriptor CardDescriptor => cardInstance != null ? cardInstance.CardDescriptor : null;
        public CardEffectDebugContext DebugContext => debugContext;


        public int TotalBaseDamageApplied => totalBaseDamageApplied;

        CardEffectDebugContext debugContext;
        protected bool primaryTargetContext;

        public bool PrimaryTargetContext => primaryTargetContext;

        public bool EarlyReturn { get; set; }

        public Dictionary<string, IAdditionalVariableInfo> AdditionalExpressionVariables =>
            additionalExpressionVariables;

        public void SetCardUser(ICharacter cardUser)
        {
            this.cardUser = cardUser;
        }

        public void SetWeaponUsed(IWeapon weapon, HeroWeapon.CategoryFlags weaponFilter)
        {
            this.weapon = weapon;
            this.weaponFilter = weaponFilter;
        }


        /// <summary>
        /// Collections are cleared rather than reallocated, so a reference handed out earlier, such
        /// as AdditionalExpressionVariables, still points at the now-empty collection. The debug
        /// context is dropped and must be set again after each Initialize.
        /// </summary>
        protected virtual void Initialize(CardInstance cardInstance, BattleManagerBase battleManager, ICharacter cardUser,
            HeroWeapon.CategoryFlags weaponFilter,
            IWeapon weapon)
        {
            this.cardUser = cardUser;
            this.weaponFilter = weaponFilter;
            this.battleManager = battleManager;
            this.weapon = weapon;
            this.cardInstance = cardInstance;
            primaryTargetContext = true;
            totalBaseDamageApplied = 0;
            debugContext = null;
            totalTargetDamageApplied?.Clear();
            additionalExpressionVariables.Clear();
            EarlyReturn = false;
        }

        /// <summary>
        /// Records typeof(T), the static type at the call site, not the runtime type. Passing a
        /// value held as an interface records the interface.
        /// </summary>
        public void AddAdditionalExpressionVariables<T>(string name, T variable) where T : IAdditionalVariableInfo
        {
            AddAdditionalExpressionVariables(name, typeof(T), variable);
        }

        /// <summary>
        /// Both branches wrap the value in a new holder, so a second call with the same name
        /// replaces the entry instead of failing.
        /// </summary>
        public void AddAdditionalExpressionVariables(string name, Type type, IAdditionalVariableInfo variable)
        {
            if (!additionalExpressionVariables.ContainsKey(name))
            {
                additionalExpressionVariables.Add(name, new AdditionalVariablesHolder(type, variable));
            }
            else
            {
                additionalExpressionVariables[name] = new AdditionalVariablesHolder(type, variable);
            }
        }

        /// <summary>
        /// Does nothing when the name is absent.
        /// </summary>
        public void RemoveAdditionalExpressionVariables(string name)
        {
            if (additionalExpressionVariables.ContainsKey(name))
            {
                additionalExpressionVariables.Remove(name);
            }
        }

        /// <summary>
        /// Clears only the weapon. Overrides can drop more.
        /// </summary>
        public virtual void CleanForMetadataProvider()
        {
            weapon = null;
        }

        public void AddBaseDamage(int damage)
        {
            totalBaseDamageApplied += damage;
        }

        /// <summary>
        /// TryAdd stores the first amount for a target, and later calls add to it. Example: adding
        /// 5 and then 3 for the same target leaves 8.
        /// </summary>
        public void AddTargetDamage( ICharacter target,int damage)
        {
            if ( (TotalTargetDamageApplied ??= new Dictionary<ICharacter, int>()).TryAdd(target, damage))
                return;
            TotalTargetDamageApplied[target] += damage;
        }

        public void SetDebugContext(CardEffectDebugContext debugContext)
        {
            this.debugContext = debugContext;
        }

        /// <summary>
        /// A target with no record logs an error and reads as 0, the same as a target recorded with
        /// 0 damage.
        /// </summary>
        public int GetTargetDamage(ICharacter target)
        {
            if (TotalTargetDamageApplied == null || !TotalTargetDamageApplied.ContainsKey(target))
            {
                Debug.LogError("Invalid target");
                return 0;
            }

            return TotalTargetDamageApplied[target];
        }

        /// <summary>
        /// The expression contexts' BlackBoardValue and TargetBlackBoardValue call these.
        /// </summary>
        public abstract float GetValueFromBlackBoard(string valueName);
        public abstract float GetValueFromTargetBlackBoard(Target target, string valueName);
    }
}
