/*
 * Shows a prompt and a validate button while several targets are chosen. Open wires the button to
 * onValidate and gives the button label its smart arguments. Update then shows or hides the button
 * and enables it only for a valid number of locked targets. It also keeps the label's selected
 * count current.
 */
using System;
using System.Collections.Generic;
using CardEngine;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace GameUI
{
	public class MultiTargetsSelectionPopup : PopupWithParameters<MultiTargetsSelectionPopup.Parameters>
	{
		[Serializable]
		public class Parameters : PopupParameters
		{
			public TargetMode targetMode;
			public Action onValidate;
			public LocalizedString prompt;
			public TargetCandidates targetCandidates;
		}

		[SerializeField] private LocalizeStringEvent promptText;
		[SerializeField] private Button validateButton;
		[SerializeField] private Button cancelButton;

		private TargetMode targetMode;
		private LocalizeStringEvent validateButtonText;
		/// <summary>
		/// One dictionary is passed as the label's only argument, so later writes to it appear on
		/// the next RefreshString.
		/// </summary>
		private Dictionary<string, string> smartArgs = new Dictionary<string, string>();

		private TargetCandidates targetCandidates;
		/// <summary>
		/// Starting at -1 makes the first Update refresh the label for any non-negative count.
		/// </summary>
		private int previousTargetCount = -1;

		public override void Open(GameObject parent, Parameters popupParameters)
		{
			targetMode = popupParameters.targetMode;
			targetCandidates = popupParameters.targetCandidates;
			validateButton.onClick.AddListener(() => { popupParameters.onValidate?.Invoke(); });
			validateButtonText = validateButton.GetComponentInChildren<LocalizeStringEvent>();
			validateButtonText.StringReference.Arguments = new object[] { smartArgs };
			smartArgs["maxSelected"] = targetCandidates.maxNumberOfTargetToPick.ToString();
			smartArgs["selected"] = "0";
			SetPrompt(popupParameters.prompt);
		}

		public void SetPrompt(LocalizedString prompt)
		{
			promptText.StringReference = prompt;
		}

		private void Update()
		{
			// Visibility changes only while in target mode; otherwise the button keeps its last
			// state.
			if (targetMode.IsInTargetMode)
			{
				validateButton.gameObject.SetActive(targetMode.NeedUserConfirmation());
			}

			int lockedTargetCount = targetMode.GetLockedTargetCount();
			// Enabled only within the inclusive range: with min 1 and max 3, counts 0 and 4
			// disable it and 2 enables it.
			validateButton.interactable = lockedTargetCount >= targetCandidates.minNumberOfTargetToPick &&
			                              lockedTargetCount <= targetCandidates.maxNumberOfTargetToPick;

			// The label is refreshed only when the count changes, not every frame.
			if (previousTargetCount != lockedTargetCount)
			{
				smartArgs["selected"] = lockedTargetCount.ToString();
				validateButtonText.RefreshString();
				previousTargetCount = lockedTargetCount;
			}
		}
	}
}
