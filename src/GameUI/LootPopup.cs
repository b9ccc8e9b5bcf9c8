/*
 * Presents loot entries and moves them into the player's stores as they are taken. Each entry
 * becomes an InventoryItemDisplay whose click runs OnTake. Ordinary items go straight to the
 * InventoryManager, while card items open a CardsPickerPopup over a generated card list. That list
 * is cached per display in cardsLoot until a card is picked; then the chosen card goes to a deck
 * and the rest are removed from the DecksManager. The popup closes when lootItems empties, and
 * OnDestroy cancels an open picker and removes cards still cached.
 */
using System;
using System.Collections.Generic;
using EVROLIN.Inventory;
using EVROLIN.Save;
using CardEngine;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.UI;

namespace GameUI
{
	public class LootPopup : PopupWithParameters<LootPopup.Parameters>
	{
		[Serializable]
		public class Parameters : PopupParameters
		{
			/// <summary>
			/// Optional; used by the regenerate button to produce a fresh loot list.
			/// </summary>
			public Func<List<ItemWithQuantity>> regenerateLoot;
			public List<ItemWithQuantity> lootItems = new List<ItemWithQuantity>();
		}

		/// <summary>
		/// Displays not yet taken; entries are removed as they are taken and the popup closes when
		/// none remain.
		/// </summary>
		private readonly List<InventoryItemDisplay> lootItems = new List<InventoryItemDisplay>();

		/// <summary>
		/// Card lists already generated for a card display, so reopening its picker offers the same
		/// cards.
		/// </summary>
		private readonly Dictionary<InventoryItemDisplay, List<CardInstance>> cardsLoot =
			new Dictionary<InventoryItemDisplay, List<CardInstance>>();

		[SerializeField] private InventoryItemDisplay lootItemTemplate;
		[SerializeField] private Transform lootItemsLayout;
		[SerializeField, PrefabWithComponentPicker] private InventoryPopup inventoryPopup;
		[SerializeField, PrefabWithComponentPicker] private CardsPickerPopup cardsPickerPopup;
		[SerializeField] private Button takeAllButton;
		[SerializeField] private Button regenerateButton;

		private EVROLIN.Inventory.InventoryManager inventoryManager;
		private DecksManager decksManager;
		private CardsPickerPopup cardsPickerPopupInstance;

		private Func<List<ItemWithQuantity>> regenerateLoot;

		private void Awake()
		{
			inventoryManager = GameManagers.GetManager<EVROLIN.Inventory.InventoryManager>();
			decksManager = GameManagers.GetManager<DecksManager>();
			takeAllButton.onClick.AddListener(OnTakeAll);
		}

		public override void Open(GameObject parent, Parameters popupParameters)
		{
			if (regenerateButton)
			{
				// Regeneration is offered only when a callback was given, a save is active and
				// cheats are on in it.
				if (popupParameters.regenerateLoot != null && GameSettings.ActiveSave != null &&
				    GameSettings.ActiveSave.cheats.cheatsActive)
				{
					regenerateLoot = popupParameters.regenerateLoot;
					regenerateButton.gameObject.SetActive(true);
					regenerateButton.onClick.AddListener(OnRegenerateLoot);
				}
				else
				{
					regenerateButton.gameObject.SetActive(false);
				}
			}

			// With one entry or none, take-all is hidden.
			takeAllButton.gameObject.SetActive(popupParameters.lootItems.Count > 1);
			InstantiateLootItemsDisplay(popupParameters.lootItems);
		}

		private void OnRegenerateLoot()
		{
			// Remembered so the layout is force-rebuilt only when the number of displays changes,
			// e.g. 3 before and 4 after.
			int previousLootCount = lootItems.Count;

			// Remove previous loots
			foreach (InventoryItemDisplay itemGao in lootItems)
			{
				// Card lists cached for destroyed displays stay in cardsLoot until OnDestroy
				// removes them.
				Destroy(itemGao.gameObject);
			}

			lootItems.Clear();
			InstantiateLootItemsDisplay(regenerateLoot.Invoke());

			// Recompute layout
			if (previousLootCount != lootItems.Count)
			{
				LayoutRebuilder.ForceRebuildLayoutImmediate(lootItemsLayout.GetComponent<RectTransform>());
			}
		}

		private void OnDestroy()
		{
			if (cardsPickerPopupInstance)
			{
				// The picker still open is cancelled before the cached cards are removed below.
				cardsPickerPopupInstance.Cancel();
			}

			DestroyCardLoot();
		}

