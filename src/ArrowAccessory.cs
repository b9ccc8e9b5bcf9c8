/*
 * Keeps a pooled arrow parented to the weapon's projectile slot while a battle is running, so the
 * loaded arrow is visible before it is fired. OnEnable and the battle start and end events spawn
 * it and return it to the pool. Update spawns it when the character is slow enough and hides it
 * when running. A change of the linked weapon's loaded-arrow attribute swaps in the new arrow
 * prefab. GenerateProjectile hands the current arrow over as the fired projectile and clears the
 * field, so a fresh one is spawned later.
 */
using Battle;
using CardEngine;
using GameplayAttributes;
using EVROLIN;
using UnityEngine;


public class ArrowAccessory : WeaponAccessory
{
    [SerializeField] Transform projectileSlot;

    GameObject projectileInstance;

    private BattleManager battleManager;
    protected override void Awake()
    {
        base.Awake();
        // TryGetManager may return null, and OnEnable, Update and OnDisable all check for that
        // case.
        battleManager = GameManagers.TryGetManager<BattleManager>();
    }

    LocomotionComponent locomotionComponent;
    private void OnEnable()
    {
        locomotionComponent = GetComponentInParent<LocomotionComponent>();
        // Without a battle manager the arrow is spawned once and no battle events are subscribed.
        if(battleManager == null)
        {
            SpawnArrow();
            return;
        }
        // If the battle has already begun, onBattleStart will not fire for this enable, so the
        // arrow is spawned right away.
        if(battleManager.IsInBattle())
        {
            SpawnArrow();
        }

        battleManager.onBattleStart.AddListener(SpawnArrow);
        battleManager.onBattleEnd.AddListener(UnSpawnArrow);
    }

    protected override void OnLinkedWeaponChanged(CharacterWeapon previousWeapon, CharacterWeapon newWeapon)
    {
        base.OnLinkedWeaponChanged(previousWeapon, newWeapon);

        // Moves the loaded-arrow listener from the old weapon's attributes to the new one, so only
        // the linked weapon's changes refresh the arrow.
        if(previousWeapon != null)
        {
            if(previousWeapon.AttributesComponent is AttributesComponent previousAttributesComponent)
            {
                previousAttributesComponent.RemoveCurrentValueChangedListener(GlobalSettings.GameplayAttributes.loadedArrow, OnAttributeChanged);
            }
        }

        if(newWeapon != null)
        {
            if(newWeapon.AttributesComponent is AttributesComponent newAttributesComponent)
            {
                newAttributesComponent.AddCurrentValueChangedListener(GlobalSettings.GameplayAttributes.loadedArrow, OnAttributeChanged);
            }
        }

        // Refreshes at once so an arrow already shown matches the new weapon's loaded arrow.
        OnLoadedArrowChanged();

        void OnAttributeChanged(AttributeDescriptor descriptor)
        {
            OnLoadedArrowChanged();
        }
    }

    private void OnLoadedArrowChanged()
    {
        //If already spawn => Refresh arrow
        if (projectileInstance)
        {
            // Returning the arrow to the pool and spawning again re-reads the loaded-arrow
            // descriptor, so the new prefab appears; with no arrow shown nothing happens.
            UnSpawnArrow();
            SpawnArrow();
        }
    }

    private void Update()
    {
        if(battleManager && battleManager.IsInBattle())
        {
            if(projectileInstance == null)
            {
                // Arrows only appear during an ongoing battle or deployment and while the cards
                // manager is not busy.
                if((battleManager.IsInOnGoingBattle() || battleManager.IsDeploying()) && !battleManager.CardsManager.IsBusy())
                {
                    // Spawn and hide use different thresholds. At or below 4 an arrow appears, and
                    // above 6 it is removed. At speed 5 the current state is kept, so the arrow
                    // does not flicker around one value.
                    if(locomotionComponent == null || locomotionComponent.HorizontalSpeed <= 4.0f)
                    {
                        SpawnArrow();
                    }
                }
            }
            else
            {
                if(locomotionComponent)
                {
                    if (locomotionComponent.HorizontalSpeed > 6.0f)
                    {
                        UnSpawnArrow();
                    }
                }
            }
        }
    }

    public override BaseProjectile GenerateProjectile()
    {
        // Makes sure an arrow exists even if Update has not spawned one yet.
        if(projectileInstance == null)
        {
            SpawnArrow();
        }

        if(projectileInstance == null)
        {
            return null;
        }

        BaseProjectile projectile = projectileInstance.GetComponent<BaseProjectile>();

        // Clearing projectileInstance passes ownership to the caller, so UnSpawnArrow will not
        // return a fired arrow to the pool.
        if (projectile)
        {
            //We request the projectile to unparent itself and set the transform, when at the right moment
            projectile.RequestUnparenting();
            
            //Unspawn the arrow
            projectileInstance = null;

            return projectile;
        }

        return null;
    }

    private void SpawnArrow()
    {

        if(projectileInstance == null && LinkedHeroWeapon)
        {
            ArrowDescriptor arrowDescriptor = LinkedHeroWeapon.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.loadedArrow);

            GameObject arrowPrefab = arrowDescriptor.ArrowPrefab.gameObject;
            if (arrowPrefab)
            {
                // The parent is set with worldPositionStays false and the local pose is zeroed, so
                // the arrow sits exactly on the slot.
                projectileInstance = prefabPools.GetFromPool(arrowPrefab, false);
                projectileInstance.transform.SetParent(projectileSlot, false);
                projectileInstance.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            }
        }
    }

    private void UnSpawnArrow()
    {
        if(projectileInstance)
        {
            PoolablePrefab poolablePrefab = projectileInstance.GetComponent<PoolablePrefab>();
            poolablePrefab.ReturnToPool();

            projectileInstance = null;
        }
    }

    private void OnDisable()
    {
        if(battleManager)
        {
            battleManager.onBattleStart.RemoveListener(SpawnArrow);
            battleManager.onBattleEnd.RemoveListener(UnSpawnArrow);
        }

        // Subscriptions mirror OnEnable, and any shown arrow goes back to the pool.
        UnSpawnArrow();
    }
}
