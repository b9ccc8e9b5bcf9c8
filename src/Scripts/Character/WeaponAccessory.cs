/*
 * Base class for accessories that hold a link to another CharacterWeapon. SetLinkedWeapon replaces
 * the link and then passes the previous and new weapons to the OnLinkedWeaponChanged hook.
 * GenerateProjectile returns null unless a subclass overrides it.
 */
using Battle;
using UnityEngine;

public abstract class WeaponAccessory : CharacterWeapon
{
	private CharacterWeapon linkedWeapon;
	
	protected CharacterWeapon LinkedWeapon => linkedWeapon;

	/// <summary>
	/// Null when nothing is linked or the linked weapon is not a HeroWeapon.
	/// </summary>
	protected HeroWeapon LinkedHeroWeapon => LinkedWeapon as HeroWeapon;

	public virtual BaseProjectile GenerateProjectile()
	{
		return null;
	}
	public void SetLinkedWeapon(CharacterWeapon weapon)
	{
		CharacterWeapon previousCharacterWeapon = linkedWeapon;
		linkedWeapon = weapon;
		OnLinkedWeaponChanged(previousCharacterWeapon, linkedWeapon);
	}

	protected virtual void OnLinkedWeaponChanged(CharacterWeapon previousWeapon, CharacterWeapon newWeapon)
	{
	}
}
