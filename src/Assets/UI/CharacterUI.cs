/*
 * Places a world-space UI above a character and turns it toward the camera in each LateUpdate. The
 * height is set once in Start, or every frame when updateHeightEachFrame is on. Subclasses show or
 * hide the canvas through ShowUi.
 */
using EVROLIN.Camera;
using UnityEngine;
using UnityEngine.UI;

public class CharacterUI : MonoBehaviour
{
    [SerializeField] private Canvas uiCanvas;
    [SerializeField] private float uiOffset = 1f;
    [SerializeField] private bool updateHeightEachFrame;

    [SerializeField] protected EVROLIN.Character character;
    [SerializeField] private bool testMode;

    private EVROLIN.CharacterBounds characterBounds;
    private CameraManager cameraManager;
    protected bool TestMode => testMode;

    protected virtual void Awake()
    {
        cameraManager = GameManagers.TryGetManager<CameraManager>();
    }

    protected void ShowUi(bool show)
    {
        uiCanvas.gameObject.SetActive(show);
    }

    /// <summary>
    /// Caches CharacterBounds on first use; if the character has none, the position is left
    /// unchanged and the lookup is tried again on the next call.
    /// </summary>
    private void UpdateHeight()
    {
        if (characterBounds == null)
            characterBounds = character.GetComponent<EVROLIN.CharacterBounds>();

        if (characterBounds != null)
            transform.position = character.transform.position + Vector3.up * (characterBounds.GetCharacterHeight() + uiOffset);
    }

    protected virtual void Start()
    {
        UpdateHeight();
    }

    void LateUpdate()
    {
        // align the ui with the camera
        var ratio = cameraManager != null ? Mathf.Clamp((cameraManager.VerticalRotation - 50f) / 40f, 0f, 1f) : 1f;
        // The ratio blends from a yaw-only facing, with camera forward flattened to the
        // horizontal, to the full camera rotation as the camera's vertical rotation goes from 50
        // to 90; for example 70 gives 0.5. Without a CameraManager the full camera rotation is
        // used.
        var lookAt = Camera.main.transform.rotation;
        var forward = Camera.main.transform.forward;
        forward.y = 0f;
        var forwardLookAt = Quaternion.LookRotation(forward);
        transform.rotation = Quaternion.Lerp(forwardLookAt, lookAt, ratio);

        if (updateHeightEachFrame)
            UpdateHeight();
    }
}
