/*
 * Shows the current island day in a text, then after displayTime seconds fades that text out over
 * one second and closes the popup.
 */
using DG.Tweening;
using UltimateClean;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace GameUI
{
	public class DaysOnTheIslandPopup : Popup
	{
		[SerializeField] private TextMeshProUGUI text;
		[SerializeField] private float displayTime = 3f;
		private Tween fadeTween = null;

		private void Awake()
		{
			if (text.TryGetComponent(out LocalizeStringEvent localizeStringEvent))
			{
				// The stored count is zero-based for display, so a save with 0 days spent shows 1.
				localizeStringEvent.StringReference.Add("days", new IntVariable
					{ Value = EVROLIN.Save.RunSaveData.ActiveSave.numberOfDaysSpentOnTheIsland + 1 });
				localizeStringEvent.RefreshString();
			}

			StartCoroutine(FadeAfterDelay(displayTime));
		}

		private void OnDestroy()
		{
			// Stopping the wait and killing the tween keeps the fade's completion callback from
			// calling Close on a destroyed popup.
			StopAllCoroutines();
			fadeTween?.Kill();
		}

		private IEnumerator FadeAfterDelay(float time)
		{
			yield return new WaitForSeconds(time);
			fadeTween = text.DOFade(0, 1).OnComplete(() =>
			{
				// Disable popup after FadeOut
				fadeTween = null;
				Close();
			});
		}
	}
}
