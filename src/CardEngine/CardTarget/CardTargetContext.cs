/*
 * Pooled targeting context built for a hero card, for a monster action, or from an existing card
 * effect context. Each Create method takes an instance from a static pool, runs Initialize to
 * overwrite the state left by its previous use, and returns it. ReleaseContext puts it back in the
 * pool. Contexts built from an effect context keep a reference to it for blackboard lookups and
 * copy its damage totals. Hero and monster contexts have no effect context, so blackboard queries
 * on them throw NotImplementedException.
 */
using System.Collections.Generic;
using CardEngine.CardEffect;
using CardEngine.CardUser;
using EVROLIN;

namespace CardEngine.CardTarget
{
    //====================================================================================================================
    public class CardTargetContext : CardEffectContextBase
    {
        /// <summary>
        /// Private, so instances only come from RetrieveFromPool.
        /// </summary>
        private CardTargetContext()
        {  
        }

        public static CardTargetContext CreateHeroContext(CardInstance cardInstance, ICharacter cardUser, CardUserBase cardUserInfo, Battle.BattleManagerBase battleManager, IReadOnlyList<ICharacter> allowedTargets)
        {
            CardTargetContext context = RetrieveFromPool();
            context.Initialize(cardInstance, cardUser, cardUserInfo.GetWeaponFilter(), cardUserInfo.GetWeaponUsed(cardUser), battleManager, allowedTargets, null);

            return context;
        }

        public static CardTargetContext CreateMonsterContext(ICharacter cardUser, CardUserBase cardUserInfo, Battle.BattleManagerBase battleManager)
        {
            CardTargetContext context = RetrieveFromPool();
            // Monster contexts have no card instance and no allowed-target list.
            context.Initialize(null, cardUser, cardUserInfo.GetWeaponFilter(), cardUserInfo.GetWeaponUsed(cardUser), battleManager, null, null);

            return context;
        }

        public static CardTargetContext CreateFromCardEffectContext(CardEffectContext cardEffectContext)
        {
            CardTargetContext context = RetrieveFromPool();
            context.Initialize(cardEffectContext.CardInstance, cardEffectContext.CardUser, cardEffectContext.WeaponFilter, cardEffectContext.Weapon, cardEffectContext.BattleManager, null, cardEffectContext);
            // Initialize sets primaryTargetContext to true, so these copies must come after it to
            // keep the effect context's values.
            context.primaryTargetContext = cardEffectContext.PrimaryTargetContext;
            context.totalBaseDamageApplied = cardEffectContext.TotalBaseDamageApplied;
            // A pooled context may already own a dictionary from an earlier use, and it is
            // refilled in place instead of allocating a new one. The dictionary stays null when
            // the source has no totals and none was allocated before.
            if (context.totalTargetDamageApplied == null)
            {
                if (cardEffectContext.TotalTargetDamageApplied != null)
                {
                    context.totalTargetDamageApplied = new Dictionary<ICharacter, int>((IDictionary<ICharacter, int>)cardEffectContext.TotalTargetDamageApplied);
                }
            }
            else
            {
                context.totalTargetDamageApplied.Clear();
                if (cardEffectContext.TotalTargetDamageApplied != null)
                {
                    foreach (KeyValuePair<ICharacter, int> entry in cardEffectContext.TotalTargetDamageApplied)
                    {
                        context.totalTargetDamageApplied.Add(entry.Key, entry.Value);
                    }
                }
            }

            return context;
        }

        public static void ReleaseContext(CardTargetContext context)
        {
            // Dropping the effect context here stops the pooled instance from holding on to it.
            // The other fields stay until Initialize overwrites them on the next retrieval.
            context.effectContext = null;
            contextsPool.Add(context);
        }

        private static CardTargetContext RetrieveFromPool()
        {
            if (contextsPool.Count > 0)
            {
                // Takes the most recently released context. The pool has no size limit, and a new
                // instance is created when it is empty.
                return contextsPool.PopLast();
            }
            else
            {
                return new CardTargetContext();
            }
        }

        private void Initialize(CardInstance cardInstance, ICharacter cardUser, HeroWeapon.CategoryFlags weaponFilter, IWeapon weapon, Battle.BattleManagerBase battleManager, IReadOnlyList<ICharacter> allowedTargets, CardEffectContext effectContext)
        {
            base.Initialize(cardInstance, battleManager, cardUser, weaponFilter, weapon);

            this.allowedTargets = allowedTargets;
            this.effectContext = effectContext;
            this.primaryTargetContext = true;

            totalTargetDamageApplied?.Clear();
        }

        public override float GetValueFromBlackBoard(string valueName)
        {
            if (effectContext != null)
            {
                return effectContext.GetValueFromBlackBoard(valueName);
            }
            else
            {
                throw new System.NotImplementedException();
            }
        }
        public override float GetValueFromTargetBlackBoard(Target target, string valueName)
        {
            if (effectContext != null)
            {
                return effectContext.GetValueFromTargetBlackBoard(target, valueName);
            }
            else
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Static, so released contexts are reused across every caller of the Create methods.
        /// </summary>
        private static readonly List<CardTargetContext> contextsPool = new List<CardTargetContext>();
        public IReadOnlyList<ICharacter> allowedTargets;
        private Dictionary<ICharacter, int> totalTargetDamageApplied;
        private CardEffectContext effectContext;
    }
}
