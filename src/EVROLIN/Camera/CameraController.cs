/*
 * Moves a camera rig each frame toward the target position, distance and yaw supplied by the
 * active CameraMode and its providers. SetCameraMode installs a CameraModeContext, which is either
 * reused from a per-mode dictionary, copied from the current context, or built from the rig. It
 * also picks the first matching transition and reads the providers once. LateUpdate then re-reads
 * only the Dynamic providers, smooths rotation and then position, and clears the one-frame snap
 * flag. The rig transform carries position and yaw, while the child Camera is offset locally by
 * the up offset and the distance.
 */
using Drawing;
using EVROLIN.DebugGUI;
using System.Collections.Generic;
using UnityEngine;


namespace EVROLIN.Camera
{
/// <summary>
/// Per-mode state shared by the controller and the providers: the user rotation in quarter turns,
/// the motion flags and the last rig position.
/// </summary>
public class CameraModeContext
{
  public CameraModeContext(CameraController cameraController, CameraMode cameraMode)
  {
    currentCameraPosition = cameraController.transform.position;
    this.cameraController = cameraController;
    ComputeTargetUserRotation(cameraController, cameraMode, 0);
  }

  /// <summary>
  /// Carries the position and motion flags over from the previous context, but immediateMove and
  /// rotationSpeed start at their defaults.
  /// </summary>
  public CameraModeContext(CameraModeContext other, CameraMode cameraMode)
  {
    currentCameraPosition = other.currentCameraPosition;
    cameraController = other.cameraController;
    isMoving = other.isMoving;
    isRotating = other.isRotating;
    ComputeTargetUserRotation(cameraController, cameraMode, other.targetUserRotation);
  }

  private void ComputeTargetUserRotation(CameraController cameraController, CameraMode cameraMode, int previousUserRotation)
  {
    if (cameraMode.InitialUserRotationMode == CameraMode.InitialUserRotation.Set)
    {
      targetUserRotation = cameraMode.InitialUserRotationValue;
    }
    else if (cameraMode.InitialUserRotationMode == CameraMode.InitialUserRotation.MatchCurrentCameraRotation)
    {
      // Truncates the yaw, then uses integer division by 90; for example, a yaw of 200 gives 2
      // (180 degrees) and a yaw of 89.9 gives 0.
      targetUserRotation = (int)cameraController.transform.localEulerAngles.y / 90;
    }
    else
    {
      // Any other initial rotation mode keeps the previous value, which is 0 when the context is
      // built from the controller.
      targetUserRotation = previousUserRotation;
    }
  }

  /// <summary>
  /// Counted in quarter turns; UpdateCameraRotation multiplies it by 90.
  /// </summary>
  public int targetUserRotation = 0;
  public bool isMoving;
  /// <summary>
  /// One-shot request to snap position; UpdateCameraPosition consumes it and resets it.
  /// </summary>
  public bool immediateMove = false;
  public bool isRotating;
  /// <summary>
  /// Absolute yaw velocity from SmoothDampAngle, in degrees per second.
  /// </summary>
  public float rotationSpeed = 0f;
  public CameraController cameraController;
  public Vector3 currentCameraPosition;
}

public class CameraController : MonoBehaviour
{
  private UnityEngine.Camera cameraGameObject;
  public UnityEngine.Camera Camera => cameraGameObject;

  // Two modes are available : the current one (used to provide position, distance and rotation).
  // And savedContext that has context for previous mode.
  private CameraModeContext currentCameraContext;
  private CameraMode currentCameraMode;

  private Vector3 targetPosition;
  private Transform referenceTransform;

  private bool immediateUpdate = false;

  // Used in SmoothDamp calls to keep track of the velocity
  private float rotationXVelocity;
  private float rotationYVelocity;
  private Vector3 translationVelocity;
  private Vector3 mainCameraVelocity;

