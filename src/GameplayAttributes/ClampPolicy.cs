namespace GameplayAttributes
{
    // When a value attribute is clamped: never, after each modifier, or once on the end value.
    public enum ClampPolicy
    {
        None,
        /// <summary>
        /// Per-modifier clamping can end elsewhere than one final clamp: 8, +5, -5 with a maximum
        /// of 10 gives 5, not 8.
        /// </summary>
        ClampAfterEachModifier,
        ClampEndValue,
    }
}
