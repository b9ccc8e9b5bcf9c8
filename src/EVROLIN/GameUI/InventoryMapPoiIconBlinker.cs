/*
 * Abstract base for map marker icons that may pulse between two colors. A subclass decides through
 * ShouldBlink. Initialize runs from Start, then again on each re-enable. OnDisable kills the
 * running tween, so each enable begins from a fresh state.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace EVROLIN.GameUI
{
	[RequireComponent(typeof(InventoryMapPoi))]
	public abstract class InventoryMapPoiIconBlinker : MonoBehaviour
	{
		[SerializeField]
		private Image icon;

		[SerializeField]
		private Color iconColor;

		[SerializeField]
		private Color iconBlinkColor;

		[SerializeField]
		private float blinkDuration = 1f;

		private DG.Tweening.Tween iconTween;


		protected abstract bool ShouldBlink();


		/// <summary>
		/// On the first enable, didStart is still false, so Start does the setup instead. This
		/// stops Initialize from running twice.
		/// </summary>
		private void OnEnable()
		{
			// Fix for race condition at start of game
			if(this.didStart)
			{
				this.Initialize();
			}
		}

		private void OnDisable()
		{
			if(null != this.iconTween)
			{
				this.iconTween.Kill();
				this.iconTween = null;
			}
		}

		private void Start()
		{
			this.Initialize();
		}

		private void Initialize()
		{
			if(this.ShouldBlink())
			{
				// The base color is set first, so the tween always starts from iconColor.
				this.icon.color = this.iconColor;

				// A loop count of -1 repeats forever. With Yoyo, each cycle goes to iconBlinkColor
				// over blinkDuration seconds and comes back over the same time: 2 seconds per full
				// pulse at the default of 1.
				this.iconTween = this.icon.DOColor(this.iconBlinkColor, this.blinkDuration).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.InOutQuad);
			}
			else
			{
				this.icon.color = this.iconColor;
			}
		}
	}
}
