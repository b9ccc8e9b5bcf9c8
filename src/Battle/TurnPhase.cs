namespace Battle
{
    // The phases of a battle turn, in play order; the value indexes BattleManager's battle tasks.
    public enum TurnPhase
    {
        Invalid = -1,
        BeginTurn = 0,
        DrawHand,
        HeroesTurn,
        ApplyHeroBleeding,
        FinalizeHeroesTurn,
        MonstersTurn,
        ApplyMonsterBleeding,
        FinalizeMonsterTurn,
        EndTurn,
    }
}
