/*
 * Plays a particle effect while the parent navigation anchor's current cell is a hideout and, when
 * a battle manager is tracked, a battle is running. OnEnable subscribes to battle and cell events
 * that re-evaluate this through UpdateEffect, and OnDisable removes them. RequestDestroy stops
 * emission, and LateUpdate returns the object to its pool once the particles have died out.
 */
using Battle;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Events;

public class StealthyFeedbackController : FeedbackControllerBase
{
    [SerializeField] private ParticleSystem feedbackParticles;

    private NavigationAnchorComponent characterAnchor;
    private BattleManager battleManager;
    /// <summary>
    /// Set by RequestDestroy and reset on enable; once set, UpdateEffect keeps the particles
    /// stopped and LateUpdate waits for them to expire before pooling.
    /// </summary>
    private bool stopRequested = false;

    void Awake()
    {
        CheckRingBufferConfiguration();
    }

    protected void OnEnable()
    {
        stopRequested = false;

        // When a debug locomotion manager exists, no battle listeners are added, and with
        // battleManager null UpdateEffect skips the battle check.
        if (GameManagers.TryGetManager<DebugLocomotionManager>() == null) // Auto-test always shows the effect
        {
            battleManager = GameManagers.GetManager<BattleManager>();

            battleManager.onBattleStart.AddListener(OnBattleStart);
            battleManager.onBattleEnd.AddListener(OnBattleEnd);
        }

        characterAnchor = GetComponentInParent<NavigationAnchorComponent>();
        UpdateEffect();
        characterAnchor.onEnterCell.AddListener(OnEnterCell);

        characterAnchor.onNewCellMate.AddListener(OnCellMateChange);
        characterAnchor.onCellMateGone.AddListener(OnCellMateChange);
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        characterAnchor.onEnterCell.RemoveListener(OnEnterCell);
        if (battleManager != null)
        {
            battleManager.onBattleStart.RemoveListener(OnBattleStart);
            battleManager.onBattleEnd.RemoveListener(OnBattleEnd);
        }

        characterAnchor.onNewCellMate.RemoveListener(OnCellMateChange);
        characterAnchor.onCellMateGone.RemoveListener(OnCellMateChange);
    }

    void UpdateEffect()
    {
        // Every condition must hold to play; for example, a hideout cell while a tracked battle
        // manager reports no battle stops the particles.
        if (characterAnchor.CurrentCell != NavigationNode.invalid && 
            characterAnchor.CurrentCell.HasFlag(CellFlags.Hideout) && 
            (battleManager == null || battleManager.IsInBattle()) && !stopRequested)
            feedbackParticles.Play();
        else
            feedbackParticles.Stop();
    }

    void OnBattleStart()
    {
        UpdateEffect();
    }

    void OnBattleEnd()
    {
        feedbackParticles.Stop();
    }

    void OnCellMateChange(NavigationAnchorComponent anchor1, NavigationAnchorComponent anchor2)
    {
        UpdateEffect();
    }

    void OnEnterCell(NavigationAnchorComponent anchor, GridNodeID nodeID)
    {
        UpdateEffect();
    }
    
    protected override void LateUpdate()
    {
        base.LateUpdate();
        // IsAlive stays true until the emitted particles have expired, so pooling waits for them
        // to finish after Stop.
        if (stopRequested && !feedbackParticles.IsAlive())
            GetComponent<PoolablePrefab>().ReturnToPool();
    }

    public override void RequestDestroy()
    {
        // Repeated requests are harmless because Stop runs only on the first one.
        if (stopRequested == false)
        {
            stopRequested = true;
            feedbackParticles.Stop();
        }
    }

    void CheckRingBufferConfiguration()
    {
        // Passing true also checks particle systems on inactive children.
        var allParticles = GetComponentsInChildren<ParticleSystem>(true);
        foreach (var ps in allParticles)
        {
            if (ps.main.ringBufferMode == ParticleSystemRingBufferMode.PauseUntilReplaced)
            {
                Debug.LogError(
                    $"StealthyFeedbackController: ParticleSystem '{GetHierarchyPath(ps.transform)}' has Ring Buffer set to PauseUntilReplaced. " +
                    "This prevents particles from expiring and may keep IsAlive() true indefinitely. " +
                    "Consider setting Ring Buffer to Disabled or OverwriteOldest.",
                    ps);
            }
        }
    }

    /// <summary>
    /// Builds a slash-separated path from the root, e.g. 'Sparks' under 'Fx' under 'Root' gives
    /// 'Root/Fx/Sparks'.
    /// </summary>
    static string GetHierarchyPath(Transform t)
    {
        var path = t.name;
        var p = t.parent;
        while (p != null)
        {
            path = p.name + "/" + path;
            p = p.parent;
        }
        return path;
    }
}
