/*
 * Configurable range shape that turns a card user's position into candidate cells and targets.
 * GetAllTargetInRange evaluates the range and minimum-range expressions and gathers cells
 * according to rangeType. It then filters each cell through ValidateContraints (distance bounds,
 * optional line of sight, user exclusion) and through a caller-supplied TargetFilter that turns
 * the cell into a Target or drops it. IsTargetInRange applies the same constraints to one
 * character, adds straight-line and raycast checks, and rejects ReachableCell. QuickRangeCheck is
 * a cheaper test from any node that skips the minimum range and line of sight, and applies a
 * distance bound only when the range expression is constant. The raycast predicate and the
 * expression allocator are static and shared by every instance, so each use re-prepares them
 * first.
 */
using CardEngine.CardEffect;
using ExpressionEngine;
using EVROLIN;
using EVROLIN.Navigation;
using static EVROLIN.Navigation.AStar;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CardEngine.CardTarget
{
    //====================================================================================================================
    // TargetArea are like CastArea in other games
    // Helper class use to create a range of targets
    [Serializable]
    public class TargetRange
    {
        private enum RangeType
        {
            Contact, 
            Radius,
            StraightLine,
            ForwardRaycast,
            ReachableCell,
            AllBoard,
        }

        /// <summary>
        /// ExactRange makes the minimum equal to the range, so with range 3 only cells at distance
        /// exactly 3 pass CheckRange.
        /// </summary>
        private enum MinimumRangeType
        {
            NoMinimumRange,
            ExactRange,
            Expression,
        }

        private enum ForwardRaycastConstraint
        {
            NoConstraint,
            FlatGroundOnly,
            DownHillOnly
        }

        /// <summary>
        /// Returns the Target for a candidate cell, or null to keep the cell out of the target
        /// list.
        /// </summary>
        public delegate Target TargetFilter(NavigationNode candidate);

        /// <summary>
        /// Step predicate passed to ForwardRaycast: Invoke receives the cell being left and the
        /// cell being entered, and returning false stops the ray.
        /// </summary>
        private class CellCollector : ICanCrossPredicate
        {
            public List<NavigationAnchorComponentBase> anchorsToIgnore = new List<NavigationAnchorComponentBase>();
            public NavigationNode startCell;
            public ICollection<NavigationNode> cellCollected;
            private NavigationGridComponentBase navigationGridComponent;
            private ForwardRaycastConstraint forwardRaycastConstraint;

            public void Prepare(NavigationGridComponentBase navigationGridComponent, NavigationNode startCell, ForwardRaycastConstraint forwardRaycastConstraint, ICollection<NavigationNode> cellCollected = null, ICharacter characterToIgnore = null)
            {
                this.cellCollected = cellCollected;
                this.navigationGridComponent = navigationGridComponent;
                this.forwardRaycastConstraint = forwardRaycastConstraint;
                this.startCell = startCell;
                this.anchorsToIgnore.Clear();
                // The anchors on the start cell are ignored, so the ray is not stopped by whatever
                // stands where it begins. An extra character can be ignored too; IsTargetInRange
                // passes the target here.
                startCell.CollectBlockingAnchors(anchorsToIgnore);
                if (characterToIgnore != null && characterToIgnore.TryGetComponent(out NavigationAnchorComponentBase anchor))
                {
                    anchorsToIgnore ??= new List<NavigationAnchorComponentBase>(1);
                    anchorsToIgnore.Add(anchor);
                }
            }

            public bool Invoke(GridNodeID origin, GridNodeID destination)
            {
                NavigationNode currentNode = navigationGridComponent.GetNavigationNode(destination);
                if (!currentNode.IsValid())
                {
                    return false; // can't continue
                }

                if (forwardRaycastConstraint == ForwardRaycastConstraint.FlatGroundOnly)
                {
                    if (startCell.GetPosition().y != currentNode.GetPosition().y)  // flat ground only
                    {
                        return false; // can't continue
                    }
                }
                else if (forwardRaycastConstraint == ForwardRaycastConstraint.DownHillOnly)
                {
                    NavigationNode previousNode = navigationGridComponent.GetNavigationNode(origin); // we know it is in the grid: target pathfind did a test before reaching here
                    // Each step is compared with the previous cell, not the start, so a ray may
                    // descend several levels but never climb even one.
                    if (currentNode.GetPosition().y > previousNode.GetPosition().y)
                    {
                        return false; // can't continue
                    }
                }
             
                // A cell is collected before the blocking test, so the first blocked cell joins
                // the collected range while the cells behind it do not.
                cellCollected?.Add(currentNode);

                // Anchors in anchorsToIgnore do not stop the ray.
                if (currentNode.IsBlockedByAnAnchor(anchorsToIgnore))
                {
                    return false; // can't continue
                }

                return true;
            }
        }
        //------------------------------------------------------------------------------------------------------------
        private class TargetRangeExpressionContext : ContextWithBattleAttributes
        {
            public TargetRangeExpressionContext(CardsManager cardsManager) : base(cardsManager != null ? cardsManager.BattleManager.GetComponent<GameplayAttributes.IAttributesComponent>() : null)
            {
            }

            public EVROLIN.ICharacter CardUser { get; set; }

        }

        //------------------------------------------------------------------------------------------------------------
        private static readonly CardTargetExpressionContext.Allocator expressionContextAllocator = new();
        /// <summary>
        /// One instance serves every TargetRange; Prepare resets its ignored anchors and its
        /// collection target before each ray.
        /// </summary>
        private static readonly CellCollector cellCollector = new();

        [SerializeField] private RangeType rangeType = default;
        [SerializeField] private DistanceAlgorithm distanceAlgorithm = default;
        [SerializeField] private MinimumRangeType minimumRangeType = default;
        [SerializeField] private IntExpression<CardTargetExpressionContext> rangeExpression = default;
        [SerializeField] private IntExpression<CardTargetExpressionContext> minimumRangeExpression = default;
        [SerializeField] private bool needLineOfSight;
        [SerializeField] private bool seeThroughCharacter = false;
        [SerializeField] private ForwardRaycastConstraint forwardRaycastConstraint = ForwardRaycastConstraint.NoConstraint;
        [SerializeField] private string descriptionToken = "range";
        [SerializeField] private bool excludeCardUser = true;

        /// <summary>
        /// Fetched lazily on the first line-of-sight check and then kept for this instance.
        /// </summary>
        private CollisionManager collisionManager;

        /// <summary>
        /// False for the two types whose range EvaluateRange fixes (Contact at 1, AllBoard at 0)
        /// without reading rangeExpression.
        /// </summary>
        private bool ShowRangeFields() => rangeType != RangeType.Contact && rangeType != RangeType.AllBoard;
        public bool IsContactRange() => rangeType == RangeType.Contact;
        public bool IsAllBoardRange() => rangeType == RangeType.AllBoard;
        /// <summary>
        /// Contact always excludes the user, whatever excludeCardUser says.
        /// </summary>
        public bool ExcludeCardUser => rangeType == RangeType.Contact || excludeCardUser;

        private string GenerateRangeTypeInfoBox()
        {
            switch (rangeType)
            {
                case RangeType.Contact: return "Only the cells directly in contact with the card user";
                case RangeType.Radius: return "All the cells in a given radius of the card user";
                case RangeType.StraightLine: return "Only the cells aligned with the card user";
                case RangeType.ForwardRaycast: return "Only the cells aligned with the card user and without any obstacle between them and the card user";
                case RangeType.ReachableCell: return "Only the cells reachable with pathfind from the card user";
                case RangeType.AllBoard: return "All the cells of the board";
                default: return null;
            }
        }

        public void PrepareSmartStringArgs(Dictionary<string, string> args, CardEffectContextBase context)
        {
            // Contact writes the fixed distance 1. The other non-AllBoard types evaluate
            // rangeExpression with a freshly allocated context and Target.nullTarget instead of
            // the shared allocator.
            if (rangeType == RangeType.Contact)
            {
                args[descriptionToken] = "1";
            }
            else if (rangeType != RangeType.AllBoard) // can't preview range in this case
            {
                args[descriptionToken] = $"{rangeExpression.Evaluate(new ContextAllocator<CardTargetExpressionContext>(() => new CardTargetExpressionContext(context, Target.nullTarget)))}";
            }
        }

        private float ComputeDistanceBetweenCells(NavigationNode startCell, NavigationNode destCell, bool goingDownHillIsFree)
        { 
            // Use a different algorithm for Contact and Adjacent because one need Manhatan distance, and the other CheckerBoard one
            if (distanceAlgorithm == DistanceAlgorithm.ManhatanDistance || rangeType == RangeType.Contact)
            {
                return startCell.ComputeManhatanDistanceFromOtherCell(destCell, DistanceUnit.Cells, goingDownHillIsFree);
            }
            else
            {
                return startCell.ComputeChessBoardDistanceFromOtherCell(destCell, DistanceUnit.Cells, goingDownHillIsFree);
            }
        }

        private bool HasLineOfSight(NavigationGridComponentBase navigationGridComponent, NavigationNode startCell, NavigationNode targetCell)
        {
            if (collisionManager == null)
            {
                collisionManager = GameManagers.GetManager<CollisionManager>();
            }

            // The last argument is the inverse of seeThroughCharacter.
            return collisionManager.CheckLos(navigationGridComponent, startCell, targetCell, !seeThroughCharacter);
        }

        private bool CheckRange(NavigationNode userCell, IWeapon weapon, NavigationNode candidate, int range, int minimumRange)
        {
            // A range of 0 or less skips both bounds, which is how AllBoard, evaluated as 0,
            // accepts every gathered cell.
            if (range > 0)
            {
                bool goingDownHillIsFree = weapon != null && weapon.MatchFilter(HeroWeapon.CategoryFlags.Bow); // attack going down a cliff are only possible with a bow weapon

                // With a Bow, the maximum-distance test treats going downhill as free, while the
                // minimum test below never does. Example: range 4 with minimum 2 rejects cells at
                // distance 1 or 5 and keeps distances 2 to 4.
                if (ComputeDistanceBetweenCells(userCell, candidate, goingDownHillIsFree) > range)
                {
                    return false;
                }

                if (ComputeDistanceBetweenCells(userCell, candidate, false /* we want to check the minimum range going down the device */) <  minimumRange)
                {
                    return false;
                }
            }
            return true;
        }

        public TargetList GetAllTargetInRange(CardTargetContext targetContext, TargetFilter targetFilter, 
                                               List<NavigationNode> targetArea = null, 
                                               bool includeFilteredCellsInTheTargetArea = true,
                                               NavigationNode originCell = default)
        {
            // An explicit originCell overrides the user's position; otherwise the user's current
            // cell is used.
            if (!originCell.IsValid() && targetContext.CardUser != null)
            {
                originCell = targetContext.CardUser.NavigationAnchor.CurrentCell;
            }

            // Without a user only AllBoard can be resolved; other types give callers null, not an
            // empty list.
            if (targetContext.CardUser == null && rangeType != RangeType.AllBoard)
            {
                Debug.LogError("When no CardUser is provided (like for Command Cards), only AllBoard range type is supported");
                return null;
            }

            int evaluatedRange = EvaluateRange(targetContext);
            // The minimum is derived from the unadjusted range, so ExactRange ignores the Bow
            // bonus.
            int minimumRange = EvaluateMinimumRange(targetContext, evaluatedRange);
            int range = evaluatedRange;
            // The extra 10 only widens the cell gathering below. ValidateContraints still receives
            // evaluatedRange, so the final distance bound is unchanged.
            if (targetContext.Weapon != null && targetContext.Weapon.MatchFilter(HeroWeapon.CategoryFlags.Bow))
            {
                // we add 10 to the radius to create a sphere (by default, the radius is a square) ! 
                range += 10;
            }

            // Null when there is no card user; only the AllBoard branch without a valid origin
            // avoids using it.
            NavigationGridComponentBase navigationGridComponent = targetContext.CardUser?.NavigationAnchor.NavigationGridComponent;
            ICollection<NavigationNode> cells;
            switch (rangeType)
            {
                case RangeType.AllBoard:
                {
                    if (originCell.IsValid())
                    {
                        cells = navigationGridComponent.GetAllCellsFromSector(originCell);
                    }
                    else
                    {
                        // With no origin, the board is represented by the current cells of the
                        // battle characters' original characters, one cell per character.
                        cells = new List<NavigationNode>(targetContext.BattleManager.BattleCharacters.Count());
                        foreach (var target in targetContext.BattleManager.BattleCharacters)
                        {
                            cells.Add(target.OriginalCharacter.NavigationAnchor.CurrentCell);
                        }
                    }
                    break;
                }

                case RangeType.Contact: //  range = 1 and distance algorithm : ManhatanDistance
                { 
                    // Gathers the Manhattan neighbours at distance 1; ValidateContraints then
                    // keeps only cells at exactly that distance.
                    cells = navigationGridComponent.GetAdjancentCells(originCell, 1, DistanceAlgorithm.ManhatanDistance);
                    break;
                }

                case RangeType.Radius: //  any range and distance algorithm : any
                { 
                    // The test uses the Bow-adjusted value, so with a Bow an evaluated 0 becomes a
                    // radius-10 gather instead. Either way, an evaluatedRange of 0 leaves
                    // CheckRange with no bounds.
                    if (range == 0)
                    {
                        Debug.LogWarning($"{targetContext.CardDescriptor.name} : Please use RangeType.AllBoard instead of a range of 0");
                        cells = navigationGridComponent.GetAllCellsFromSector(originCell);
                        break;
                    }

                    cells = navigationGridComponent.GetAdjancentCells(originCell, range, distanceAlgorithm);
                    break;
                }
                   
                case RangeType.StraightLine:
                {
                    // A HashSet merges cells reported by more than one direction.
                    cells = new HashSet<NavigationNode>();
                    // The first four GridNode.Direction values are each collected.
                    for(int x = 0; x < 4; x++)
                    {
                        navigationGridComponent.CollectAlignedCells(originCell, range, (GridNode.Direction)x, cells);
                    }
                    break;
                }
                    
                case RangeType.ForwardRaycast:
                { 
                    cells = new HashSet<NavigationNode>();
                    for (int x = 0; x < 4; x++)
                    {
                        // Prepare runs again for every direction because the predicate is shared;
                        // all directions add into the same set.
                        cellCollector.Prepare(navigationGridComponent, originCell, forwardRaycastConstraint, cells);
                        navigationGridComponent.ForwardRaycast(originCell, (GridNode.Direction)x, range, cellCollector);
                    }
                    break;
                }
                    
                case RangeType.ReachableCell:
                {
                    // Bow can't use this type of range
                    List<NavigationNode> reachableCells = navigationGridComponent.FloodFill(originCell, targetContext.CardUser.NavigationContext.WalkableFlags, range <= 0 ? -1 : range, true);
                    // FloodFill gets -1 for a non-positive range, and cells still blocked by an
                    // anchor are then dropped.
                    reachableCells.RemoveAll(cell => cell.IsBlockedByAnAnchor());
                    if (!excludeCardUser)
                    {
                        // The origin is added only when the user may be targeted, and
                        // ValidateContraints re-checks excludeCardUser anyway.
                        reachableCells.Add(originCell);
                    }
                    cells = reachableCells;
                    break;
                }
                    
                default:
                {
                    Debug.LogError($"{rangeType} not supported");
                    return null;
                }
            }

            TargetList targetList = new TargetList();
            foreach (NavigationNode candidate in cells)
            {
                // Cells failing the constraints are left out of both the targets and the area.
                if (ValidateContraints(navigationGridComponent, targetContext.Weapon, originCell, candidate, evaluatedRange, minimumRange))
                {
                    Target target = targetFilter(candidate);
                    if (target != null)
                    {
                        targetList.TryAddTarget(target);
                    }
                    // When includeFilteredCellsInTheTargetArea is true, the area shows every valid
                    // cell, even ones the filter turned into null. When it is false, the area
                    // shows only cells that produced a target.
                    if (includeFilteredCellsInTheTargetArea || target != null)
                    {
                        targetArea?.Add(candidate);
                    }
                }
            }

            return targetList;
        }

        private bool ValidateContraints(NavigationGridComponentBase navigationGridComponent, IWeapon weapon, NavigationNode originCell, NavigationNode targetCell, int range, int minimumRange)
        {
            if (rangeType == RangeType.Contact) 
            {
                // Contact bypasses line of sight, minimum range and user exclusion. Only an exact
                // distance of 1 matters, so the origin at distance 0 is rejected as well.
                return ComputeDistanceBetweenCells(originCell, targetCell, false) == range;
            }

            if (!CheckRange(originCell, weapon, targetCell, range, minimumRange))
            {
                return false;
            }

            if (needLineOfSight)
            {
                if (!HasLineOfSight(navigationGridComponent, originCell, targetCell))
                {
                    return false;
                }
            }

            if (excludeCardUser)
            {
                if (originCell == targetCell)
                {
                    return false;
                }
            }

            return true;
        }

        private int EvaluateRange(CardTargetContext targetContext)
        {
            if (rangeType == RangeType.AllBoard)
            {
                // 0 disables the distance bounds in CheckRange.
                return 0;
            }

            if (rangeType == RangeType.Contact)
            {
                return 1;
            }

            // The shared allocator is pointed at this context with no target before evaluating.
            expressionContextAllocator.context = targetContext;
            expressionContextAllocator.target = null;
            return rangeExpression.Evaluate(expressionContextAllocator);
        }

        private int EvaluateMinimumRange(CardTargetContext targetContext, int range)
        {
            switch (minimumRangeType)
            {
                case MinimumRangeType.ExactRange: return range;
                case MinimumRangeType.NoMinimumRange: return 0;
                case MinimumRangeType.Expression:
                {
                    expressionContextAllocator.context = targetContext;
                    expressionContextAllocator.target = null;
                    return minimumRangeExpression.Evaluate(expressionContextAllocator);
                }
            }

            // Unknown enum values fall back to no minimum.
            return 0;
        }

        public bool IsTargetInRange(CardTargetContext targetContext, ICharacter target)
        {
            NavigationNode origin = targetContext.CardUser.NavigationAnchor.CurrentCell;
            NavigationNode targetCell = target.NavigationAnchor.CurrentCell;
            int evaluatedRange = EvaluateRange(targetContext);
            int minimumRange = EvaluateMinimumRange(targetContext, evaluatedRange);

            // ValidateContraints does not test alignment, so StraightLine checks it here first.
            if (rangeType == RangeType.StraightLine && !origin.IsAlignWith(targetCell))
            {
                return false;
            }

            if (rangeType == RangeType.ReachableCell)
            {
                // Can't happen for a monster: ReachableCell is a weird target selection
                Debug.LogError("RangeType.ReachableCell is not supported for Monster Action yet");
                return false;
            }

            if (!ValidateContraints(targetContext.CardUser.NavigationAnchor.NavigationGridComponent, targetContext.Weapon, origin, targetCell, evaluatedRange, minimumRange))
            {
                return false;
            }

            // ForwardRaycast needs alignment, a resolvable direction and an unobstructed ray
            // within evaluatedRange. The target's own anchor is ignored so it does not block
            // itself.
            if (rangeType == RangeType.ForwardRaycast)
            {
                if (origin.IsAlignWith(targetCell))
                {
                    float epsilonAlignment = 0.1f;
                    // The tolerance is loosened from 0.1 to 0.5 when exactly one of the two cells
                    // is a waypoint.
                    if (targetCell.IsWaypoint() != origin.IsWaypoint())
                    {
                        epsilonAlignment = 0.5f;
                    }

                    GridNode.Direction direction = origin.FindMatchingDirection(targetCell.GetPosition() - origin.GetPosition(), epsilonAlignment);
                    if (direction != GridNode.Direction.Invalid)
                    {
                        NavigationGridComponentBase navigationGridComponent = targetContext.CardUser.NavigationAnchor.NavigationGridComponent;
                        cellCollector.Prepare(navigationGridComponent, origin, forwardRaycastConstraint, null, target);
                        // Any result other than GridNodeID.invalid makes the target count as out
                        // of reach.
                        if (navigationGridComponent.ForwardRaycast(origin, direction, evaluatedRange, cellCollector) != GridNodeID.invalid)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Debug.LogError("No Matching direction was found");
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Ignores minimum range, line of sight and user exclusion, and accepts any Radius or
        /// ReachableCell target whose range expression is not constant.
        /// </summary>
        public bool QuickRangeCheck(NavigationNode navigationNode, ICharacter target, IWeapon weapon)
        {
            bool goingDownHillIsFree = weapon != null && weapon.MatchFilter(HeroWeapon.CategoryFlags.Bow);
            switch (rangeType)
            {
                case RangeType.Contact:
                {
                    // Distance 0, the same cell, also passes here.
                    return ComputeDistanceBetweenCells(navigationNode, target.NavigationAnchor.CurrentCell, false) <= 1.0f;
                }
                case RangeType.Radius:
                case RangeType.ReachableCell:
                {
                    int range;
                    // Example: a constant range of 3 rejects a target 4 cells away, while a
                    // non-constant expression always passes.
                    return (!rangeExpression.TryEvaluateConst(out range) || ComputeDistanceBetweenCells(navigationNode, target.NavigationAnchor.CurrentCell, goingDownHillIsFree) <= range);
                }
                case RangeType.StraightLine:
                case RangeType.ForwardRaycast:
                {
                    int range;
                    return navigationNode.IsAlignWith(target.NavigationAnchor.CurrentCell) && (!rangeExpression.TryEvaluateConst(out range) || ComputeDistanceBetweenCells(navigationNode, target.NavigationAnchor.CurrentCell, goingDownHillIsFree) <= range);
                }
                case RangeType.AllBoard:
                {
                    return true;
                }
            }

            // Unlisted range types are not ruled out.
            return true;
        }
    }
}
