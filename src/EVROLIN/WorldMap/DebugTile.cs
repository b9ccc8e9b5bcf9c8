using TMPro;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    /// <summary>Debug display of a navigation cell: a wall per side without neighboor, and the cell's flags.</summary>
    public class DebugTile : MonoBehaviour
    {
        [SerializeField] private GameObject[] walls = new GameObject[4];
        [SerializeField] private TMP_Text label;

        /// <summary>
        /// Indices outside the wall array and unassigned entries are ignored, so an invalid
        /// direction does nothing.
        /// </summary>
        public void SetWall(int direction, bool wall)
        {
            if (direction >= 0 && direction < walls.Length && walls[direction] != null)
                walls[direction].SetActive(wall);
        }

        public void SetText(string text)
        {
            if (label != null)
                label.text = text;
        }
    }
}
