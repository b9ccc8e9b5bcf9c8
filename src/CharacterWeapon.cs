/*
 * Base component for character weapons. Awake caches the animation state machine controller and
 * the prefab pool manager, then runs the OnCreate hook, which Create can run again later.
 * Subclasses supply stats, attributes, owner, category filtering and triggered effects, while this
 * class handles the weapon tip, the trail particles, action requests forwarded to the animation
 * controller, and preview copies taken from the pool. The IWeapon interface adds a default
 * ApplyTriggeredEffects. It runs each triggered-effect entry whose condition holds, awaiting its
 * effects in order inside a freshly created effect context.
 */
using CardEngine.CardEffect;
using CardEngine.CardEffect.Triggers;
using UnityEngine;
using GameplayAttributes;
using System.Collections.Generic;
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using EVROLIN;
using AnimationFsm;
using ExpressionEngine;


public class CharacterWeapon : MonoBehaviour, IAttributesProvider, IWeapon
{
    protected const string visualTab = "Visual";

    [SerializeField] GameObject weaponTip;
    [SerializeField] ParticleSystem weaponTrail;

    AnimationStateMachineControllerBase animationFsmController;

    protected PrefabPools prefabPools;

    protected virtual void Awake()
    {
        animationFsmController = GetComponentInChildren<AnimationStateMachineControllerBase>();
        prefabPools = GameManagers.GetManager<PrefabPools>();

        // OnCreate runs here during Awake, and again on each call to Create.
        OnCreate();
    }

    public void Create()
    {
        OnCreate();
    }
    protected virtual void OnCreate()
    {

    }

    public virtual int GetDamage()
    {
        // The stat getters throw unless a subclass overrides them, so they must only be called on
        // weapons that provide stats.
        throw new NotImplementedException();
    }

    public virtual int GetProtection()
    {
        throw new NotImplementedException();
    }

    public virtual int GetMagicDamage()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The base class has no attributes or owner. Subclasses override these, and ArrowAccessory
    /// reads AttributesComponent from its linked weapon.
    /// </summary>
    public virtual IAttributesComponent AttributesComponent => null;
    public virtual ICharacter Owner => null;

    #region Properties Getter

    private void Start()
    {
        if (weaponTrail != null)
        {
            // Stopping the trail at Start means it only shows after ActivateTrail(true).
            weaponTrail.Stop();
        }
    }

    public Transform GetWeaponTipTransform()
    {
        if (weaponTip != null)
        {
            return weaponTip.transform;
        }
        // Without a configured tip, the weapon's own transform stands in as the tip position.
        return this.transform;
    }

    public void ActivateTrail(bool activate)
    {
        if (weaponTrail != null)
        {
            if (activate)
            {
                weaponTrail.Play();
            }
            else
            {
                weaponTrail.Stop();
            }
        }
    }

    public PreviewWeapon CreateWeaponMentalRepresentation(EVROLIN.ICharacter owner, GameplayAttributes.PreviewConfig previewConfig = null)
    {
        // Only a weapon with an AttributesComponent on its own GameObject gets a preview, and
        // otherwise null is returned.
        if (TryGetComponent(out AttributesComponent attributesComponent))
        {
            GameObject previewWeaponInstance = prefabPools.GetFromPool(GlobalSettings.Settings.previewWeapon, true);
            previewWeaponInstance.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            PreviewAttributesComponent previewAttributesComponent = previewWeaponInstance.GetComponent<PreviewAttributesComponent>();
            // The preview attributes are tied to this weapon's real component, and an optional
            // config is applied only when given.
            previewAttributesComponent.SetOriginalAttributeComponent(attributesComponent);
            if (previewConfig != null)
            {
                previewAttributesComponent.SetPreviewConfig(previewConfig);
            }

            PreviewWeapon preview = previewWeaponInstance.GetComponent<PreviewWeapon>();
            preview.Setup(this, owner);

            return preview;
        }

        return null;
    }

    public virtual bool MatchFilter(HeroWeapon.CategoryFlags filter)
    {
        return false;
    }
    #endregion

    #region Action Management
    public virtual bool RequestAction(ActionStateId action)
    {
        if (animationFsmController)
        {
            // Without an animation controller every action request is refused with false.
            return animationFsmController.RequestAction(action);
        }

        return false;
    }
    #endregion

    #region IAdditionalVariableInfo implementation
    public System.Type GetVariableType()
    {
        // The weapon exposes itself under the IWeapon type as its variable value.
        return typeof(IWeapon);
    }

    public object GetVariableValue()
    {
        return this;
    }
    #endregion

    public virtual IEnumerable<WeaponTriggeredEffects> EnumerateTriggeredEffects()
    {
        // The base weapon yields no triggered effects, so ApplyTriggeredEffects does nothing for
        // it.
        yield break;
    }
}

public interface IWeapon : IAdditionalVariableInfo
{
    int GetDamage();
    int GetProtection();
    int GetMagicDamage();
    bool MatchFilter(HeroWeapon.CategoryFlags filter);
    Transform GetWeaponTipTransform();
    IAttributesComponent AttributesComponent { get; }

    IEnumerable<WeaponTriggeredEffects> EnumerateTriggeredEffects();
    /// <summary>
    /// Default owner for IWeapon implementers that do not define one. CharacterWeapon declares its
    /// own virtual Owner.
    /// </summary>
    public ICharacter Owner => null;

    public async UniTask ApplyTriggeredEffects(CardEffectTriggerBase triggerData, Battle.BattleManagerBase battleManager, bool immediate, bool battlePlanEvaluation, PreviewContext previewContext, CancellationToken cancellationToken)
    {
        try
        {
            // The debugger manager may be absent, so every debug call is null-conditional.
            var cardEffectDebugger = GameManagers.TryGetManager<CardEngine.Debugging.CardEffectDebugger>();
            foreach (var weaponTriggeredEffect in EnumerateTriggeredEffects())
            {
                // Each entry is checked on its own, so one trigger can fire several entries in
                // enumeration order.
                if (weaponTriggeredEffect.IsConditionFullfill(triggerData, battlePlanEvaluation, this, Owner))
                {
                    CardEffectContext effectContext = CardEffectContext.CreateWeaponTriggeredEffectContext(this, Owner, triggerData, battleManager, immediate, battlePlanEvaluation);

                    var currentDebugContext = cardEffectDebugger?.CreateDebugContext();
                    currentDebugContext?.SetCardUser(effectContext.CardUser);
                    currentDebugContext?.LogTriggerData(triggerData);
                    effectContext.SetDebugContext(currentDebugContext);

                    foreach (var effect in weaponTriggeredEffect.effects)
                    {
                        // Effects are awaited one after another, so each sees the results of the
                        // ones before it.
                        await effect.ApplyEffect(effectContext, cancellationToken, previewContext);
                    }

                    // The debug and effect contexts are released once all effects of this entry
                    // have finished.
                    cardEffectDebugger?.ReleaseDebugContext(effectContext.DebugContext);
                    CardEffectContext.ReleaseContext(effectContext);
                }
            }
        }
        catch(Exception e)
        {
            // The exception is logged and then rethrown with its original stack, so callers still
            // observe the failure.
            Debug.LogException(e);
            throw;
        }
    }
}
