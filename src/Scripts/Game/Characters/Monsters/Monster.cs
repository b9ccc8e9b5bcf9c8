/*
 * Plans and carries out a monster's battle turn. OnBattleStart registers phase, movement-range,
 * hero-movement and target-mode listeners and warms prefab pools, and OnBattleEnd removes those
 * registrations. An outside caller hands a plan to SetNewPlan while the monster is Idle. The
 * stored action, targets, effect preview and path then drive two things: the selection display,
 * which shows reachable cells, the path and a red effect range, and PlayTurn, which walks the
 * path, applies the action, waits for animations and returns to Idle. turnFloodFill is a cache
 * that is set to null when movement range, plan or phase changes, and DisplayTurnFloodFill
 * rebuilds it lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using JetBrains.Annotations;
using Sirenix.OdinInspector;
using EVROLIN;
using EVROLIN.DebugGUI;
using EVROLIN.GameUI;
using EVROLIN.Navigation;
using EVROLIN.WorldMap;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Pool;

public class Monster : Character
{
    [SerializeField]
    private CharacterWeapon monsterWeapon;
    
    /// <summary>
    /// Card descriptors this monster can play; GetActionList exposes them and OnBattleStart warms
    /// the pools for their effects.
    /// </summary>
    [SerializeField]
    private List<CardEngine.MonsterCardDescriptor> actions = new List<CardEngine.MonsterCardDescriptor>();

    public override List<CardEngine.MonsterCardDescriptor> GetActionList() => actions;

    [SerializeField]
    private int requiredDaysOnTheIsland = 0;
    
    protected const string spawningTab = "Spawning Rules";
    protected const string actionsTab = "Actions";
    [SerializeField]
    private int challenge = 10;
    /// <summary>
    /// Flags value whose default sets all three ranges; SpawnRangeCount reports how many are set.
    /// </summary>
    [SerializeField]
    [FoldoutGroup(spawningTab)]
    [EnumToggleButtons]
    [InfoBox("Монстар спаунится на далекой дистанции от героев")]
    private SpawnRange spawnRange = SpawnRange.Close | SpawnRange.Medium | SpawnRange.Far;
    [SerializeField]
    
    [FoldoutGroup(spawningTab)]
    [EnumToggleButtons]
    private SpawnGround spawnGround = SpawnGround.Land;
    
    [SerializeField]
    [FoldoutGroup(spawningTab)]
    private bool dontSpawnAlone = false;
    
    [SerializeField]
    [FoldoutGroup(spawningTab)]
    [InfoBox("Вероятнось спауна толпой")]
    private int chanceOfSwarm = 0;

    [SerializeField]
    [FoldoutGroup(spawningTab)]
    [InfoBox("0 = без лимита на спаун")]
    private int spawnLimit = 0;

    [SerializeField]
    private List<Biome> biomeConstraints = new List<Biome>();
    
    /// <summary>
    /// PlayTurn advances this through its states, and SetNewPlan refuses to change the plan unless
    /// it is Idle.
    /// </summary>
    private MonsterTurnState playTurnState = MonsterTurnState.Idle;
    public MonsterTurnState PlayTurnState => playTurnState;
    private List<Character> targets;
    protected bool canReachTarget = false;
    private List<NavigationNode> pathToTarget = null;
    /// <summary>
    /// Cached reachable cells for the current movement range; null marks it stale.
    /// </summary>
    private List<NavigationNode> turnFloodFill = null;
    private Tween lookAtTween;
    
    private CardEngine.MonsterCardDescriptor nextAction = null;
    private CardEngine.CardEffect.EffectPreview effectPreview;
    private Dictionary<string, string> nextActionSmartStringArgs = new Dictionary<string, string>();

    public bool DontSpawnAlone => dontSpawnAlone;
    public int SpawnLimit => spawnLimit;
    public int ChanceOfSwarm => chanceOfSwarm;
    public SpawnRange SpawnRange => spawnRange;
    public int SpawnRangeCount
    {
        get
        {
            // Counts set bits by clearing the lowest one each pass, e.g. mask 0b101 becomes 0b100
            // and then 0, giving 2.
            var mask = (int)spawnRange;
            var result = 0;
            while (mask != 0)
            {
                mask &= mask - 1;
                result++;
            }
            return result;
        }
    }
    public SpawnGround SpawnGround => spawnGround;
    public List<Biome> BiomeConstraints => biomeConstraints;
    public int Challenge => challenge;
    public int RequiredDaysOnTheIsland => requiredDaysOnTheIsland;

    public List<NavigationNode> PathToTarget => pathToTarget;

    [NonSerialized]
    public UnityEvent onPlanChange = new UnityEvent();
    
    protected override void OnBattleStart()
    {
        base.OnBattleStart();

        // Drops targets left from an earlier battle so OnHeroMove and LookAtTarget ignore them
        // until a new plan arrives.
        targets = null;
        
        charactersManager.RegisterCharacter(this);
        
        battleManager.RegisterOnPhaseStartListener(Battle.TurnPhase.MonstersTurn, OnBeginCharacterPhase);
        battleManager.RegisterOnPhaseEndListener(Battle.TurnPhase.MonstersTurn, OnEndCharacterPhase);
        
        attributesComponent.AddCurrentValueChangedListener(movementRangeAttribute, OnMovementRangeChanged);
        
        // Every hero's path-complete event triggers OnHeroMove, so the monster can turn to face a
        // single target after that target moves.
        foreach (var hero in charactersManager.Heroes)
        {
            if (hero.TryGetComponent(out LocomotionComponent locomotion))
            {
                locomotion.onFollowPathComplete.AddListener(OnHeroMove);
            }
        }
        
        UpdateTurnFloodFill();
        if (IsSelected())
        {
            DisplayTurnFloodFill();
        }
        
        battleManager.CardsManager.onExitTargetMode.AddListener(OnExitTargetMode);
        
        // WarmUp pools
        foreach (var action in actions)
        {
            // The pooled list is returned when the using block ends; only prefabs carrying
            // PoolablePrefab are warmed.
            using (ListPool<GameObject>.Get(out List<GameObject> gaoListToWarm))
            {
                foreach (var effect in action.PlayEffects)
                {
                    effect.CollectGaoToWarmUp(gaoListToWarm);
                }

                foreach (var gao in gaoListToWarm)
                {
                    if (gao.TryGetComponent(out PoolablePrefab _))
                    {
                        GameManagers.GetManager<PrefabPools>().WarmUpPool(gao);
                    }
                    
                }
            }
        }
    }

    private void OnMovementRangeChanged(GameplayAttributes.AttributeDescriptor attribute)
    {
        // Marks the cache stale so the next display recomputes reachable cells with the new range.
        turnFloodFill = null;
    }
    
    /// <summary>
    /// Both hands report the same weapon.
    /// </summary>
    public override IWeapon LeftHandWeapon => monsterWeapon;
    public override IWeapon RightHandWeapon => monsterWeapon;

    protected override void OnBattleEnd()
    {
        base.OnBattleEnd();
        
        battleManager.RemoveOnPhaseStartListener(Battle.TurnPhase.MonstersTurn, OnBeginCharacterPhase);
        battleManager.RemoveOnPhaseEndListener(Battle.TurnPhase.MonstersTurn, OnEndCharacterPhase);
        charactersManager.UnRegisterCharacter(this);
        
        attributesComponent.RemoveCurrentValueChangedListener(movementRangeAttribute, OnMovementRangeChanged);
        battleManager.CardsManager.onExitTargetMode.RemoveListener(OnExitTargetMode);
        
        foreach (var hero in charactersManager.Heroes)
        {
            if (hero.TryGetComponent(out LocomotionComponent locomotion))
            {
                locomotion.onFollowPathComplete.RemoveListener(OnHeroMove);
            }
        }
    }

    protected override void OnActivateCharacter()
    {
        base.OnActivateCharacter();
    }

    protected override void OnDeactivateCharacter()
    {
        base.OnDeactivateCharacter();

        // Kills any running turn so it cannot rotate a deactivated monster; nextAction itself is
        // kept.
        lookAtTween?.Kill();
        lookAtTween = null;
        
        pathToTarget = null;
        targets?.Clear();
        turnFloodFill = null;
    }

    public CardEngine.MonsterCardDescriptor NextAction => nextAction;
    /// <summary>
    /// True only when a path exists with at least one node.
    /// </summary>
    public bool WillMoveNextTurn => pathToTarget != null && pathToTarget.Count > 0;
    public Dictionary<string, string> NextActionSmartStringArgs => nextActionSmartStringArgs;

    /// <summary>
    /// Compares the new plan with the stored one and applies it only on a difference. Targets and
    /// effect-range lists are compared ignoring order, while path nodes are compared position by
    /// position.
    /// </summary>
    public void SetNewPlan([CanBeNull] CardEngine.MonsterCardDescriptor action, [CanBeNull] List<Character> targets, [CanBeNull] CardEngine.CardEffect.EffectPreview effectPreview, [CanBeNull] List<NavigationNode> newPathToTarget, Dictionary<string, string> smartStringArgs)
    {
        if (playTurnState != MonsterTurnState.Idle)
        {
            Debug.LogError($"Trying to change plan while the {gameObject.name} is not idle ({playTurnState})");
            return;
        }
        
        var hasChanges = false;
        
        // A changed action or target set is enough; the remaining branches are reached only when
        // both are unchanged.
        if (action != nextAction || !ListEquals(this.targets, targets))
        {
            hasChanges = true;
        } 
        else if (newPathToTarget == null && pathToTarget == null)
        {
            // With no path on either side, only the preview and string arguments can still differ.
            hasChanges = !AreEffectPreviewsEqual(effectPreview, this.effectPreview) || !AreSmartArgsEquals(smartStringArgs, nextActionSmartStringArgs);
        } 
        else if (newPathToTarget == null && pathToTarget != null)
        {
            hasChanges = true;
        } 
        else if (pathToTarget == null && newPathToTarget != null)
        {
            hasChanges = true;
        }
        else if (!AreEffectPreviewsEqual(effectPreview, this.effectPreview))
        {
            hasChanges = true;
        }
        else if (pathToTarget.Count != newPathToTarget.Count)
        {
            hasChanges = true;
        }
        else if (!AreSmartArgsEquals(smartStringArgs, nextActionSmartStringArgs))
        {
            hasChanges = true;
        }
        else
        {
            // Same count, preview and arguments, so a change can only be a different node at some
            // index.
            for (var idx = 0; idx < newPathToTarget.Count; idx++)
            {
                if (newPathToTarget[idx] != pathToTarget[idx])
                {
                    hasChanges = true;
                    break;
                }
            }
        } 


        // Apply plan changes
        if (hasChanges)
        {
            turnFloodFill = null;
            // The caller's lists and dictionary are stored by reference, not copied.
            this.targets = targets;
            this.effectPreview = effectPreview;
            pathToTarget = newPathToTarget;
            navigationGridComponent.AssignToMyGrid(pathToTarget);
            
            
            nextActionSmartStringArgs = smartStringArgs;
            nextAction = action;
            
            if (IsSelected())
            {
                DisplayTurnFloodFill();
            }
            
            // Facing and snapping are done before onPlanChange so listeners see the updated
            // monster.
            LookAtTarget();
            
            onPlanChange.Invoke();
        }
        
        // Equal when both are null, or when they have the same count and every key maps to an
        // equal string.
        bool AreSmartArgsEquals(Dictionary<string, string> left, Dictionary<string, string> right)
        {
            if (left == null) return right == null;
            if (right == null) return false;
            if (left.Count != right.Count) return false;
            
            foreach (var kvp in left)
            {
                if (!right.TryGetValue(kvp.Key, out var value) || kvp.Value != value)
                {
                    return false;
                }
            }

            return true;
        }

        // Equal when both are null, or when their effect range, push and fire previews contain the
        // same elements.
        bool AreEffectPreviewsEqual(CardEngine.CardEffect.EffectPreview left, CardEngine.CardEffect.EffectPreview right)
        {
            if (left == null) return right == null;
            if (right == null) return false;
            if (!ListEquals(left.effectRange, right.effectRange)) return false;
            if (!ListEquals(left.pushPreviews, right.pushPreviews)) return false;
            if (!ListEquals(left.firePreviews, right.firePreviews)) return false;
            return true;
        }
    }

    /// <summary>
    /// Returns the first of damage, heal or armor present in the plan's string arguments, or null
    /// when none is set.
    /// </summary>
    public string GetNextActionValue()
    {
        if (nextActionSmartStringArgs != null)
        {
            if (nextActionSmartStringArgs.TryGetValue("damage", out var value))
            {
                return value;
            }
            if (nextActionSmartStringArgs.TryGetValue("heal", out value))
            {
                return value;
            }
            if (nextActionSmartStringArgs.TryGetValue("armor", out value))
            {
                return value;
            }
        }

        return null;
    }


    private void UpdateTurnFloodFill()
    {
        // Every character's navigation anchor, including this monster's own, is passed as one to
        // ignore.
        var ignoreAnchors = new List<NavigationAnchorComponentBase>();
        foreach (var character in charactersManager.Characters)
        {
            ignoreAnchors.Add(character.GetComponent<NavigationAnchorComponentBase>());
        }
        
        // Fills from the current cell, kept inside the battle sector, over walkable cells, up to
        // MovementRangeLeft.
        turnFloodFill = navigationGridComponent.FloodFill(navigationAnchor.CurrentCell,
            cellID => battleManager.BattleSector.IsInNavigationSector(cellID), 
            NavigationContext.WalkableFlags,
            MovementRangeLeft,
            anchorsToIgnore: ignoreAnchors);
    }
    
    private void OnExitTargetMode(CardEngine.CardLogic cardLogic)
    {
        if (IsSelected())
        {
            DisplayTurnFloodFill();
        }
    }

    /// <summary>
    /// Rebuilds the cache if stale, then shows reachable cells with the planned path as a sub-area;
    /// the path entry is added even when it is null.
    /// </summary>
    private void DisplayTurnFloodFill()
    {
        if (turnFloodFill == null)
        {
            UpdateTurnFloodFill();
        }
        
        var subAreas = new List<AreaFeedback.SubAreaWithStyle>
        {
            new()
            {
                subArea = pathToTarget
            }
        };
        
        if (nextAction != null)
        {
            // A path of one node leaves the mental representation where it is; longer paths move
            // it to the final node.
            if (pathToTarget != null && pathToTarget.Count > 1)
            {
                var lastNode = pathToTarget.Last();
                battleManager.BattlePreview.AssignToMyGrid(ref lastNode);
                MentalRepresentation.TeleportToCell(lastNode);
            }

            // The effect range is drawn in red only when the preview has at least one cell.
            if (effectPreview != null && effectPreview.effectRange.Count > 0)
            {
                subAreas.Add(new AreaFeedback.SubAreaWithStyle
                {
                    subArea = effectPreview.effectRange,
                    tileStyle = FloodFillTile.TileStyle.Red
                });
            }
            battleManager.AreaFeedback.FeedbackArea(turnFloodFill, subAreaWithStyle: subAreas);
            battleManager.AreaFeedback.AddEffectPreview(effectPreview);
        }
        else
        {
            battleManager.AreaFeedback.FeedbackArea(turnFloodFill, subAreaWithStyle: subAreas);
        }
        
    }
    
    protected override void OnSelected()
    {
        base.OnSelected();

        DisplayTurnFloodFill();
    }

    protected override void OnUnSelected()
    {
        base.OnUnSelected();

        // AreaFeedback may be missing here, so the call is skipped when it is null.
        battleManager.AreaFeedback?.ClearArea();
    }
    
    private void OnHeroMove(GameObject hero)
    {
        // Reacts only when the plan has exactly one target and that target is the hero that moved.
        if (targets != null && targets.Count == 1 && targets[0].gameObject == hero)
        {
            LookAtTarget();
        }
    }

    /// <summary>
    /// Replaces any running turn with a one-second rotation about the vertical axis toward a single
    /// target other than itself, skipped when dead. The snap to cell always runs.
    /// </summary>
    private void LookAtTarget()
    {
        lookAtTween?.Kill();
            
        if (!lifeComponent.IsDead() && targets != null && targets.Count == 1 && targets[0] != this)
        {
            lookAtTween = transform.DOLookAt(targets[0].transform.position, 1.0f, AxisConstraint.Y)
                .OnComplete(() => lookAtTween = null);
        }

        locomotionComponent.SnapToCell();
    }

    public override bool MatchFilter(CharacterFilter filter, MatchingPolicy matchingPolicy = MatchingPolicy.Any)
    {
        var flags = characterFlags;
        // When the fakeHero attribute is set, the Hero flag is added, so filters that require
        // heroes also match this monster.
        if (attributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.fakeHero))
        {
            flags |= CharacterFilter.Hero;
        }
        
        return Character.MatchFilter(flags, filter, matchingPolicy);
    }

    protected override void OnEndCharacterPhase()
    {
        base.OnEndCharacterPhase();

        // Marks the cache stale at phase end so the next display recomputes reachable cells.
        turnFloodFill = null;
        
        if (IsSelected())
        {
            DisplayTurnFloodFill();
        }
    }
    
    public enum MonsterTurnState
    {
        Idle, Moving, PlayingActionEffect, WaitingForActionAnimation
    }

    /// <summary>
    /// Runs the turn in order: move, wait for triggered effects, apply the action, wait for its
    /// animation, settle, then return to Idle. A death after moving or after the action ends the
    /// turn early in Idle.
    /// </summary>
    public async UniTaskVoid PlayTurn()
    {
        var cancelToken = destroyCancellationToken;
        var cell = navigationAnchor.CurrentCell;
        
        if (pathToTarget != null && pathToTarget.Count > 0)
        {
            playTurnState = MonsterTurnState.Moving;
            
            const float stepSpeed = .25f;
            
            if (targets != null && targets.Count > 0)
            {
                var target = targets[0].transform.position;
                // The final facing is the direction from the last path node to the first target,
                // flattened to the horizontal plane.
                var nodeToRotate = pathToTarget[^1];
                var rotation = target - nodeToRotate.GetPosition();
                rotation.y = 0;
                rotation.Normalize();
                // FollowPath is given a delay of 0.25.
                locomotionComponent.FollowPath(pathToTarget, rotation: Quaternion.LookRotation(rotation), delay: stepSpeed);
            }
            else
            {
                locomotionComponent.FollowPath(pathToTarget, delay: stepSpeed);
            }
            
            var lastCell = pathToTarget[^1];
            
            // Stops waiting as soon as movement ends or the monster dies.
            await UniTask.WaitWhile(() => locomotionComponent.IsMoving() && !lifeComponent.IsDead(), cancellationToken: cancelToken);
            await UniTask.WaitUntil(() => battleManager.ActiveTriggeredEffectsCount == 0, cancellationToken: cancelToken);
        }

        if (lifeComponent.IsDead())
        {
            playTurnState = MonsterTurnState.Idle;
            return;
        }
        
        if (nextAction != null)
        {
            playTurnState = MonsterTurnState.PlayingActionEffect;

             var targetList = new CardEngine.TargetList();
             // A null target list becomes an empty TargetList, so the action still runs.
             foreach (var target in targets ?? new List<Character>())
             {
                 targetList.targets.Add(new CardEngine.Target(target));
             }
            await nextAction.ApplyEffects(this, targetList, battleManager);
        }

        if (FsmController != null)
        {
            playTurnState = MonsterTurnState.WaitingForActionAnimation;
            await UniTask.WaitWhile(() => FsmController.IsPlayingAction(), cancellationToken: cancelToken);
        }
        
        if (lifeComponent.IsDead())
        {
            playTurnState = MonsterTurnState.Idle;
            return;
        }
        
        locomotionComponent.SnapToCell();
        
        // After a one-second pause the monster snaps again and waits for any resulting movement
        // before going Idle.
        await UniTask.WaitForSeconds(1.0f);
        
        locomotionComponent.SnapToCell();
        await UniTask.WaitWhile(() => locomotionComponent.IsMoving());
        
        playTurnState = MonsterTurnState.Idle;
    }

    public override void DrawDebugGUI()
    {
        EVROLIN.DebugGUI.Helpers.LabelField("PlayTurnState", $"{PlayTurnState}");
        base.DrawDebugGUI();
    }
    
    /// <summary>
    /// Both null compare equal and one null compares unequal. Otherwise the counts must match and
    /// neither list may hold an element the other lacks, so [a,a,b] and [a,b,b] compare equal.
    /// </summary>
    internal static bool ListEquals<T>(List<T> list1, List<T> list2)
    {
        if (list1 == null || list2 == null)
            return list1 == list2;
        
        if (list1.Count != list2.Count)
            return false;

        var exceptFrom1 = list1.Except(list2).ToList();
        var exceptFrom2 = list2.Except(list1).ToList();
        return !exceptFrom1.Any() && !exceptFrom2.Any();
    }
}
