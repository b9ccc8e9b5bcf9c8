/*
 * Asks whether cards should follow one hero to another hero's deck. Open writes both heroes' names
 * into the title and into each button label that has a LocalizeStringEvent. It then shows only the
 * source hero's deck, graying the cards the destination hero could not play. Both buttons report
 * to the caller's acceptAction, false for accept and true for transfer, and then close the popup.
 */
using System;
using System.Collections.Generic;
using CardEngine;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace GameUI
{
	public class DeckTransfertPopup : PopupWithParameters<DeckTransfertPopup.Parameters>
	{
		[SerializeField] private string sourceHeroNameArg = "sourceHeroName";
		[SerializeField] private string destHeroNameArg = "destHeroName";
		[SerializeField] private DeckDisplay deckDisplay;
		[SerializeField] private LocalizeStringEvent titleText;

		[SerializeField] private Button acceptButton;
		[SerializeField] private Button transfertButton;

		private Parameters popupParameters;

		public override void Open(GameObject parent, Parameters popupParameters)
		{
			// Kept so the click handlers can reach acceptAction after Open returns.
			this.popupParameters = popupParameters;
			titleText.StringReference.Add(sourceHeroNameArg, popupParameters.sourceHero.GetCharacterName());
			titleText.StringReference.Add(destHeroNameArg, popupParameters.destHero.GetCharacterName());
			titleText.StringReference.RefreshString();

			LocalizeStringEvent acceptText = acceptButton.GetComponentInChildren<LocalizeStringEvent>();
			if (acceptText != null)
			{
				acceptText.StringReference.Add(sourceHeroNameArg, popupParameters.sourceHero.GetCharacterName());
				acceptText.StringReference.Add(destHeroNameArg, popupParameters.destHero.GetCharacterName());
				acceptText.StringReference.RefreshString();
			}

			acceptButton.onClick.AddListener(OnAcceptClick);

			LocalizeStringEvent transfertText = transfertButton.GetComponentInChildren<LocalizeStringEvent>();
			if (transfertText != null)
			{
				transfertText.StringReference.Add(sourceHeroNameArg, popupParameters.sourceHero.GetCharacterName());
				transfertText.StringReference.Add(destHeroNameArg, popupParameters.destHero.GetCharacterName());
				transfertText.StringReference.RefreshString();
			}

			transfertButton.onClick.AddListener(OnTransfertClick);
			deckDisplay.SetDeckFilter(new List<DeckID> { popupParameters.sourceHero.DeckID });
			// The predicate runs per card instance and true means grayed, so a card the
			// destination hero cannot potentially play is still listed but shown grayed.
			deckDisplay.SetIsCardGrayscalePredicate((cardInstance => !cardInstance.IsPotentiallyPlayableBy(popupParameters.destHero)));
		}

		private void OnAcceptClick()
		{
			// False tells the caller the accept button was used; with a null acceptAction the
			// popup only closes.
			popupParameters.acceptAction?.Invoke(false);
			Close();
		}

		private void OnTransfertClick()
		{
			popupParameters.acceptAction?.Invoke(true);
			Close();
		}

		[Serializable]
		public class Parameters : PopupParameters
		{
			public Hero sourceHero;
			public Hero destHero;
			public Action<bool> acceptAction;
		}
	}
}
