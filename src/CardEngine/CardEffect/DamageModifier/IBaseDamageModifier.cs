namespace CardEngine.CardEffect.DamageModifier
{
    // Marks the damage modifiers that apply to the base damage of ApplyDamage.
    public interface IBaseDamageModifier
    {
    }
}
