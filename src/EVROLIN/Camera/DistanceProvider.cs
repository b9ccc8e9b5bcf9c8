/*
 * Supplies the child camera's local z offset for a CameraMode. The controller calls GetDistance on
 * mode entry and, when Dynamic is true, again every LateUpdate.
 */
using Sirenix.OdinInspector;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.Camera
{
[Serializable]
public abstract class DistanceProvider
{
  public abstract float GetDistance(CameraModeContext context);

  public virtual bool Dynamic => false;
}

[Serializable]
class Constant : DistanceProvider
{
  [SerializeField]
  [Unit(Units.Meter)]
  private float distance;
  public override bool Dynamic => false;
  public override float GetDistance(CameraModeContext context)
  {
    // Negated, so a distance of 10 yields z = -10, behind the rig.
    return -distance;
  }
}

[Serializable]
class UseOtherCameraModeDistanceProvider : DistanceProvider
{
  [SerializeField]
  private CameraMode cameraMode;
  /// <summary>
  /// Dynamic only when the referenced mode's own provider is.
  /// </summary>
  public override bool Dynamic => cameraMode != null && cameraMode.distanceProvider.Dynamic;
  public override float GetDistance(CameraModeContext context)
  {
    return cameraMode.distanceProvider.GetDistance(context);
  }
}

[Serializable]
class ConstantPerBattleSectorAltitudeDelta : DistanceProvider
{
  [SerializeField]
  [Unit(Units.Meter)]
  private float distance;
  public override bool Dynamic => false;
  public override float GetDistance(CameraModeContext context)
  {
    // For example, an AltitudeDelta of 2 and a distance of 5 give -10; since it is not dynamic, it
    // is read only on mode entry.
    return -(GameManagers.GetManager<Battle.BattleManager>().BattleSector.AltitudeDelta * distance);
  }
}

[Serializable]
class CumulativeStack : DistanceProvider
{
  [SerializeReference]
  public List<DistanceProvider> providers = new List<DistanceProvider>();
  /// <summary>
  /// Always dynamic, whatever its children are; null entries are skipped, and an empty list sums to
  /// 0.
  /// </summary>
  public override bool Dynamic => true;
  public override float GetDistance(CameraModeContext context)
  {
    float distance = 0;
    foreach (DistanceProvider distanceProvider in providers)
    {
      if (distanceProvider != null)
      {
        distance += distanceProvider.GetDistance(context);
      }
    }

    return distance;
  }
}
}