		private void InstantiateLootItemsDisplay(List<ItemWithQuantity> lootItems)
		{
			foreach (ItemWithQuantity loot in lootItems)
			{
				InventoryItemDisplay lootItem = Instantiate(lootItemTemplate, lootItemsLayout);
				this.lootItems.Add(lootItem);
				lootItem.Setup(loot.item, loot.quantity,
					() => { OnTake(lootItem, loot.item, loot.quantity); });
			}
		}

		private void DestroyCardLoot()
		{
			foreach (KeyValuePair<InventoryItemDisplay, List<CardInstance>> pair in cardsLoot)
			{
				foreach (CardInstance cardInstance in pair.Value)
				{
					// Null entries are skipped; each remaining card was never picked and is
					// removed from the decks manager.
					if (cardInstance != null)
						decksManager.RemoveCard(cardInstance.CardInstanceId);
				}
			}

			cardsLoot.Clear();
		}

		private void OnTakeAll()
		{
			// Take-all hides itself so it can only run once.
			takeAllButton.gameObject.SetActive(false);

			foreach (InventoryItemDisplay lootItem in lootItems)
			{
				// Card items need a pick, so they are left for the card picker.
				if (lootItem.Item is CardItemDescriptor)
				{
					continue;
				}

				inventoryManager.AddItem(lootItem.Item, lootItem.Quantity);
				lootItem.SetDisabled();
			}

			// After this only card displays remain.
			lootItems.RemoveAll(item => !(item.Item is CardItemDescriptor));

			if (lootItems.Count == 0)
			{
				Close();
			}
			else
			{
				// Only the first card display gets a picker here; later ones stay listed for the
				// player to take one by one.
				OpenCardPicker(lootItems[0]);
			}
		}

		private void OpenCardPicker(InventoryItemDisplay itemDisplay)
		{
			ItemDescriptor item = itemDisplay.Item;
			// With no picker prefab assigned nothing happens, and the card display stays in the
			// list.
			if (item is CardItemDescriptor cardItemDescriptor && cardsPickerPopup)
			{
				List<CardInstance> cards;

				// A list is generated only on the first opening for this display.
				if (!cardsLoot.TryGetValue(itemDisplay, out cards))
				{
					cards = cardItemDescriptor.GenerateCardList();
					cardsLoot.Add(itemDisplay, cards);
				}

				cardsPickerPopupInstance = CreateAndOpen(cardsPickerPopup, new CardsPickerPopup.Parameters
				{
					proposedCards = cards,
					onPickCard = (cardInstance, targetDeckID) =>
					{
						// The picked card is moved to the chosen deck and made permanent below;
						// every other card in the list is removed.
						decksManager.MoveCardToDeck(cardInstance.CardInstanceId, targetDeckID);

						// Remove unused cards
						foreach (CardInstance card in cards)
						{
							if (card == cardInstance)
							{
								cardInstance.ChangeInstanceType(CardInstanceType.PermanentCard);
							}
							else
							{
								// A default id is logged with the card's details, and the removal
								// is still attempted.
								if (card.CardInstanceId == default)
								{
									Debug.LogError("Invalid CardInstanceId" + "\nCard: " + card.CardDescriptor.name +
									               "\n" + $"CardInstanceId: {card.CardInstanceId}\n" +
									               $"DeckId: {card.DeckId}\n" +
									               $"CardInstanceType: {card.Type}\n" +
									               $"Parent Name: {card.transform.parent.name}");
								}

								decksManager.RemoveCard(card.CardInstanceId);
							}
						}

						// Dropping the entry keeps DestroyCardLoot from removing the picked card
						// later.
						cardsLoot.Remove(itemDisplay);

						// Add to inventory for tracking
						inventoryManager.AddItem(cardItemDescriptor, itemDisplay.Quantity);
						itemDisplay.SetDisabled();

						lootItems.Remove(itemDisplay);

						if (lootItems.Count == 0)
						{
							Close();
						}

						// Clearing the reference keeps OnDestroy from cancelling a picker that has
						// already finished.
						cardsPickerPopupInstance = null;
					}
				});
			}
		}

		private void OnTake(InventoryItemDisplay itemDisplay, ItemDescriptor item, int quantity)
		{
			if (item is CardItemDescriptor)
			{
				OpenCardPicker(itemDisplay);
			}
			else
			{
				inventoryManager.AddItem(item, quantity);

				// Focus on inventory if it's a map
				if (item is MapItemDescriptor && inventoryPopup)
				{
					CreateAndOpen(inventoryPopup, new InventoryPopupParameters
						{ tabsIndex = 3 });
				}

				itemDisplay.SetDisabled();
				lootItems.Remove(itemDisplay);
				if (lootItems.Count == 0)
				{
					Close();
				}
			}
		}
	}
}
