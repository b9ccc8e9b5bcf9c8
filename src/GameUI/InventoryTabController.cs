/*
 * Switches inventory tabs: a selected controller shows its content and active header and turns
 * every other controller under the same parent off. Clicking the inactive header is what selects a
 * tab.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameUI
{
	/// <summary>
	/// Manage the controlling of the tab.
	/// </summary>
	public class InventoryTabController : MonoBehaviour
	{
		[SerializeField] private GameObject activateTabHeader = null;
		[SerializeField] private GameObject unactiveTabHeader = null;
		[SerializeField] private GameObject tabContent = null;

		private void Awake()
		{
			if (unactiveTabHeader.TryGetComponent(out Button tabButton))
			{
				tabButton.onClick.AddListener(() => { ActivateTab(); });
			}
		}

		public void ActivateTab(bool active = true)
		{
			tabContent.SetActive(active);
			activateTabHeader.SetActive(active);
			unactiveTabHeader.SetActive(!active);

			// Deactivation stops here, so the controllers turned off below do not loop back into
			// this search.
			if (!active)
				return;

			// Find and unactive all other tabs
			InventoryTabController[] controllers =
				transform.parent.gameObject.GetComponentsInChildren<InventoryTabController>(true);

			// The search includes inactive objects and all descendants of the parent, not only
			// direct siblings.
			foreach (InventoryTabController controller in controllers)
			{
				if (controller != this)
				{
					controller.ActivateTab(false);
				}
			}
		}
	}
}
