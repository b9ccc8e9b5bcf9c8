/*
 * Exposes challenge inputs to the expression engine on top of the battle attributes: the sector's
 * distance from shore, the days spent on the island, and the battles won today and in total. The
 * three counters come from the active run save. When no save is active they keep their default of
 * 0.
 */
using GameplayAttributes;
using EVROLIN.Save;

namespace EVROLIN.WorldMap
{
    public class ChallengeExpressionContext : ExpressionEngine.ContextWithBattleAttributes
    {
        public ChallengeExpressionContext(IAttributesComponent battleAttributes, Sector sector) : base(battleAttributes)
        {
            DistanceFromShore = sector.GetDistanceFromShore();

            if (SaveDataSingleton<RunSaveData>.ActiveSave != null)
            {
                DaysOnTheIsland = SaveDataSingleton<RunSaveData>.ActiveSave.numberOfDaysSpentOnTheIsland;
                NumberOfBattleWonToday = SaveDataSingleton<RunSaveData>.ActiveSave.numberOfBattleWonToday;
                NumberOfBattleWon = SaveDataSingleton<RunSaveData>.ActiveSave.numberOfBattleWon;
            }
        }

        public int DistanceFromShore { get; private set; }
        public int DaysOnTheIsland { get; private set; }
        public int NumberOfBattleWonToday { get; private set; }
        public int NumberOfBattleWon { get; private set; }
    }
}