  [SerializeField] private List<CameraModeTransition> cameraModeTransition = new List<CameraModeTransition>();
  /// <summary>
  /// Only filled when leaving a mode whose context is preserved; a restored context keeps its own
  /// user rotation.
  /// </summary>
  private Dictionary<CameraMode, CameraModeContext> savedContext = new Dictionary<CameraMode, CameraModeContext>();

  /// <summary>
  /// While set, its smooth time replaces the mode's and the speed caps are lifted; it is timed with
  /// realtimeSinceStartup, so timeScale does not affect it.
  /// </summary>
  private CameraModeTransition currentTransition;
  private float transitionStartTime;

  private float cameraDistance;

  [SerializeField] private bool drawDebug;

  /// <summary>
  /// Kept disabled until the first LateUpdate that has a mode, so it only runs after the rig has
  /// been placed.
  /// </summary>
  private EVROLIN.WorldMap.CameraLocus cameraLocus;

  public CameraMode GetCurrentCameraMode()
  {
    return currentCameraMode;
  }

  public CameraModeContext CurrentCameraContext => currentCameraContext;

  void Awake()
  {
    cameraGameObject = GetComponentInChildren<UnityEngine.Camera>();
    if (TryGetComponent(out cameraLocus))
    {
      cameraLocus.enabled = false;
    }
  }

  /// <summary>
  /// Only applies in UserRotation mode. C# % keeps the sign, so turning -1 from 0 stays at -1 (-90
  /// degrees), which is the same yaw as 3.
  /// </summary>
  public void AddCameraRotation(int rotation)
  {
    if (currentCameraContext != null && currentCameraMode.RotationMode == CameraMode.CameraRotationMode.UserRotation)
    {
      currentCameraContext.targetUserRotation += rotation;
      // Wrap rotation within a single turn
      currentCameraContext.targetUserRotation %= 4;
    }
  }

  /// <summary>
  /// Switching to the current mode does nothing, not even updating referenceTransform.
  /// </summary>
  public void SetCameraMode(CameraMode newCameraMode, Transform referenceTransform)
  {
    if (newCameraMode != currentCameraMode)
    {
      this.referenceTransform = referenceTransform;
      CameraMode previousCameraMode = currentCameraMode;

      // Must run before currentCameraMode changes, because GetOrCreateContext saves the outgoing
      // context under the outgoing mode.
      currentCameraContext = GetOrCreateContext(newCameraMode);
      currentCameraMode = newCameraMode;

      OnEnterCameraMode(currentCameraMode, previousCameraMode);
    }
  }

  public bool IsMoving()
  {
    return currentCameraContext != null && currentCameraContext.isMoving;
  }

  private CameraModeContext GetOrCreateContext(CameraMode cameraMode)
  {
    // Saving requires the outgoing mode to opt in and the incoming mode not to veto it.
    if (currentCameraContext != null && currentCameraMode && currentCameraMode.preserveContextBetweenCameraMode && !cameraMode.preventContextPreservationOfPreviousCameraMode)
    {
      savedContext[currentCameraMode] = currentCameraContext;
    }

    if (savedContext.ContainsKey(cameraMode))
    {
      return savedContext[cameraMode];
    }

    // Without a saved context, a new one is derived from the current one, or from the rig
    // transform on the very first switch.
    if (currentCameraContext != null)
    {
      return new CameraModeContext(currentCameraContext, cameraMode);
    }

    return new CameraModeContext(this, cameraMode);
  }

