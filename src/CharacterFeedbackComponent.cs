using DG.Tweening;
using UnityEngine;

/// <summary>
/// Calculates character height from attributes or renderers, to spawn feedbacks at correct hight level
/// </summary>
public class CharacterFeedbackComponent : FeedbackComponent
{
    //for size differences in selectable overworld characters
    [SerializeField]
    float characterScale = 1;

    [SerializeField]
    //used in Overworld
    GameObject targetCandidateEffect;
    
    float characterHeight;
    /// <summary>
    /// Without renderers or a CharacterController this stays 0, so spawned feedbacks sit at the
    /// pivot instead of the base default of 2.
    /// </summary>
    protected override float FeedbackScale => characterScale;
    protected override float YOffset => characterHeight;

    protected override void Awake()
    {
        base.Awake();

        //scale target candidate effect
        if (targetCandidateEffect != null)
        {
            // Multiplies the scene scale rather than setting it, so it must run only once per
            // instance. Awake runs once, OnActivate may run many times.
            targetCandidateEffect.transform.localScale *= characterScale;
        }
    }

    protected override void OnActivate()
    {
        //subscribe to OnDeath event
        if (TryGetComponent(out EVROLIN.LifeComponent lifeComponent))
        {
            // Runs on every enable. OnDeactivate removes the same listener, so enable/disable
            // cycles never stack death callbacks.
            lifeComponent.onDie.AddListener(StopFeedbacksOnDeath);
        }

        //try measure renderer height
        float height = CalculateHeight();

        //use measured height
        if (!float.IsNaN(height))
        {
            // A measured height of 0 still counts as measured. If every renderer is a particle
            // system, the bounds stay zero-sized and the CharacterController fallback is skipped.
            characterHeight = height;
        }
        else if (TryGetComponent(out CharacterController characterController))
        {
            //use chracter controller height
            characterHeight = characterController.height;
        }

        //disable indicator
        SetAsTargetCandidate(false);
        
        // Height must be set before base activation, because that may spawn feedbacks that read
        // YOffset.
        base.OnActivate();
    }

    protected override void OnDeactivate()
    {
        //unsubscribe to OnDeath event
        if (TryGetComponent(out EVROLIN.LifeComponent lifeComponent))
        {
            lifeComponent.onDie.RemoveListener(StopFeedbacksOnDeath);
        }
        base.OnDeactivate();
    }

    public void SetAsTargetCandidate(bool isCandidate)
    {
        if (targetCandidateEffect == null)
        {
            return;
        }
        targetCandidateEffect.SetActive(isCandidate);
    }

    //combined height of all renderers on object, particles excluded
    private float CalculateHeight()
    {
        Renderer[] renderers = GetComponentsInChildren<Renderer>();

        //is there any renderer?
        if (renderers.Length == 0)
        {
            return float.NaN;
        }

        // Initialize with zero sized bounds at the character position
        Bounds combinedBounds = new Bounds(transform.position, Vector3.zero);

        foreach (Renderer renderer in renderers)
        {
            // Only skips renderers on the same GameObject as a ParticleSystem.
            if ( ! renderer.TryGetComponent (out ParticleSystem _))
            {
                combinedBounds.Encapsulate(renderer.bounds);
            }
        }

        // The height is from the world y coordinate to the max bounds y coordinate
        return combinedBounds.center.y + combinedBounds.extents.y - transform.position.y;
    }
   
}
