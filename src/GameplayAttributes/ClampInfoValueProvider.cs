namespace GameplayAttributes
{
    // Where a clamp bound comes from.
    public enum ClampInfoValueProvider
    {
        Value,
        BaseValue,
        OtherAttributeCurrentValue,
        OtherAttributeBaseValue,
    }
}
