/*
 * Moves a spawned projectile forward each frame toward a stored aim point, steering toward it
 * after a delay, and ends the flight on a physics hit, on coming near the point, or on timeout.
 * SetTarget fixes the aim point and can snap the facing, while StartProjectile arms the flight in
 * Update; the projectile does not move until StartProjectile has run. On arrival it spawns the
 * impact effect, fires onTargetReached, and then either destroys itself or stops its particle
 * system and waits for the particles to die. OnDisable clears the flags so they start false if the
 * object is enabled again.
 */
using EVROLIN;
using UnityEngine;

public class Projectile : BaseProjectile
{
    private const string autoAimGroup = "Auto Aim";

    [SerializeField] private float projectileSpeed = 5f;
    /// <summary>
    /// Seconds of flight, counted in lifetime, after which the projectile gives up and destroys
    /// itself.
    /// </summary>
    [SerializeField] private float timeout = 5f;
    [SerializeField] private GameObject impactFx;
    [SerializeField] private Transform projectileTip;

    /// <summary>
    /// Multiplier on Time.deltaTime used as the Slerp fraction when steering; it is ignored when
    /// the curve is enabled.
    /// </summary>
    [SerializeField] private float rotationSpeed = 1f;
    [SerializeField] private bool waitForParticleSystemToFinish;

    [SerializeField] private ParticleSystem projectileParticleSystem;

    /// <summary>
    /// Seconds of flight before Update starts steering; until then the projectile flies straight
    /// along its spawn facing.
    /// </summary>
    [SerializeField] private float timeBeforeAutoAim;

    [Group(autoAimGroup)]
    [SerializeField]
    private bool useCurveForRotationSpeed;

    [Group(autoAimGroup)]
    [SerializeField]
    private AnimationCurve rotationSpeedCurve;

    private GameObject target;
    private CollisionManager collisionManager;
    private Vector3 targetCenter;

    private float lifetime;

    /// <summary>
    /// Once true, steering stops for the rest of the flight.
    /// </summary>
    private bool isAligned;
    private bool started;
    private bool hasReachTarget;

    void Awake()
    {
        collisionManager = GameManagers.GetManager<CollisionManager>();
    }


    void OnDisable()
    {
        started = false;
        isAligned = false;
        hasReachTarget = false;
        target = null;
    }

    public override void StartProjectile()
    {
        lifetime = 0f;
        started = true;
    }

    public override void SetTarget(GameObject target, bool orientTowardTargetAtSpawn = true)
    {
        // A GameObject target is reduced to one position, computed once here, so targetCenter does
        // not follow the object as it moves.
        var centerTarget = ComputeTargetPositionFromGao(target);
        this.SetTarget(target, centerTarget, orientTowardTargetAtSpawn);
    }

    public override void SetTarget(Vector3 targetPos, bool orientTowardTargetAtSpawn = true)
    {
        this.SetTarget(null, targetPos, orientTowardTargetAtSpawn);
    }

    void SetTarget(GameObject target, Vector3 targetPos, bool orientTowardTargetAtSpawn)
    {
        this.target = target;
        this.targetCenter = targetPos;

        if (orientTowardTargetAtSpawn)
        {
            // An immediate snap lands exactly on the look rotation, so isAligned comes back true
            // and no later steering happens.
            this.isAligned = RotateToward(this.targetCenter, true);
        }
    }

    void Update()
    {
        // After arrival the projectile no longer moves; it only lingers until its particle system
        // is missing or no longer alive.
        if (hasReachTarget)
        {
            if (projectileParticleSystem == null || !projectileParticleSystem.IsAlive())
            {
                GaoHelpers.DestroyGao(gameObject);
            }

            return;
        }

        if (!started)
            return;

        lifetime += Time.deltaTime;

        // onTargetReached still fires on timeout, so listeners are notified the same way as for a
        // hit.
        if (lifetime > timeout)
        {
            Debug.LogWarning("The projectile have reach it's timeout before reaching it's target");
            onTargetReached.Invoke();
            GaoHelpers.DestroyGao(gameObject);
            return;
        }

        if (lifetime > timeBeforeAutoAim && !isAligned)
            isAligned = RotateToward(this.targetCenter);

        // Within 1 unit of targetCenter, steering is switched off so the projectile keeps its
        // current heading instead of turning around the point.
        if (!isAligned)
        {
            var dist = (transform.position - targetCenter).magnitude;
            if (dist < 1f) // close enough
                isAligned = true;
        }

        // This frame's step along the current facing; at speed 5 and 60 fps it is about 0.083
        // units.
        var move = projectileSpeed * Time.deltaTime * transform.forward;
        // The linecast starts from the tip when one is set, so hits are tested from the front of
        // the projectile.
        var refPos = projectileTip ? projectileTip.position : transform.position;

        // stop the projectile when colliding
        if (Physics.Linecast(refPos, refPos + move, out var hitInfo, collisionManager.ProjectileLayers))
        {
            // The root transform, not the tip, is moved onto the hit point.
            hasReachTarget = true;
            transform.position = hitInfo.point;
        }
        // stop the projectile when close to the target center
        else if (Vector3.Distance(refPos, targetCenter) <= projectileSpeed * Time.deltaTime * 5) //"5" might change the behavior when playing on slower fps computer (fps in reverse)
        {
            // The arrival threshold is five frame steps; at speed 5 and 60 fps that is within
            // about 0.42 units of targetCenter.
            hasReachTarget = true;
            transform.position = targetCenter;
        }

        if (hasReachTarget)
        {
            if (impactFx != null)
                Instantiate(impactFx, transform.position, Quaternion.identity);

            onTargetReached.Invoke();

            // With waitForParticleSystemToFinish, emission stops here and the hasReachTarget
            // branch at the top of Update destroys the object once the particles die.
            if (waitForParticleSystemToFinish && projectileParticleSystem != null)
            {
                projectileParticleSystem.Stop();
            }
            else
            {
                GaoHelpers.DestroyGao(gameObject);
            }
        }
        else
        {
            // Restarts the particle system whenever it is not playing during flight.
            if (projectileParticleSystem != null && !projectileParticleSystem.isPlaying)
                projectileParticleSystem.Play();

            transform.position += move;
        }
    }

    /// <summary>
    /// Returns true when the facing is within 1.5 degrees of the look rotation. The Slerp fraction
    /// is Time.deltaTime times the speed ratio; with a ratio of 1 at 60 fps each frame covers about
    /// 1.7 percent of the remaining angle. With the curve enabled, the ratio comes from the
    /// horizontal distance to the target, with height ignored.
    /// </summary>
    private bool RotateToward(Vector3 targetPosition, bool immediate = false)
    {
        var lookAt = Quaternion.LookRotation(targetPosition - transform.position);

        if (immediate)
        {
            transform.rotation = lookAt;
        }
        else
        {
            var ratio = rotationSpeed;
            if (useCurveForRotationSpeed)
            {
                var delta = transform.position - targetPosition;
                delta.y = 0f;
                var dist = delta.magnitude;
                ratio = rotationSpeedCurve.Evaluate(dist);
            }

            transform.rotation = Quaternion.Slerp(transform.rotation, lookAt, Time.deltaTime * ratio);
        }

        return Quaternion.Angle(lookAt, transform.rotation) < 1.5f; // rotation is close enough
    }
}
