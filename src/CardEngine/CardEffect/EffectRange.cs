/*
 * Works out which grid cells a card effect reaches from a chosen target, based on a serialized
 * range type: the target cell alone, a radius around it, a forward line from the target or from
 * the card user, or a cone from the card user. Range sizes come from expressions evaluated against
 * the card context and the target. ComputeEffectRange builds the result in one static list and
 * then replaces waypoint nodes with their underlying cells. It can then drop the card user's own
 * cells before appending the rest to the caller's list. The static list and collector are shared
 * by every instance, so calls must not overlap. PrepareSmartStringArgs evaluates the same range
 * expression to fill preview text.
 */
using System;
using System.Collections.Generic;
using ExpressionEngine;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Pool;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class EffectRange
    {
        /// <summary>
        /// Context for distanceAlgorithmExpression. It extends the target context with the two
        /// distance algorithms as properties, so the expression can return either one.
        /// </summary>
        public class DistanceAlgorithmExpressionContext : CardTargetExpressionContext
        {
            public DistanceAlgorithmExpressionContext(CardEffectContextBase context, Target target) : base(context, target)
            {
            }

            public DistanceAlgorithm ManhatanDistanceAlgorithm => DistanceAlgorithm.ManhatanDistance;
            public DistanceAlgorithm ChessBoardDistanceAlgorithm => DistanceAlgorithm.ChessBoardDistance;
        }
        
        /// <summary>
        /// Read only for RangeType.Radius, and only when useExpressionForDistanceAlgorithm is true;
        /// otherwise the fixed distanceAlgorithm field is used.
        /// </summary>
        [SerializeField]
        private ValueExpression<DistanceAlgorithmExpressionContext, DistanceAlgorithm> distanceAlgorithmExpression = new ValueExpression<DistanceAlgorithmExpressionContext, DistanceAlgorithm>();
        
        [SerializeField]
        private RangeType rangeType;
        [SerializeField] 
        private bool useExpressionForDistanceAlgorithm = false;
        [SerializeField] 
        private DistanceAlgorithm distanceAlgorithm;
        [SerializeField]
        private IntExpression<CardTargetExpressionContext> effectRange = new IntExpression<CardTargetExpressionContext>();
        [SerializeField]
        private bool excludeSelf = false;
        [SerializeField]
        private bool stopAtTarget = false;
        [SerializeField] 
        private string effectRangeToken = "effectRange";

        public bool IsSet()
        {
            return rangeType != RangeType.None;
        }
        
        /// <summary>
        /// True when the range expression is actually used. For example, ForwardRaycastFromCardUser
        /// with stopAtTarget returns false, so no range token is published for it.
        /// </summary>
        private bool UseEffectRange()
        {
            return rangeType != RangeType.None && (rangeType != RangeType.ForwardRaycastFromCardUser || !stopAtTarget);
        }

        /// <summary>
        /// Lets callers write `if (range)` with the same meaning as IsSet; the operand is
        /// dereferenced, so it must not be null.
        /// </summary>
        public static implicit operator bool (EffectRange range)
        {
            return range.rangeType != RangeType.None;
        }
        
        /// <summary>
        /// Only runs for previews that ask for smart string args. No specific target is known here,
        /// so the expression is evaluated with Target.nullTarget.
        /// </summary>
        public void PrepareSmartStringArgs(CardEffectContext effectContext, PreviewContext previewContext)
        {
            if (previewContext != null && previewContext.PrepareSmartStringArgs && UseEffectRange())
            {
                int range = effectRange.Evaluate(() => new CardTargetExpressionContext(effectContext, Target.nullTarget));
                previewContext.SetSmartStringArg(effectRangeToken, range);
            }
        }
        
        /// <summary>
        /// Static scratch objects shared by all EffectRange instances; ComputeEffectRange clears or
        /// re-prepares them on each call.
        /// </summary>
        private static readonly CellCollector cellCollector = new CellCollector();
        private static readonly List<NavigationNode> adjancentCells = new List<NavigationNode>();
        
        /// <summary>
        /// Appends to affectedCells and never clears it, so entries the caller already holds are
        /// kept.
        /// </summary>
        public void ComputeEffectRange(CardEffectContext effectContext, Target target, List<NavigationNode> affectedCells)
        {
            // With no range type the target cell is returned as is, with no waypoint expansion,
            // and only the user's current cell itself is compared for excludeSelf.
            if (rangeType == RangeType.None)
            {
                if (!excludeSelf || target.cell != effectContext.CardUser.NavigationAnchor.CurrentCell)
                {
                    affectedCells.Add(target.cell);
                }

                return;
            }

            // The static list still holds the previous call's cells and must be emptied first.
            adjancentCells.Clear();
            int range;
            if (rangeType == RangeType.Radius)
            {
                range = effectRange.Evaluate(() => new CardTargetExpressionContext(effectContext, target));
                DistanceAlgorithm activeDistanceAlgorithm = distanceAlgorithm;
                if (useExpressionForDistanceAlgorithm)
                {
                    activeDistanceAlgorithm = distanceAlgorithmExpression.Evaluate(() => new DistanceAlgorithmExpressionContext(effectContext, target));
                }
                // The neighbour lookup is given one less than the evaluated range, so a radius of
                // 3 is passed as 2.
                target.cell.GetAdjancentCells(range - 1, adjancentCells, activeDistanceAlgorithm);
            }
            else if (rangeType is RangeType.ForwardRaycastFromTarget or RangeType.ForwardRaycastFromCardUser)
            {
                NavigationGridComponentBase navigationGridComponent = effectContext.CardUser.NavigationAnchor.NavigationGridComponent;
                // Direction from the card user to the target, expressed in the grid's local space
                // so it can be matched to a grid direction.
                Vector3 toTargetLocalSpace = navigationGridComponent.transform.InverseTransformDirection(target.cell.GetPosition() - effectContext.CardUser.NavigationAnchor.CurrentCell.GetPosition()).normalized;
                // The target cell is added up front so it is part of the result whether or not the
                // ray reaches it; the collector skips duplicates.
                adjancentCells.Add(target.cell);
                NavigationNode origin = rangeType == RangeType.ForwardRaycastFromTarget
                    ? target.cell
                    : effectContext.CardUser.NavigationAnchor.CurrentCell;

                // In this case the ray runs from the user's cell to the target cell, and the
                // collector records each cell it crosses.
                if (rangeType == RangeType.ForwardRaycastFromCardUser && stopAtTarget)
                {
                    cellCollector.Prepare(navigationGridComponent, adjancentCells);
                    navigationGridComponent.Raycast(origin.GetPosition(), origin, target.cell.GetPosition(), target.cell, cellCollector, false);    
                }
                else
                {
                    
                    int rangeInt = effectRange.Evaluate(() => new CardTargetExpressionContext(effectContext, target));
                    // From the target, the target is already included, so the ray is one shorter.
                    // For example, a range of 3 gives 2 cells beyond the target, while from the
                    // card user the same range gives 3 cells.
                    int effectiveRange = rangeType == RangeType.ForwardRaycastFromTarget
                        ? rangeInt - 1
                        : rangeInt;
                    cellCollector.Prepare(navigationGridComponent, adjancentCells);
                    navigationGridComponent.ForwardRaycast(origin, GridNode.FindMatchingDirection(toTargetLocalSpace, float.MaxValue), effectiveRange, cellCollector);    
                }
            }
            else if (rangeType == RangeType.ConeFromCardUser)
            {
                // Length of the cone's centre line, counted in cells forward from the card user.
                int numberOfCellToTip = effectRange.Evaluate(() => new CardTargetExpressionContext(effectContext, target));
                NavigationGridComponentBase navigationGridComponent = effectContext.CardUser.NavigationAnchor.NavigationGridComponent;
                Vector3 toTargetLocalSpace = navigationGridComponent.transform.InverseTransformDirection(target.cell.GetPosition() - effectContext.CardUser.NavigationAnchor.CurrentCell.GetPosition()).normalized;
                adjancentCells.Add(target.cell);
                GridNode.Direction facing = GridNode.FindMatchingDirection(toTargetLocalSpace, float.MaxValue);
                NavigationNode casterCell = effectContext.CardUser.NavigationAnchor.CurrentCell;

                Vector3 startingPosition = casterCell.GetPosition();
                Vector3 lineDirection = casterCell.GetDirection(facing);
                // The two crosses with Vector3.up give opposite horizontal directions
                // perpendicular to the facing; these are the cone's two sides.
                Vector3 delta = Vector3.Cross(lineDirection, Vector3.up);
                Vector3 dir1 = delta.normalized;
                delta = Vector3.Cross(Vector3.up, lineDirection);
                Vector3 dir2 = delta.normalized; 
            
                // Steps from startingPosition by one CellSize at a time, numberOfCell times,
                // without including the start. Positions that map to NavigationNode.invalid, or to
                // cells already in the list, are skipped.
                void CollectCellsInLine(Vector3 startingPosition, Vector3 lineDirection, int numberOfCell, List<NavigationNode> cells)
                {
                    Vector3 currentPos = startingPosition;
                    for (int i = 0; i < numberOfCell; i++)
                    {
                        currentPos += lineDirection * navigationGridComponent.CellSize;
                        NavigationNode node = navigationGridComponent.FindNodeFromPosition(currentPos);
                        if (node != NavigationNode.invalid && !cells.Contains(node))
                        {
                            cells.Add(node);
                        }
                    }
                }

                CollectCellsInLine(startingPosition, lineDirection, numberOfCellToTip, adjancentCells);
                // Each side row i starts i cells forward and i+1 cells sideways and is 2i+1 cells
                // shorter than the centre. Example for 5: the centre covers forward 1–5, offset 1
                // covers forward 1–4 and offset 2 covers forward 2–3. A value of 1 gives only the
                // centre cell.
                for (int i = 0; i < numberOfCellToTip / 2; ++i)
                {
                    int subNumberOfCellToTip = numberOfCellToTip - (i * 2 + 1);
                    CollectCellsInLine(startingPosition + i * navigationGridComponent.CellSize * lineDirection +
                                       (i + 1) * dir1 * navigationGridComponent.CellSize,
                        lineDirection, subNumberOfCellToTip, adjancentCells);
                    CollectCellsInLine(startingPosition + i * navigationGridComponent.CellSize * lineDirection +
                                       (i + 1) * dir2 * navigationGridComponent.CellSize,
                        lineDirection, subNumberOfCellToTip, adjancentCells);
                }
            }

            // The count is taken before the loop, so underlying cells appended inside it are not
            // themselves expanded.
            int rangeCount = adjancentCells.Count;
            for (int index = 0; index < rangeCount; index++)
            {
                NavigationNode cell = adjancentCells[index];
                if (cell.IsWaypoint())
                {
                    // The pooled list goes back to the pool at the end of each iteration.
                    using var poolHandle = CollectionPool<List<NavigationNode>, NavigationNode>.Get(out List<NavigationNode> cells);
                    cell = adjancentCells[index];
                    cell.GetUnderlyingCells(cells);
                    foreach (NavigationNode underlyingCell in cells)
                    {
                        if (!adjancentCells.Contains(underlyingCell))
                        {
                            adjancentCells.Add(underlyingCell);    
                        }
                    }
                }
            }

            // Waypoints are dropped only after expansion, so only their underlying cells stay in
            // the result.
            adjancentCells.RemoveAll(cell => cell.IsWaypoint());
            
            if (excludeSelf)
            {
                using var poolHandle = CollectionPool<List<NavigationNode>, NavigationNode>.Get(out List<NavigationNode> cells);
                NavigationNode currentCell = effectContext.CardUser.NavigationAnchor.CurrentCell;
                currentCell.GetUnderlyingCells(cells);
                foreach (NavigationNode cell in cells)
                {
                    adjancentCells.Remove(cell);
                }
            }
            
            affectedCells.AddRange(adjancentCells);
        }
        
        private enum RangeType
        {
            None,
            Radius,
            ForwardRaycastFromTarget,
            ForwardRaycastFromCardUser,
            ConeFromCardUser
        }
        
        /// <summary>
        /// Predicate handed to the grid raycasts. It returns false for an invalid destination cell.
        /// Otherwise it records the cell in cellCollected (at most once) and returns true.
        /// </summary>
        private class CellCollector : AStar.ICanCrossPredicate
        {
            public List<NavigationNode> cellCollected;

            private NavigationGridComponentBase navigationGridComponent;

            /// <summary>
            /// The instance is a shared static, so Prepare must run before each raycast to point it
            /// at the current grid and list; with a null list, cells are only checked for validity.
            /// </summary>
            public void Prepare(NavigationGridComponentBase navigationGridComponent, List<NavigationNode> cellCollected = null)
            {
                this.cellCollected = cellCollected;
                this.navigationGridComponent = navigationGridComponent;
            }
            
            public bool Invoke(GridNodeID origin, GridNodeID destination)
            {
                NavigationNode cell = navigationGridComponent.GetNavigationNode(destination);

                if (!cell.IsValid())
                {
                    return false;
                }
                
                if (cellCollected != null && !cellCollected.Contains(cell))
                {
                    cellCollected.Add(cell);
                }

                return true;
            }
        }
    }
}
