/*
 * Declares a component that may dodge incoming damage described by a DamageContext.
 */
namespace EVROLIN {
    public interface IDodgeComponent {
        bool TryDodgeDamage(DamageContext damageContext);
    }
}