  private void OnEnterCameraMode(CameraMode cameraMode, CameraMode previousCameraMode)
  {
    // Check if transition is defined between the two camera
    foreach (CameraModeTransition transition in cameraModeTransition)
    {
      // Null from/to act as wildcards, and the first match in list order wins. If nothing matches,
      // a transition still running from an earlier switch stays in effect.
      if (transition.from == null || transition.from == previousCameraMode)
      {
        if (transition.to == null || transition.to == cameraMode)
        {
          currentTransition = transition;
          transitionStartTime = Time.realtimeSinceStartup;
          break;
        }
      }
    }

    // The next LateUpdate then snaps both rotation and position instead of smoothing them.
    if (previousCameraMode == null || cameraMode.cameraCutIn)
    {
      // First update or when requested should not perform a aight movement
      immediateUpdate = true;
    }

    // Providers are read once on entry; LateUpdate re-reads only the ones marked Dynamic.
    if (currentCameraMode.positionProvider != null)
    {
      targetPosition = currentCameraMode.positionProvider.GetPosition(currentCameraContext);
    }

    if (currentCameraMode.distanceProvider != null)
    {
      cameraDistance = currentCameraMode.distanceProvider.GetDistance(currentCameraContext);
    }
  }

  void LateUpdate()
  {
    // The transition ends once more real time than its duration has passed since it started.
    if (currentTransition != null && Time.realtimeSinceStartup - transitionStartTime > currentTransition.time)
    {
      currentTransition = null;
    }

    if (currentCameraMode)
    {
      if (currentCameraMode.positionProvider != null && currentCameraMode.positionProvider.Dynamic)
      {
        targetPosition = currentCameraMode.positionProvider.GetPosition(currentCameraContext);
      }

      if (currentCameraMode.distanceProvider != null && currentCameraMode.distanceProvider.Dynamic)
      {
        cameraDistance = currentCameraMode.distanceProvider.GetDistance(currentCameraContext);
      }

      UpdateCameraRotation();
      UpdateCameraPosition();
      // Cleared after both updates, so rotation and position snap on the same frame.
      immediateUpdate = false;

      if (cameraLocus && !cameraLocus.enabled)
      {
        cameraLocus.enabled = true;
      }
    }

    if (drawDebug)
    {
      using (Drawing.CommandBuilder.ScopeLineWidth scoped = Draw.ingame.WithLineWidth(5.0f))
      using (Drawing.CommandBuilder.ScopeColor scoped2 = Draw.ingame.WithColor(Color.red))
      {
        // Within about 0.316 units (a squared distance of 0.1), only the rig sphere is drawn; the
        // return leaves the using scopes after all camera work is done.
        if ((targetPosition - transform.position).sqrMagnitude < 0.1f)
        {
          Draw.ingame.SphereOutline(transform.position, 1.0f);
          return;
        }

        Draw.ingame.SphereOutline(transform.position, 1.0f);
        Draw.ingame.SphereOutline(targetPosition, 1.0f);
        Draw.ingame.Arrow(transform.position, targetPosition);
      }
    }
  }

  private void UpdateCameraPosition()
  {
    if (immediateUpdate || currentCameraContext.immediateMove)
    {
      transform.position = targetPosition;
      // The child camera sits cameraUpOffset below the rig and cameraDistance along local z;
      // Constant providers return negative distances, which place it behind the rig.
      cameraGameObject.transform.localPosition = new Vector3(0, -currentCameraMode.cameraUpOffset, cameraDistance);
      currentCameraContext.isMoving = false;
      currentCameraContext.immediateMove = false;
      // Zeroing the velocity makes the next smoothed move start from rest.
      translationVelocity = Vector3.zero;
    }
    else
    {
      float smoothTime = currentTransition != null ? currentTransition.smooth : currentCameraMode.cameraSmooth;
      float maxSpeed = currentTransition != null ? Mathf.Infinity : currentCameraMode.maxTranslationSpeed;
      Vector3 previousPos = transform.position;
      transform.position = Vector3.SmoothDamp(transform.position, targetPosition, ref translationVelocity, smoothTime, maxSpeed);
      // Counts as moving when the rig travelled more than 0.001 units this frame.
      currentCameraContext.isMoving = (previousPos - transform.position).magnitude > 0.001;
      cameraGameObject.transform.localPosition = Vector3.SmoothDamp(
        cameraGameObject.transform.localPosition,
        new Vector3(0, -currentCameraMode.cameraUpOffset, cameraDistance),
        ref mainCameraVelocity,
        smoothTime,
        maxSpeed);
    }

    // Providers read this position from the context on their next query.
    currentCameraContext.currentCameraPosition = transform.position;
  }

