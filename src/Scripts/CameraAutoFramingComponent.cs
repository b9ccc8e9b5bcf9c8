using UnityEngine;

internal class CameraAutoFramingComponent : MonoBehaviour
{
    [SerializeField] private GameObject gameObjectToFrame;

    [SerializeField] private bool ignoreCharacterWidth;

    // Called when the component becomes enabled
    private void OnEnable()
    {
        // Get the Camera component on the camera object
        if (gameObjectToFrame && TryGetComponent<Camera>(out var camera))
        {
            FrameGameObject(camera, gameObjectToFrame);
        }
    }

    private void UpdateFraming()
    {
        // Get the Camera component on the camera object
        if (gameObjectToFrame && TryGetComponent<Camera>(out var camera))
        {
            FrameGameObject(camera, gameObjectToFrame);
        }
    }

    /// <summary>
    /// Moves the camera back along its current view direction until the whole model fits, then aims
    /// at it.
    /// </summary>
    private void FrameGameObject(Camera camera, GameObject gao)
    {
        // Calculate the bounding box of the model
        Bounds modelBounds = ComputeGaoBoundingBox(gao);

        float characterWidth = modelBounds.size.x;
        // Height is twice the center's rise above the pivot. For example, a center 0.9 above the
        // pivot gives 1.8.
        float characterHeight = (modelBounds.center.y - gao.transform.position.y) * 2f;

        // The distance at which half the height fills half the vertical FOV. Height 2 at 60
        // degrees gives 1/tan(30°), about 1.73.
        float minimumDistanceToFrameCharacterHeight = characterHeight * 0.5f / Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float minimumDistanceToFrameCharacterWidth = ignoreCharacterWidth ? minimumDistanceToFrameCharacterHeight : characterWidth * 0.5f / (Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * camera.aspect);
        // The larger distance wins, so both width and height fit.
        float minimumDistanceToFrameCharacter = Mathf.Max(minimumDistanceToFrameCharacterWidth, minimumDistanceToFrameCharacterHeight);

        var cameraLookAtPos = modelBounds.center;

        if (characterWidth / characterHeight > 1)
        {
            //the character's width goes beyond his height, move the camera point of focus upper to take it in account
            float characterWidthOvershootHeight = (2f * minimumDistanceToFrameCharacter * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) - characterHeight) * 0.5f; //(half of) the overshoot of the character width beyond his height with the minimum distance
            // Raises the focus by half the vertical view left over. Height 1, width 2, aspect 1
            // and FOV 90 give distance 1 and a shift of 0.5.
            cameraLookAtPos += Vector3.up * characterWidthOvershootHeight;
        }

        // Calculate the desired camera position
        var cameraOffsetPosRelativeToModel = camera.transform.TransformVector(Vector3.back * minimumDistanceToFrameCharacter);
        
        // The offset follows the camera's existing orientation, and LookAt then re-aims it at the
        // focus.
        camera.transform.position = cameraLookAtPos + cameraOffsetPosRelativeToModel;
        camera.transform.LookAt(cameraLookAtPos);
    }

    private static Bounds ComputeGaoBoundingBox(GameObject gao)
    {
        Bounds bounds = new Bounds();
        var renderers = gao.GetComponentsInChildren<Renderer>();
        if (renderers != null && renderers.Length > 0)
        {
            // Starting from the first renderer keeps the origin out of the box. With no renderers,
            // zero-size bounds at the origin are returned.
            bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
        }

        return bounds;
    }
}
