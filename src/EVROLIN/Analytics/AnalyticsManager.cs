/*
 * Writes the game events it is told about as log lines tagged "[Analytics]". Battle lines share a
 * running battle number, and the card and team lines add a name or a size to each line.
 */
using CardEngine;
using EVROLIN.WorldMap;
using UnityEngine;

namespace EVROLIN.Analytics
{
    /// <summary>Records the events of the game it is given (battles, cards, team) in the log; nothing is sent anywhere.</summary>
    public class AnalyticsManager : MonoBehaviour
    {
        /// <summary>
        /// Counts the battles started; the end line reuses it, so a battle's start and end lines
        /// carry the same number.
        /// </summary>
        private int battleCount;

        public void RecordBattleStart(MonstersEncounter encounter)
        {
            battleCount++;
            // A null encounter logs monsters=0.
            Record($"battle_start #{battleCount} monsters={encounter?.SpawnedMonsters.Count ?? 0}");
        }

        public void RecordBattleEnd(bool won, MonstersEncounter encounter)
        {
            Record($"battle_end #{battleCount} result={(won ? "won" : "lost")}");
        }

        public void RecordCardAdded(CardInstance card) => Record($"card_added {CardName(card)}");

        public void RecordCardRemoved(CardInstance card) => Record($"card_removed {CardName(card)}");

        public void RecordCardUpgraded(CardInstance card) => Record($"card_upgraded {CardName(card)}");

        public void RecordTeamUpdate()
        {
            var charactersManager = GameManagers.TryGetManager<CharactersManager>();
            // Without a characters manager, the line reports size=0.
            Record($"team_update size={(charactersManager != null ? charactersManager.GetGroupSize() : 0)}");
        }

        /// <summary>
        /// A null card or a card without a descriptor is logged as "none".
        /// </summary>
        private static string CardName(CardInstance card) => card != null && card.CardDescriptor != null ? card.CardDescriptor.name : "none";

        private static void Record(string analyticsEvent) => Debug.Log($"[Analytics] {analyticsEvent}");
    }
}
