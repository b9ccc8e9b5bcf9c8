using UnityEngine;
using UnityEngine.Events;

// A projectile launched by a card effect or a weapon: it flies to a target and tells when it reaches it.
public abstract class BaseProjectile : MonoBehaviour
{
    protected UnityEvent onTargetReached = new UnityEvent();

    private bool unparentingRequested;

    public abstract void StartProjectile();

    public abstract void SetTarget(GameObject target, bool orientTowardTargetAtSpawn = true);

    public abstract void SetTarget(Vector3 targetPos, bool orientTowardTargetAtSpawn = true);

    public virtual void SetEmitterTransform(Transform transform)
    {
    }

    public void AddTargetReachedListener(UnityAction call) => onTargetReached.AddListener(call);

    public void RemoveTargetReachedListener(UnityAction call) => onTargetReached.RemoveListener(call);

    // Detaches the projectile from its holder (e.g. a bow) at the end of the frame, keeping its world pose.
    public void RequestUnparenting() => unparentingRequested = true;

    // The center of the target's visible bounds (its position when it shows nothing).
    public Vector3 ComputeTargetPositionFromGao(GameObject target)
    {
        Bounds bounds = new Bounds(target.transform.position, Vector3.zero);
        bool found = false;
        foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>())
        {
            if (renderer.TryGetComponent(out ParticleSystem _))
                continue;
            if (found)
                bounds.Encapsulate(renderer.bounds);
            else
                bounds = renderer.bounds;
            found = true;
        }

        return bounds.center;
    }

    private void LateUpdate()
    {
        if (unparentingRequested)
        {
            unparentingRequested = false;
            transform.SetParent(null, true);
        }
    }
}
