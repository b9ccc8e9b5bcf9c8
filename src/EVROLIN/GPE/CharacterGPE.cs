/*
 * Connects a character's interaction component to an overridable start-interaction handler,
 * subscribing only while the behaviour is enabled. Setup has to be called first; afterwards
 * OnEnable and OnDisable add and remove the listener, with a flag preventing double registration.
 * The popup-opener subclass reacts by opening its PopupOpener's popup.
 */
using UnityEngine;
using GameUI;

namespace EVROLIN.GPE
{
	public class CharacterGPEBase : MonoBehaviour
	{
		[SerializeField]
		private GameObject icon;
		InteractionComponent interactionComponent;
		/// <summary>
		/// Tracks whether OnStartInteraction is currently subscribed, so it is added only once and
		/// removed only when present.
		/// </summary>
		bool registeredToInteraction = false;
		public void Setup(InteractionComponent interactionComponent)
		{
			this.interactionComponent = interactionComponent;
			interactionComponent.GenerateAnchorsAroundGameObject();

            // If the behaviour is disabled during Setup, subscription waits until OnEnable.
            if (this.enabled)
            {
                interactionComponent.onStartInteraction.AddListener(OnStartInteraction);
                registeredToInteraction = true;
            }

			// The icon is placed at the character's height so it sits above the character, keeping
			// its own x and z.
			if(icon != null && interactionComponent.TryGetComponent(out CharacterBounds characterBounds))
			{
				float characterHeight = characterBounds.GetCharacterHeight();
				icon.transform.localPosition = new Vector3(icon.transform.localPosition.x, characterHeight, icon.transform.localPosition.z);
			}
		}

		public void OnEnable()
		{
			if (interactionComponent != null && registeredToInteraction == false)
			{
				interactionComponent.onStartInteraction.AddListener(OnStartInteraction);
				registeredToInteraction = true;
			}
		}

		public void OnDisable()
		{
			if (interactionComponent != null && registeredToInteraction)
			{
				interactionComponent.onStartInteraction.RemoveListener(OnStartInteraction);
				registeredToInteraction = false;
			}
		}

		/// <summary>
		/// Does nothing by default; subclasses supply the reaction.
		/// </summary>
		protected virtual void OnStartInteraction(GameObject gao)
		{
		}
	}

	[RequireComponent(typeof(PopupOpener))]
	public class CharacterGPEPopupOpener : CharacterGPEBase
	{
		protected override void OnStartInteraction(GameObject gao)
		{
			GetComponent<PopupOpener>().OpenPopup();
		}

	}
}
