namespace GameplayAttributes
{
    // Why an attribute value changed; the feedback component reads (1 << reason) as a flag.
    public enum ChangeReason
    {
        /// <summary>
        /// Keep every value below 32: C# masks an int shift count, so 1 &lt;&lt; 32 equals 1.
        /// </summary>
        Invalid = 0,
        Default = Invalid,
        ModifierAdded = 1,
        ModifierRemoved = 2,
        NewBattle = 3,
        NewTurn = 4,
        ModifierCleared = 5,
        LoadFromSaveData = 6,
        SilentModifier = 7,
        NoVisuals = 8,
    }
}