  private void UpdateCameraRotation()
  {
    Vector3 newAngles = transform.localEulerAngles;
    // For example, a user rotation of 1, a YRotation of 45 and a reference yaw of 30 give 90 + 45
    // + 30 = 165.
    float targetYRotation = currentCameraContext.targetUserRotation * 90 + currentCameraMode.YRotation;
    if (referenceTransform != null)
    {
      targetYRotation += referenceTransform.eulerAngles.y;
    }

    if (currentCameraMode.RotationMode == CameraMode.CameraRotationMode.AutoRotation)
    {
      // Replaces the user and reference yaw with a target 179 degrees ahead of the current yaw, so
      // SmoothDampAngle keeps turning the same way every frame.
      targetYRotation = newAngles.y + 179;
    }

    // Only immediateUpdate snaps rotation; the context's immediateMove affects position alone.
    if (immediateUpdate)
    {
      newAngles.x = currentCameraMode.XRotation;
      newAngles.y = targetYRotation;
      currentCameraContext.isRotating = false;
      currentCameraContext.rotationSpeed = 0f;
    }
    else
    {
      float smoothTime = currentTransition != null ? currentTransition.smooth : currentCameraMode.cameraSmooth;
      float maxSpeed = currentTransition != null ? Mathf.Infinity : currentCameraMode.MaxRotationSpeed;

      newAngles.x = Mathf.SmoothDampAngle(newAngles.x, currentCameraMode.XRotation, ref rotationXVelocity, smoothTime, maxSpeed);
      newAngles.y = Mathf.SmoothDampAngle(newAngles.y, targetYRotation, ref rotationYVelocity, smoothTime, maxSpeed);
      currentCameraContext.rotationSpeed = Mathf.Abs(rotationYVelocity);
      // Only yaw speed counts; the threshold is 0.01 degrees per second.
      currentCameraContext.isRotating = currentCameraContext.rotationSpeed > 0.01;
    }

    transform.localEulerAngles = newAngles;
  }

  /// <summary>
  /// Reads Camera, so it relies on Awake having found a child camera.
  /// </summary>
  public void DrawDebugGUI()
  {
    drawDebug = GUILayout.Toggle(drawDebug, "Draw Debug");
    DebugGUI.Helpers.LabelField("nearClipPlane", Camera.nearClipPlane);
    DebugGUI.Helpers.LabelField("farClipPlane", Camera.farClipPlane);
    DebugGUI.Helpers.LabelField("IsMoving", currentCameraContext != null && currentCameraContext.isMoving);
    DebugGUI.Helpers.LabelField("IsRotating", currentCameraContext != null && currentCameraContext.isRotating);
    if (currentCameraContext != null)
    {
      DebugGUI.Helpers.LabelField("UserRotation", currentCameraContext.targetUserRotation);
    }
    if (currentTransition != null)
    {
      DebugGUI.Helpers.LabelField("Camera Transition",
                         new List<string>
                         {
                           currentTransition.from ? currentTransition.from.name : "null",
                           currentTransition.to ? currentTransition.to.name : "null",
                           $"{currentTransition.time}s",
                           $"{currentTransition.smooth}"
                         });
    }
  }

  /// <summary>
  /// Null from/to match any mode, time is the duration in seconds, and smooth replaces the mode's
  /// cameraSmooth.
  /// </summary>
  [System.Serializable]
  private class CameraModeTransition
  {
    public CameraMode from;
    public CameraMode to;
    public float time = 1.0f;
    public float smooth = 0.5f;
  }
}
}
