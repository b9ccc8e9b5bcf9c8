/*
 * Phase that applies bleeding, one character at a time, to each character matching the filter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Battle;
using Cysharp.Threading.Tasks;
using EVROLIN;

namespace Battle
{
    // Tarea que aplica el sangrado
    public class BattleTaskApplyBleeding : BattleTask
    {
        /// <summary>
        /// Decides which characters bleed in this phase; it is fixed at construction.
        /// </summary>
        private readonly CharacterFilter filter;
        
        public BattleTaskApplyBleeding(TurnPhase turnPhase, BattleManager battleManager, CharacterFilter filter) : base(turnPhase, battleManager)
        {
            this.filter = filter;
        }

        protected override async UniTask Task(CancellationToken cancellationToken)
        {
            // hard copy
            List<Character> characters = new (BattleManager.CharactersManager.Characters);
            foreach (Character character in characters)
            {
                if (character.MatchFilter(filter, MatchingPolicy.Any))
                {
                    // Awaited per character, so each character's bleeding finishes before the next
                    // one starts. The copy above keeps the loop unaffected if the characters
                    // collection changes meanwhile.
                    await character.ApplyBleeding(cancellationToken);
                }
            }
        }
    }
}
