/*
 * Keeps an end-of-game popup on screen for displayTime seconds, ten by default, then starts the
 * SceneTransition on the same object.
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
	public class EndGamePopup : Popup
	{
		[SerializeField] private float displayTime = 10f;
		private Tween fadeTween = null;

		private void Awake()
		{
			StartCoroutine(FadeAfterDelay(displayTime));
		}

		private void OnDestroy()
		{
			StopAllCoroutines();
			fadeTween?.Kill();
		}

		private IEnumerator FadeAfterDelay(float time)
		{
			yield return new WaitForSeconds(time);

			// Without a SceneTransition component on this object, the wait ends with no visible
			// effect and the popup stays open.
			if (TryGetComponent(out SceneTransition sceneTransition))
			{
				sceneTransition.PerformTransition();
			}
		}
	}
}
