namespace CardEngine
{
    public enum CardInstanceType
    {
        PermanentCard,
        BattleCard,
        TemporaryCard,
        PreviewCard
    }
}
