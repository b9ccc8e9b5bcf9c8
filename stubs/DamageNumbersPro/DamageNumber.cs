// Stand-in for Damage Numbers Pro (DamageNumbersPro): a popup number; Spawn clones the prefab at a position and keeps its number and texts.
using UnityEngine;

namespace DamageNumbersPro
{
    public class DamageNumber : MonoBehaviour
    {
        public bool enableNumber = true;
        public float number;
        public bool enableLeftText;
        public string leftText = "";
        public bool enableRightText;
        public string rightText = "";

        public DamageNumber Spawn(Vector3 newPosition)
        {
            return Instantiate(this, newPosition, Quaternion.identity);
        }

        public DamageNumber Spawn(Vector3 newPosition, float newNumber)
        {
            var spawned = Spawn(newPosition);
            spawned.number = newNumber;
            return spawned;
        }
    }
}
