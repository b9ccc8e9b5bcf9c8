/*
 * Monster weapon that reads damage from the IAttributesComponent cached in OnCreate. MatchFilter
 * always returns true, so every category filter accepts this weapon.
 */
using GameplayAttributes;
using EVROLIN;
using UnityEngine;

public class MonsterWeapon : CharacterWeapon
{
	private IAttributesComponent attributesComponent;
	public override IAttributesComponent AttributesComponent => attributesComponent;

	protected override void OnCreate()
	{
		base.OnCreate();
		attributesComponent = GetComponent<IAttributesComponent>();
	}

	public override bool MatchFilter(HeroWeapon.CategoryFlags filter)
	{
		return true;
	}

	public override int GetDamage()
	{
		return attributesComponent.GetCurrentValue(
			GlobalSettings.GameplayAttributes.weaponDamage);
	}
}
