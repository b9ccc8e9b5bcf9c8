using DigitalRuby.ThunderAndLightning;
using UnityEngine;

public class LightningProjectile : BaseProjectile
{
    #region PROPERTIES

    // Needed components or data
    [SerializeField] LightningBoltPrefabScript lightningBolt;
    [SerializeField] bool attachSourceToEmitter;
    // Parameters
    [SerializeField] float duration = 3;
    /// <summary>
    /// A negative delay disables the timed call; onTargetReached then fires only when the duration
    /// runs out.
    /// </summary>
    [SerializeField] float targetReachDelay = -1;

    #endregion

    // Data 
    float lifetime;
    bool hasCalledTargetReached;
    bool started;

    /// <summary>
    /// Stops the timer so a disabled, re-enabled projectile waits for StartProjectile again.
    /// </summary>
    private void OnDisable()
    {
        started = false;
    }

    public override void StartProjectile() 
    {
        lifetime = 0;
        started = true;
    }
    // Always use target position as center
    public override void SetTarget(GameObject target, bool orientTowardTargetAtSpawn = true) 
    {
        var pos = ComputeTargetPositionFromGao(target);
        lightningBolt.Destination.transform.position = pos;
    }
    // Always use target position as center
    public override void SetTarget(Vector3 targetPos, bool orientTowardTargetAtSpawn = true) 
    { 
        lightningBolt.Destination.transform.position = targetPos; 
    }

    // Will attach the lightning bolt to the weapon if attachSourceToEmitter is true
    public override void SetEmitterTransform(Transform transform)
    {
        // Parenting makes the bolt source follow the emitter; otherwise it stays where it spawned.
        if (attachSourceToEmitter)
            lightningBolt.Source.transform.SetParent(transform);
    }

    private void Update()
    {
        // wait start frame (target can be any game object)
        if (started)
        {
            lifetime += Time.deltaTime;

            // Strict comparison: a delay of 0 fires on the first frame with a positive deltaTime.
            if (lifetime > targetReachDelay && targetReachDelay >= 0 && !hasCalledTargetReached)
            {
                onTargetReached.Invoke();
                hasCalledTargetReached = true;
            }

            if (lifetime > duration)
            {
                // Ensures onTargetReached fires at most once before the object is destroyed.
                if (!hasCalledTargetReached)
                {
                    onTargetReached.Invoke();
                }

                Destroy(gameObject);
            }
        }
    }
}
