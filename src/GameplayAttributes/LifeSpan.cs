namespace GameplayAttributes
{
    // How long a modifier lasts.
    public enum LifeSpan
    {
        Permanent,
        NumberOfTurns,
        /// <summary>
        /// Turn is an alias of NumberOfTurns, so a check against either name matches both.
        /// </summary>
        Turn = NumberOfTurns,
        NumberOfBattles,
    }
}
