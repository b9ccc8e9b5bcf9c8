using UnityEngine;

namespace EVROLIN
{
	/// <summary>Outline (line work) state of a character or an object: selected and seen through obstacles.</summary>
	public class LineWorkWrapper : MonoBehaviour
	{
		private Renderer[] renderers;
		private bool isSelected;
		private bool isSeeThrough;

		/// <summary>
		/// renderers stays null until this runs. Call it again after child renderers change, or the
		/// cached array goes stale.
		/// </summary>
		public void UpdateRenderers ()
		{
			renderers = GetComponentsInChildren<Renderer> ();
		}

		public void SetSelected (bool selected)
		{
			isSelected = selected;
		}

		public void SetSeeThrough (bool seeThrough)
		{
			isSeeThrough = seeThrough;
		}
	}
}
