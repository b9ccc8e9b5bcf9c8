using UnityEngine;

// Mesh overlay effect drawn over the target renderer (set by MeshFxFeedbackController).
public class OverlayFX : MonoBehaviour
{
    /// <summary>
    /// Must be assigned from outside; nothing here looks it up.
    /// </summary>
    public Renderer targetRenderer;
}
