/*
 * Drives one particle system for a pooled feedback. After enable it can pause the particles once
 * pauseParticlesSystemAfter seconds have passed. RequestDestroy ends the effect by stopping or
 * resuming the particles, or it returns or destroys the object when the particles lack PoolableFx.
 */
using UnityEngine;

/// <summary>
/// Plays only one particle and kills it after it's over
/// </summary>
public class FeedbackController : FeedbackControllerBase
{
    [SerializeField] ParticleSystem feedbackParticles;
    [SerializeField] float pauseParticlesSystemAfter;

    float pauseTime;
    bool stopRequested;

    /// <summary>
    /// Pauses once when the deadline passes; resetting pauseTime to 0 prevents a second pause, and
    /// stopRequested prevents a pause after a destroy request.
    /// </summary>
    void Update()
    {
        if (pauseTime > 0
            && Time.time > pauseTime
            && !stopRequested)
        {
            if (feedbackParticles != null)
            {
                feedbackParticles.Pause(true);
            }

            pauseTime = 0;
        }
    }
    virtual protected void OnEnable()
    {
        if (pauseParticlesSystemAfter > 0)
        {
            pauseTime = Time.time + pauseParticlesSystemAfter;
        }
    }
    /// <summary>
    /// Resets per-use state so a reused instance starts fresh on its next enable.
    /// </summary>
    override protected void OnDisable()
    {
        stopRequested = false;
        pauseTime = 0;
    }
    public override void RequestDestroy()
    {
        if (feedbackParticles != null)
        {
            stopRequested = true;
            
            if (feedbackParticles.TryGetComponent(out PoolableFx _))
            {
                // With no pause delay the particles are stopped; with one, they resume if already
                // paused, and stopRequested blocks any later pause.
                if (pauseParticlesSystemAfter == 0)
                {
                    feedbackParticles.Stop();
                }
                else if (feedbackParticles.isPaused)
                {
                    feedbackParticles.Play();
                }
            }
            else
            {
                Debug.LogWarning("FeedbackController.RequestDestroy called on a FeedbackController without PoolableFx component.");

                if (TryGetComponent(out PoolablePrefab poolablePrefab))
                {
                    poolablePrefab.ReturnToPool();
                }
                else
                {
                    Debug.LogWarning("FeedbackController.RequestDestroy called on a FeedbackController without PoolablePrefab component. Destroying GameObject.");
                    Destroy(gameObject);
                }
            }
        }
    }
}
