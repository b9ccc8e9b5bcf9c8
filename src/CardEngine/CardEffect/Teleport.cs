/*
 * Teleports a character to a destination target's cell, swapping places with any character
 * standing there. With teleportCardUser set, the card user moves to the first target after
 * validation; otherwise the first target's character moves to the second target. Both characters
 * keep their rotation and are notified of the card-driven move.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using EVROLIN;

namespace CardEngine.CardEffect
{
	[Serializable]
	public class Teleport : CardEffectBase
	{
		[SerializeField] private bool teleportCardUser = true;

		protected override void OnApplyEffectImmediate(CardEffectContext cardEffectContext,
			PreviewContext previewContext)
		{
			ICharacter sourceCharacter = null;
			Target destinationTarget = null;
			if (teleportCardUser)
			{
				if (ValidateHasCardUser(cardEffectContext) && ValidateSingleTarget(cardEffectContext))
				{
					sourceCharacter = cardEffectContext.CardUser;
					destinationTarget = cardEffectContext.targets.targets[0];
				}
			}
			else
			{
				sourceCharacter = cardEffectContext.targets.targets[0].character;
				destinationTarget = cardEffectContext.targets.targets[1];
			}

			if (sourceCharacter != null && sourceCharacter.TryGetComponent(out LocomotionComponent locomotionComponent))
			{
				if (destinationTarget.character != null && destinationTarget.character.TryGetComponent(out LocomotionComponent characterToSwitch))
				{
					// The occupant moves first, to the source's current cell, which is read before
					// the source leaves it.
					characterToSwitch.Teleport(sourceCharacter.NavigationAnchor.CurrentCell.GetPosition(), destinationTarget.character.transform.rotation);
					destinationTarget.character.OnPositionChangedByCard();
				}

				locomotionComponent.Teleport(destinationTarget.cell.GetPosition(), sourceCharacter.transform.rotation);
				sourceCharacter.OnPositionChangedByCard();
			}
		}
	}
}
