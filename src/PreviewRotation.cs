/*
 * Resets this object's local position to zero and local rotation to identity on Start, and exposes
 * the same reset to callers.
 */
using UnityEngine;

public class PreviewRotation : MonoBehaviour
{
    void Start()
    {
        ResetPreviewRotation();
    }

    public void ResetPreviewRotation()
    {
        transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
    }
}
