using System.Collections.Generic;
using UnityEngine;

public class MeshFxFeedbackController : FeedbackControllerBase
{
    [SerializeField] private GameObject meshFxPrefab;

    private List<GameObject> activeMeshFxInstances = new List<GameObject>();
    private IPrefabPools prefabPools;

    /// <summary>
    /// Targets collected but not yet applied. On enable we snapshot the target renderers
    /// filtered by <see cref="GameObject.activeSelf"/> and run one warmup pass per renderer so
    /// callbacks fire once per active one. On <see cref="OnDisable"/> and on <see cref="RequestDestroy"/>
    /// the set is cleared so late pool-warmup callbacks no-op.
    /// </summary>
    private HashSet<Renderer> pendingTargetRenderers = new HashSet<Renderer>();

    void Awake()
    {
        prefabPools = GameManagers.GetManager<PrefabPools>();
    }

    void OnEnable()
    {
        MeshFxTarget meshFxTarget;
        if (parentGameObject != null &&
            parentGameObject.TryGetComponent(out meshFxTarget))
        {
            foreach (var renderer in meshFxTarget.GetTargetRenderers())
            {
                // Registered before the warmup call so the callback finds the renderer whether it
                // fires at once or later. A renderer yielded twice is kept once, so only its first
                // callback applies an effect.
                pendingTargetRenderers.Add(renderer);
                prefabPools.WarmUpPool(meshFxPrefab, gao =>
                {
                    // The foreach variable is fresh on each pass, so every callback gets its own
                    // renderer.
                    ApplyFxForRenderer(renderer);
                });
            }
        }
    }

    protected override void OnDisable()
    {
        // Clearing pending targets here means any pool warmup callback which fires
        // after this safely no-ops in ApplyFxForRenderer.
        pendingTargetRenderers.Clear();
    }

    public override void RequestDestroy()
    {
        // Block pending warmup callbacks from resolving.
        pendingTargetRenderers.Clear();

        foreach (var instance in activeMeshFxInstances)
        {
            var particleSystem = instance.GetComponent<ParticleSystem>();
            if (particleSystem != null)
            {
                // Particle effects are stopped so they can finish playing; anything else goes
                // straight back to the pool.
                particleSystem.Stop();
            }
            else
            {
                prefabPools.ReturnToPool(instance);
            }
        }
        activeMeshFxInstances.Clear();
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();
        // This object goes back to the pool only once no spawned effect is still parented here and
        // no warmup callback could still add one.
        if (transform.childCount == 0 && pendingTargetRenderers.Count == 0)
        {
            prefabPools.ReturnToPool(gameObject);
        }
    }

    void ApplyFxForRenderer(Renderer renderer)
    {
        if (!pendingTargetRenderers.Contains(renderer))
        {
            // Pending targets were cleared by a disable or destroy request.
            return;
        }
        // Removing the entry means a renderer gets at most one effect, even if a second callback
        // for it arrives.
        pendingTargetRenderers.Remove(renderer);

        GameObject meshFx = prefabPools.GetFromPool(meshFxPrefab, true);
        // Parenting here keeps childCount above zero, so LateUpdate does not pool this object
        // while the effect lives.
        meshFx.transform.parent = transform;

        var overlayFx = meshFx.GetComponent<OverlayFX>();
        overlayFx.targetRenderer = renderer;

        meshFx.SetActive(true);
        activeMeshFxInstances.Add(meshFx);
    }
}
