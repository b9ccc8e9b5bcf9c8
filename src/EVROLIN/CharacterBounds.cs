/*
 * Reports a character's height as the vertical size of a serialized selection collider's
 * world-space bounds.
 */
using UnityEngine;

namespace EVROLIN
{
    ///<summary>
    ///Object that has bounds.
    ///</summary>
    public class CharacterBounds : MonoBehaviour
    {
        [SerializeField] private Collider selectionCollider;

        public float GetCharacterHeight()
        {
            return selectionCollider.bounds.size.y;
        }
    }
}
