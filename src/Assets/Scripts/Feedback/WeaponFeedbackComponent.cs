using EVROLIN;
using UnityEngine;

// This component is a bit weird in that the objects it is attached to aren't connected to the Hero/LifeComponent.
// So to work properly regarding death, we need to deactivate feedbacks separately.
public class WeaponFeedbackComponent : FeedbackComponent
{
    Hero weaponOwner = null;

    // Use the Hero, since we want to act as if we are in their position, and not where the weapon ends up.
    protected override Vector3 Position => weaponOwner ? weaponOwner.transform.position : transform.position;

    protected override void OnActivate()
    {
        base.OnActivate();

        if (TryGetComponent<HeroWeapon>(out var weapon))
        {
            // With no owner yet, the owner is picked up from the equip event instead.
            if (weapon.Owner != null)
            {
                weaponOwner = weapon.HeroOwner;
                if (weaponOwner.TryGetComponent<LifeComponent>(out var weaponOwnerLife))
                {
                    weaponOwnerLife.onDie.AddListener(OnCharacterDie);
                }

                weapon.onEquipped.AddListener(OnWeaponEquipped);
                weapon.onUnEquipped.AddListener(OnWeaponUnEquipped);
            }
        }
        else
            Debug.LogError("No Weapon Component found");
    }

    protected override void OnDeactivate()
    {
        base.OnDeactivate();

        if (TryGetComponent<HeroWeapon>(out var weapon))
        {
            weapon.onEquipped.RemoveListener(OnWeaponEquipped);
            weapon.onUnEquipped.RemoveListener(OnWeaponUnEquipped);
            
            if (weapon.Owner != null && weapon.Owner.TryGetComponent<LifeComponent>(out var weaponOwnerLife))
            {
                weaponOwnerLife.onDie.RemoveListener(OnCharacterDie);
            }
        }
    }

    void OnWeaponEquipped(Hero hero)
    {
        // The previous owner's death listener is removed on unequip, so only the current owner is
        // listened to.
        weaponOwner = hero;
        
        if (weaponOwner.TryGetComponent<LifeComponent>(out var weaponOwnerLife))
        {
            weaponOwnerLife.onDie.AddListener(OnCharacterDie);
        }
    }
    
    void OnWeaponUnEquipped(Hero hero)
    {
        // Unity's bool check also fails for a destroyed hero, so no listener is removed from it.
        if (weaponOwner && weaponOwner.TryGetComponent<LifeComponent>(out var weaponOwnerLife))
        {
            weaponOwnerLife.onDie.RemoveListener(OnCharacterDie);
        }
        // With no owner, Position falls back to the weapon's own transform.
        weaponOwner = null;
    }

    void OnCharacterDie()
    {
        StopFeedbacksOnDeath();
    }
}
