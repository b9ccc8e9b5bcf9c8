/*
 * Shows one inventory item in detail: picture, localized name, generated description, quantity and
 * an optional action button. Each help entry collected from the item becomes a cloned line in a
 * scrollable help panel. Each line's string is watched through StringChanged. A change sets a flag
 * that Update consumes to rebuild the help layout, and OnDestroy removes those handlers.
 */
using System;
using System.Collections.Generic;
using EVROLIN.GameUI;
using EVROLIN.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace GameUI
{
	public class ItemDetailsPopup : PopupWithParameters<ItemDetailsPopup.Parameters>
	{
		[Serializable]
		public class Parameters : PopupParameters
		{
			public InventoryItemDisplay itemDisplay;
			public LocalizedString actionButtonText;
		}

		[SerializeField] private GameObject helpPanel;
		[SerializeField] private GameObject helpPanelContent;
		[SerializeField] private GameObject buttonsRow;
		[SerializeField] private Button actionButton;
		[SerializeField] private LocalizeStringEvent actionButtonText;
		[SerializeField] private Image itemImage;
		[SerializeField] private LocalizeStringEvent itemName;
		[SerializeField] private LocalizeStringEvent itemDescription;
		[SerializeField] private GameObject helpItemTemplate;
		[SerializeField] private GameObject quantityGao;

		private ItemDescriptor itemDescriptor = null;
		/// <summary>
		/// Holds each subscribed help string so OnDestroy can unsubscribe from all of them.
		/// </summary>
		private readonly List<LocalizedString> localizedStrings = new();
		private ScrollRect scrollRect;

		private bool recomputeLayout;

		private void Awake()
		{
			scrollRect = helpPanel.GetComponentInChildren<ScrollRect>();
		}

		private void OnDestroy()
		{
			foreach (LocalizedString localizedString in localizedStrings)
			{
				localizedString.StringChanged -= OnLocalizedStringChanged;
			}
		}

		/// <summary>
		/// Only flags the change; several strings resolving in the same frame lead to a single
		/// rebuild in Update.
		/// </summary>
		private void OnLocalizedStringChanged(string newLocalizedString)
		{
			recomputeLayout = true;
		}

		private void Update()
		{
			if (recomputeLayout)
			{
				scrollRect.enabled = false;
				// Marks the content for Unity's next layout pass rather than rebuilding
				// immediately.
				LayoutRebuilder.MarkLayoutForRebuild(helpPanelContent.transform as RectTransform);
				scrollRect.enabled = true;
				recomputeLayout = false;
			}
		}

		public override void Open(GameObject parent, Parameters popupParameters)
		{
			itemDescriptor = popupParameters.itemDisplay.Item;
			itemImage.sprite = popupParameters.itemDisplay.Item.itemPicture;
			itemName.StringReference = itemDescriptor.ItemName;
			itemDescription.StringReference = itemDescriptor.GenerateDescription();

			SetQuantity(popupParameters.itemDisplay.Quantity);

			if (buttonsRow != null)
			{
				// The row is hidden when the item display has no action, and then no click handler
				// is added.
				buttonsRow.SetActive(popupParameters.itemDisplay.OnActionClick != null);

				if (popupParameters.itemDisplay.OnActionClick != null)
				{
					// The item's action runs before the popup closes.
					actionButton.onClick.AddListener(() =>
					{
						popupParameters.itemDisplay.OnActionClick.Invoke();
						Close();
					});

					// A non-null, non-empty label from the parameters wins; otherwise the label of
					// the item display's own action button is reused.
					if (popupParameters.actionButtonText != null && !popupParameters.actionButtonText.IsEmpty)
					{
						actionButtonText.StringReference = popupParameters.actionButtonText;
					}
					else
					{
						actionButtonText.StringReference = popupParameters.itemDisplay.ActionButtonText.StringReference;
					}
				}
			}

			HelpDataCollection helpData = new HelpDataCollection();
			itemDescriptor.CollectHelpData(helpData);
			if (helpData.Count > 0)
			{
				foreach (HelpData data in helpData)
				{
					LocalizeStringEvent description = Instantiate(helpItemTemplate, helpPanelContent.transform)
						.GetComponentInChildren<LocalizeStringEvent>();

					if (description != null)
					{
						description.StringReference = data.description;
						localizedStrings.Add(description.StringReference);
						description.StringReference.StringChanged += OnLocalizedStringChanged;
					}
				}

				helpPanel.SetActive(true);
			}
			else
			{
				helpPanel.SetActive(false);
			}
		}

		private void SetQuantity(int quantity)
		{
			// The count is shown only for stackable, non-unique items; a unique item hides it even
			// when stackable.
			if (itemDescriptor.Stackable && !itemDescriptor.Unique)
			{
				quantityGao.SetActive(true);
				quantityGao.GetComponentInChildren<TextMeshProUGUI>().text = quantity.ToString();
			}
			else
			{
				quantityGao.SetActive(false);
			}
		}
	}
}
