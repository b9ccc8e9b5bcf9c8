/*
 * Shows full details of the character held by a given CharacterInformation and, when a help panel
 * is assigned, fills it from the help entries that display collects.
 */
using System;
using EVROLIN.GameUI;
using UnityEngine;

namespace GameUI
{
	public class HeroDetailsPopup : PopupWithParameters<HeroDetailsPopup.PopupParameters>
	{
		[SerializeField] private CharacterInformation characterInformation;
		[SerializeField] private HelpPanel helpPanel;

		public override void Open(GameObject parent, PopupParameters popupParameters)
		{
			characterInformation.DisplayCharacterInformation(popupParameters.characterInformation.CurrentCharacter,
				true, true, true, true);

			// Fill help panel if present
			if (helpPanel)
			{
				HelpDataCollection helpData = new HelpDataCollection();
				characterInformation.CollectHelpData(helpData);
				if (helpData.Count > 0)
				{
					helpPanel.Setup(helpData);
				}

				// The panel is hidden when no help entries were collected, so it is not shown
				// empty.
				helpPanel.gameObject.SetActive(helpData.Count > 0);
			}
		}

		[Serializable]
		public class PopupParameters : GameUI.PopupParameters
		{
			public CharacterInformation characterInformation;
		}
	}
}
