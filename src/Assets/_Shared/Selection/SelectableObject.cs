/*
 * Forwards select, drag and release calls to inspector-wired events, adding this component's own
 * GameObject so that one listener can serve many selectable objects.
 */
using UnityEngine;
using UnityEngine.Events;

public class SelectableObject : MonoBehaviour
{
    #region PROPERTIES

    public UnityEvent<Vector2, Vector3, GameObject> onSelect;
    public UnityEvent<Vector2, Vector2, GameObject> onDrag;
    public UnityEvent<GameObject> onRelease;

    #endregion

    public void OnSelect(Vector2 screenPos, Vector3 hitPos)
    {
        onSelect.Invoke(screenPos, hitPos, gameObject);
    }

    /// <summary>
    /// The drag offset is passed through unchanged, along with the current screen position.
    /// </summary>
    public void OnDrag(Vector2 screenPos, Vector2 dragOffset)
    {
        onDrag.Invoke(screenPos, dragOffset, gameObject);
    }

    public void OnRelease()
    {
        onRelease.Invoke(gameObject);
    }
}
