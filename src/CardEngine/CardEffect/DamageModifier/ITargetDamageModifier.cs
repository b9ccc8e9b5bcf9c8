namespace CardEngine.CardEffect.DamageModifier
{
    // Marks the damage modifiers that apply to the damage dealt to each target.
    public interface ITargetDamageModifier
    {
    }
}
