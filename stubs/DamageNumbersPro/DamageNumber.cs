// Stand-in for Damage Numbers Pro (DamageNumbersPro): a popup number; Spawn clones the prefab at a position, keeps its number and texts, and the clone is destroyed after its lifetime.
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
        [SerializeField] private float lifetime = 2f;

        public DamageNumber Spawn(Vector3 newPosition)
        {
            var spawned = Instantiate(this, newPosition, Quaternion.identity);
            Destroy(spawned.gameObject, lifetime);
            return spawned;
        }

        public DamageNumber Spawn(Vector3 newPosition, float newNumber)
        {
            var spawned = Spawn(newPosition);
            spawned.number = newNumber;
            return spawned;
        }
    }
}
