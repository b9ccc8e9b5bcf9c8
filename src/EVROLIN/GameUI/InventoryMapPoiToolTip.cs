/*
 * Map marker tooltip, used as a template. TryOpenToolTip, called on the template, checks that the
 * sector is charted and asks any ICustomBehavior on the same object, then clones the whole object
 * under the marker's anchor and passes the clone its InventoryMapPoi. The clone fades in from
 * Awake, sets its mark label and keeps itself on screen from Start onward. Clicking outside it, or
 * on its mark, teleport or popup-opener buttons, fires onClosed, then fades it out and destroys
 * it. Custom behavior components read MarkerData in their own Start.
 */
using System;
using DG.Tweening;
using Animancer;
using EVROLIN.Camera;
using EVROLIN.Progression;
using EVROLIN.WorldMap;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace EVROLIN.GameUI
{
	public class InventoryMapPoiToolTip : MonoBehaviour
	{
		public interface ICustomBehavior
		{
			bool ShouldOpenToolTip(InventoryMapPoi inventoryMapPoi);
		}


		[SerializeField]
		private Button markButton;

		[SerializeField]
		private Button teleportButton;

		[SerializeField]
		private RectTransform arrow;

		[SerializeField]
		private LocalizedString markString;

		[SerializeField]
		private LocalizedString unmarkString;

		[NonSerialized]
		public UnityEvent onClosed = new UnityEvent();

		private InputProcessor inputProcessor;
		private RectTransform rectTransform;
		private CanvasGroup canvasGroup;
		private PlayerMarkersManager playersMarkersManager;
		private LocalizeStringEvent buttonLocalizeStringEvent;
		private InventoryMapPoi poi;
		/// <summary>
		/// This field is non-null only while a fade is running. CloseToolTip relies on that to know
		/// whether a fade is in progress.
		/// </summary>
		private Tweener fadeTweener;
		/// <summary>
		/// Set while AdjustTooltipPosition runs, so that rect changes made by that method do not
		/// trigger it again.
		/// </summary>
		private bool adjusting;
		
		
		/// <summary>
		/// This is valid only on clones: poi is assigned by TryOpenToolTip after Instantiate, and
		/// the template itself never has one.
		/// </summary>
		public MarkerData MarkerData => this.poi.MarkerData;


		private void Awake()
		{
			this.buttonLocalizeStringEvent = this.markButton.GetComponentInChildren<LocalizeStringEvent>();

			this.playersMarkersManager = GameManagers.TryGetManager<PlayerMarkersManager>();
			this.inputProcessor = GameManagers.GetManager<CameraManager>().CameraController.GetComponent<InputProcessor>();
			this.rectTransform = this.GetComponent<RectTransform>();
			// The input processor outlives the tooltip, so OnDestroy removes this listener.
			this.inputProcessor.onSelect.AddListener(this.OnSelect);
			this.markButton.onClick.AddListener(() =>
			{
				this.OnMarkButtonClick();
			});

			// The search includes inactive children. Any popup opener that has a Button closes
			// this tooltip when clicked.
			var popupOpeners = this.GetComponentsInChildren<global::GameUI.PopupOpener>(true);
			foreach(var popupOpener in popupOpeners)
			{
				if(popupOpener.TryGetComponent<Button>(out var popupOpenerButton))
				{
					popupOpenerButton.onClick.AddListener(() =>
					{
						this.CloseToolTip();
					});
				}
			}

			if(this.TryGetComponent(out this.canvasGroup))
			{
				this.canvasGroup.alpha = 0f;
				// The fade-in starts from alpha 0 and takes 0.1 s. When it completes, fadeTweener
				// is cleared.
				this.fadeTweener = this.canvasGroup.DOFade(1, 0.1f).OnComplete(() =>
				{
					this.fadeTweener = null;
				});
			}

			if(this.teleportButton != null)
			{
				var charactersManager = GameManagers.GetManager<CharactersManager>();
				// The teleport button is shown only when cheats are active and the main hero is
				// alive.
				this.teleportButton.gameObject.SetActive(Save.SaveDataSingleton<Save.GameSettings>.ActiveSave.cheats.cheatsActive && charactersManager.IsMainHeroAlive());
				this.teleportButton.onClick.AddListener(() =>
				{
					this.OnTeleportButtonClick();
				});
			}
		}

		/// <summary>
		/// This should be called when you want you don't have the player "Mark" a location. There's an issue with localized strings as is such that it's hard to get the non-marked button label. This gets around it by removing the mark button after the string is set.
		/// </summary>
		public void RemoveMarkButton()
		{
			if(this.markButton)
			{
				this.markButton.gameObject.SetActive(false);
			}
		}

		private void Start()
		{
			// Awake on a clone runs during Instantiate, before poi is set. Start runs later, after
			// TryOpenToolTip has assigned poi, so the label can be chosen here.
			if(this.playersMarkersManager.IsMarked(this.poi.MarkerData))
			{
				this.buttonLocalizeStringEvent.StringReference = this.unmarkString;
			}
			else
			{
				this.buttonLocalizeStringEvent.StringReference = this.markString;
			}

			// Make sure the tooltip is on screen
			this.AdjustTooltipPosition();
		}

		private void OnDestroy()
		{
			this.inputProcessor.onSelect.RemoveListener(this.OnSelect);
			// A fade still running would otherwise call back into a destroyed object.
			this.fadeTweener?.Kill();
		}

		private void OnTeleportButtonClick()
		{
			var worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
			worldMap.TeleportAllHeroesToCoordinates(this.poi.MarkerData.coordinates);
			this.CloseToolTip();
		}

		private void OnSelect(Vector2 cursorPos)
		{
			// Any selection outside this tooltip's rectangle closes it.
			if(!RectTransformUtility.RectangleContainsScreenPoint(this.rectTransform, cursorPos))
			{
				this.CloseToolTip();
			}
		}

		/// <summary>
		/// Must be called on the template. It returns null when the marker's sector is not charted
		/// in the active run, or when a custom behavior declines. Otherwise it returns the new
		/// clone, parented to the marker's TooltipAnchor.
		/// </summary>
		public InventoryMapPoiToolTip TryOpenToolTip(InventoryMapPoi inventoryMapPoi)
		{
			var worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
			var sector = worldMap.GetSector(inventoryMapPoi.MarkerData.coordinates);
			if(!EVROLIN.Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.IsSectorCharted(sector))
			{
				return null;
			}

			var ttCustomBehavior = this.GetComponent<ICustomBehavior>();
			if(ttCustomBehavior != null && !ttCustomBehavior.ShouldOpenToolTip(inventoryMapPoi))
			{
				return null;
			}
			
			var newToolTipGao = UnityEngine.Object.Instantiate(this.gameObject, inventoryMapPoi.TooltipAnchor.transform);
			var toolTip = newToolTipGao.GetComponent<InventoryMapPoiToolTip>();
			// Instantiate runs the clone's Awake immediately. Start comes later, so poi is in
			// place before Start and before any custom behavior's Start.
			toolTip.poi = inventoryMapPoi;

			return toolTip;
		}

		private void OnRectTransformDimensionsChange()
		{
			// Calls that arrive before Start, or during an adjustment, are ignored.
			if(this.didStart && !this.adjusting)
			{
				this.AdjustTooltipPosition();
			}
		}

		private void AdjustTooltipPosition()
		{
			this.adjusting = true;

			// A rect with zero width or height has not been laid out yet. In that case nothing
			// moves, and a later size change calls this method again.
			if(this.rectTransform.rect.height > 0)
			{
				if(this.rectTransform.rect.width > 0)
				{
					// Place tooltip vertically
					var worldCorners = new Vector3[4];
					// The corners come in the order bottom-left, top-left, top-right,
					// bottom-right. They are compared directly against Screen pixels.
					this.rectTransform.GetWorldCorners(worldCorners);
					var vertical = false;
					var horizontalRight = false;
					var horizontalLeft = false;
					foreach(var corner in worldCorners)
					{
						// Only overflow past the top edge is checked, and it triggers a vertical
						// flip.
						if(corner.y > Screen.height)
						{
							vertical = true;
						}

						if(corner.x > Screen.width)
						{
							horizontalRight = true;
						}
						else if(corner.x < 0)
						{
							horizontalLeft = true;
						}
					}

					if(vertical)
					{
						this.FlipVertically();
					}

					// If both sides overflow, or neither does, the tooltip is not shifted
					// horizontally.
					if(horizontalRight != horizontalLeft)
					{
						var diffX = 0f;
						if(horizontalRight)
						{
							// Example: with a screen 1920 wide and the top-right corner at x 2000,
							// diffX is 80. The tooltip moves 80 left and the arrow moves 80 right,
							// so the arrow still points at the marker.
							diffX = worldCorners[2].x - Screen.width;
						}
						else if(horizontalLeft)
						{
							// Example: with the bottom-left corner at x -30, diffX is -30. The
							// tooltip moves 30 right and the arrow 30 left.
							diffX = 0 + worldCorners[0].x;
						}

						this.rectTransform.anchoredPosition = new Vector2(this.rectTransform.anchoredPosition.x - diffX, this.rectTransform.anchoredPosition.y);
						this.arrow.anchoredPosition = new Vector2(this.arrow.anchoredPosition.x + diffX, this.arrow.anchoredPosition.y);
					}
				}

			}

			this.adjusting = false;
		}

		private void FlipVertically()
		{
			// Mirrors the pivot and position across the anchor. For example, a pivot y of 0
			// becomes 1, and an anchoredPosition y of 50 becomes -50, so the tooltip now hangs
			// below the marker.
			this.rectTransform.pivot = new Vector2(this.rectTransform.pivot.x, 1f - this.rectTransform.pivot.y);
			this.rectTransform.anchoredPosition = new Vector2(this.rectTransform.anchoredPosition.x, -this.rectTransform.anchoredPosition.y);
			this.arrow.anchorMin = new Vector2(this.arrow.anchorMin.x, 1f - this.arrow.anchorMin.y);
			this.arrow.anchorMax = new Vector2(this.arrow.anchorMax.x, 1f - this.arrow.anchorMax.y);
			this.arrow.anchoredPosition = new Vector2(this.arrow.anchoredPosition.x, -this.arrow.anchoredPosition.y);
			// This sets an absolute rotation rather than adding one, so the arrow points the other
			// way after the flip.
			this.arrow.rotation = Quaternion.Euler(180, 0, 0);
		}

		private void OnMarkButtonClick()
		{
			if(this.playersMarkersManager.IsMarked(this.poi.MarkerData))
			{
				this.buttonLocalizeStringEvent.StringReference = this.unmarkString;
				this.playersMarkersManager.RemoveMarker(this.poi.MarkerData);
			}
			else
			{
				this.buttonLocalizeStringEvent.StringReference = this.markString;
				// Marking first clears all existing markers, so this path leaves only one marker
				// in place.
				this.playersMarkersManager.ClearAllMarkers();
				this.playersMarkersManager.AddMarker(this.poi.MarkerData);
			}

			this.CloseToolTip();
		}

		public void CloseToolTip()
		{
			// onClosed fires on every call, including a repeat call made while the tooltip is
			// fading out.
			this.onClosed.Invoke();

			// The tooltip fades out only when there is a canvas group and no fade is running. If
			// the fade-in is still going, or a fade-out has already begun, it is destroyed at
			// once.
			if(this.canvasGroup != null && this.fadeTweener == null)
			{
				this.fadeTweener = this.canvasGroup.DOFade(0, 0.1f).OnComplete(() =>
				{
					this.fadeTweener = null;
					UnityEngine.Object.Destroy(this.gameObject);
				});
			}
			else
			{
				UnityEngine.Object.Destroy(this.gameObject);
			}
		}
	}
}
