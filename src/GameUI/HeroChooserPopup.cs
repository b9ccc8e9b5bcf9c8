/*
 * Lists heroes for the player to pick one. Open optionally swaps the prompt text. It then clones
 * the hero template under the layout once per hero and fills its CharacterInformation. Finally it
 * wires that component's Button to report the hero through onHeroSelected. This popup does not
 * close itself on selection.
 */
using System;
using System.Collections.Generic;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace GameUI
{
	public class HeroChooserPopup : PopupWithParameters<HeroChooserPopup.Parameters>
	{
		[SerializeField] private GameObject heroTemplate;
		[SerializeField] private GameObject layout;
		[SerializeField] private LocalizeStringEvent selectionText;

		public override void Open(GameObject parent, Parameters popupParameters)
		{
			// A null selectionText keeps the prompt already set on the prefab.
			if (popupParameters.selectionText != null)
			{
				selectionText.StringReference = popupParameters.selectionText;
				selectionText.StringReference.RefreshString();
			}

			foreach (Hero hero in popupParameters.heroes)
			{
				GameObject heroInformationGao = Instantiate(heroTemplate, layout.transform);
				CharacterInformation heroInfo = heroInformationGao.GetComponentInChildren<CharacterInformation>();
				heroInfo.DisplayCharacterInformation(hero);

				if (heroInfo.TryGetComponent(out Button button))
				{
					// Each iteration's lambda captures its own hero, so every button reports the
					// hero it displays; a clone without a Button on the CharacterInformation
					// object cannot be selected.
					button.onClick.AddListener(() => { popupParameters.onHeroSelected?.Invoke(hero); });
				}
			}
		}

		public class Parameters : PopupParameters
		{
			public List<Hero> heroes;
			public Action<Hero> onHeroSelected;
			public LocalizedString selectionText;
		}
	}
}
