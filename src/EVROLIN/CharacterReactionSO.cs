/*
 * Defines a serializable reaction that pairs a trigger event and a battle phase with a monster
 * card action. Also defines an asset that holds character-triggered card effects and contributes
 * its help entry to a collection.
 */
using UnityEngine;
using Animancer;
using System;
using GameUI;
using CardEngine;
using EVROLIN.GameUI;

namespace EVROLIN
{
    [Serializable]
    public class CharacterReaction
    {

        /// <summary>
        /// Events that can trigger a reaction
        /// </summary>
        public enum Trigger
        {
            None,
            BeginOfCharacterPhase,
            EndOfCharacterPhase,
            TakeDamage,
            MonsterMove,
            Die,
            BeginNewBattlePhase,
        }

        public enum ReactionPhase
        {
            AnyPhase,
            HeroesPhase,
            EnemiesPhase,
        }

        public bool showInCharacterStatPanel;
        public Trigger trigger;
        public ReactionPhase reactionPhase;
        /// <summary>
        /// The card descriptor run when the trigger fires during the chosen phase.
        /// </summary>
        public MonsterCardDescriptor action;
    }

    [CreateAssetMenu(fileName = "CharacterReaction", menuName = "Shining Legacy/Character Reactions")]
    public class CharacterReactionSO : ScriptableObject, IHelpDataProvider
    {
        [SerializeField] private HelpData helpData;
        public CardEngine.CardEffect.CharacterTriggeredEffects triggeredEffects;

        public void CollectHelpData(HelpDataCollection helpDatas)
        {
            // Adds nothing when no help asset is assigned, so collections only gather configured
            // entries.
            if(helpData)
                helpDatas.Add(helpData);
        }
    }
}
