/*
 * Preview wrapper around an existing CharacterWeapon. Setup stores the source weapon and an owner
 * and picks up a PreviewAttributesComponent. After that, damage, protection and magic damage come
 * from the preview component, while the tip transform, category filter and triggered effects are
 * forwarded to the source weapon. It presents itself as an IWeapon variable, and Release returns
 * it to its pool or destroys it.
 */
using System;
using GameplayAttributes;
using EVROLIN;
using CardEngine.CardEffect;
using ExpressionEngine;
using UnityEngine;
using UnityEngine.Localization;

public class PreviewWeapon : MonoBehaviour, IWeapon, IAdditionalVariableInfo
{
	private CharacterWeapon weapon;
	private ICharacter owner;
	private IAttributesComponent attributesComponent;
	public IAttributesComponent AttributesComponent => attributesComponent;
	public ICharacter Owner => owner;

	public int GetDamage()
	{
		return attributesComponent.GetCurrentValue(
			GlobalSettings.GameplayAttributes.weaponDamage);
	}

	public int GetProtection()
	{
		return attributesComponent.GetCurrentValue(
			GlobalSettings.GameplayAttributes.weaponProtection);
	}

	public int GetMagicDamage()
	{
		return attributesComponent.GetCurrentValue(
			GlobalSettings.GameplayAttributes.weaponMagicDamage);
	}

	public Transform GetWeaponTipTransform()
	{
		return weapon.GetWeaponTipTransform();
	}

	public bool MatchFilter(HeroWeapon.CategoryFlags filter)
	{
		return weapon.MatchFilter(filter);
	}

	/// <summary>
	/// Must run before any stat getter or forwarding call, because the weapon and the attributes
	/// stay null until this point.
	/// </summary>
	public void Setup(CharacterWeapon originalWeapon, ICharacter owner)
	{
		weapon = originalWeapon;
		this.owner = owner;
		attributesComponent = GetComponent<PreviewAttributesComponent>();
	}

	/// <summary>
	/// Pooled instances go back to their pool; any other instance is destroyed.
	/// </summary>
	public void Release()
	{
		if (TryGetComponent(out PoolablePrefab poolablePrefab))
		{
			poolablePrefab.ReturnToPool();
		}
		else
		{
			Destroy(gameObject);
		}
	}

	public bool IsOriginalWeapon(CharacterWeapon weapon)
	{
		return this.weapon == weapon;
	}

	public Type GetVariableType()
	{
		return typeof(IWeapon);
	}

	public object GetVariableValue()
	{
		return this;
	}

	public System.Collections.Generic.IEnumerable<WeaponTriggeredEffects> EnumerateTriggeredEffects()
	{
		return weapon.EnumerateTriggeredEffects();
	}
}
