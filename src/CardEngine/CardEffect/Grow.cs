/*
 * Decides which grid cells a card turns into vegetation and which already-vegetated target cells
 * lose it, then either previews those cells or applies the change. When
 * tryConnectToExistingVegetation is set, CollectTargetCells builds the two lists; otherwise each
 * target is sorted only by its own vegetation flag. A preview context only marks every listed cell
 * as range preview and returns before the world changes. Non-immediate application returns removed
 * vegetation to its pool, then spawns the prefab on each growth cell one at a time. With immediate
 * set and no preview, the lists are built but nothing is spawned or removed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Helpers;
using EVROLIN;
using EVROLIN.Navigation;
using EVROLIN.WorldMap;
using UnityEngine;
using UnityEngine.Pool;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class Grow : CardEffectBase
    {
        /// <summary>
        /// Spawned through the world map on each growth cell. Removal does not use this field: it
        /// looks up the cell's first anchor with a VegetationComponent and needs a PoolablePrefab
        /// on it, otherwise it logs an error.
        /// </summary>
        [SerializeField]
        private GameObject vegetationPrefab;

        /// <summary>
        /// True routes targets through CollectTargetCells, which can grow along paths. False simply
        /// flips each target cell: vegetated cells are cleared and bare cells are grown.
        /// </summary>
        [SerializeField]
        private bool tryConnectToExistingVegetation = true;
        
        public override bool SupportPreview => true;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext,
            PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            // Both lists are borrowed from the shared ListPool and handed back when the method
            // exits, including on the preview early return or a cancelled delay.
            using var unspawnTargetPool        = ListPool<NavigationNode>.Get(out List<NavigationNode> unspawnTarget);
            using var vegetationToSpawnCellPool = ListPool<NavigationNode>.Get(out List<NavigationNode> spawnTarget);
            
            if (tryConnectToExistingVegetation)
            {
                CollectTargetCells(effectContext, unspawnTarget, spawnTarget);
            }
            else if (effectContext.targets != null)
            {
                foreach (Target target in effectContext.targets.targets)
                {
                    if (target.cell.HasFlag(CellFlags.Vegetation))
                    {
                        unspawnTarget.Add(target.cell);
                    }
                    else
                    {
                        spawnTarget.Add(target.cell);
                    }
                }
            }

            // Removal and growth cells get the same range preview, so the preview shows which
            // cells are affected but not which way.
            if (previewContext != null)
            {
                foreach (NavigationNode targetCell in unspawnTarget)
                {
                    previewContext.AddRangePreview(targetCell);
                }

                foreach (NavigationNode targetCell in spawnTarget)
                {
                    previewContext.AddRangePreview(targetCell);
                }

                return;
            }

            if (!effectContext.immediate)
            {
                foreach (NavigationNode targetCell in unspawnTarget)
                {
                    if (targetCell.FindFirstAnchorsWithComponent<VegetationComponent>()
                            .TryGetComponent(out PoolablePrefab poolablePrefab))
                    {
                        poolablePrefab.ReturnToPool();
                    }
                    else
                    {
                        Debug.LogError("Trying to unspawn a gao with not poolable prefab");
                    }
                }

                WorldMapComponent worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
                foreach (NavigationNode targetCell in spawnTarget)
                {
                    worldMap.AddPrefabToWorldMap(vegetationPrefab, targetCell.GetPosition(), targetCell.GetRotation(), true);
                    // Spawns are staggered 0.25 s apart, with a wait after each one, so five
                    // growth cells take about 1.25 s. Cancelling stops the remaining spawns, and
                    // cells already grown stay grown.
                    await UniTask.Delay(TimeSpan.FromSeconds(0.25), cancellationToken: cancellationToken);
                }
            }
        }

        /// <summary>
        /// Removal and growth are exclusive. Vegetated targets are queued for removal, and growth
        /// is only considered when none of the targets is vegetated.
        /// </summary>
        protected void CollectTargetCells(CardEffectContext effectContext, List<NavigationNode> unspawnTarget, List<NavigationNode> spawnTarget)
        {
            if (effectContext.targets != null)
            {
                foreach (Target target in effectContext.targets.targets)
                {
                    if (target.cell.HasFlag(CellFlags.Vegetation))
                    {
                        unspawnTarget.Add(target.cell);
                    }
                }

                // Example: with three targets, one of them vegetated, only that one is cleared and
                // the other two are left alone.
                if (unspawnTarget.Count == 0)
                {
                    foreach (Target target in effectContext.targets.targets)
                    {
                        ICharacter characterOnCell = target.cell.FindFirstAnchorsWithComponent<ICharacter>();
                        // A cell holding a hero is grown directly, even when it is not next to any
                        // vegetation.
                        if (characterOnCell != null && characterOnCell.MatchFilter(CharacterFilter.Hero ))
                        {
                            spawnTarget.Add(target.cell);
                            continue;
                        }

                        // A target next to a valid vegetated neighbour also grows directly, with
                        // no path needed.
                        bool hasVegetationNeighboor = false;
                        for (int i = 0; i < target.cell.GetNeighboorsCount(); ++i)
                        {
                            NavigationNode neighbour = target.cell.GetNeighboor(i);
                            if (neighbour.IsValid() && neighbour.HasFlag(CellFlags.Vegetation))
                            {
                                hasVegetationNeighboor = true;
                                break;
                            }
                        }

                        if (hasVegetationNeighboor)
                        {
                            spawnTarget.Add(target.cell);
                            continue;
                        }

                        // Any other target is joined to vegetation by a path found with the shared
                        // predicate as the destination test and CellFlags.Monster passed to the
                        // search. Every path cell that is not already vegetated is grown.
                        List<NavigationNode>
                            targetPath = effectContext.BattleManager.NavigationGridComponent
                                .FindPathWithPredicate(target.cell, destinationReachPredicate, CellFlags.Monster);
                        foreach (NavigationNode cell in targetPath)
                        {
                            // Paths from several targets can overlap, so cells already queued are
                            // skipped to avoid spawning twice on one cell.
                            if (!cell.HasFlag(CellFlags.Vegetation) && !spawnTarget.Contains(cell))
                            {
                                spawnTarget.Add(cell);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Destination test for FindPathWithPredicate. A cell passes when any valid neighbour
        /// carries the vegetation flag.
        /// </summary>
        private class DestinationReachPredicate : IPredicate<NavigationNode>
        {
            public bool Invoke(NavigationNode navigationNode)
            {
                for (int i = 0; i < navigationNode.GetNeighboorsCount(); ++i)
                {
                    NavigationNode neighbour = navigationNode.GetNeighboor(i);
                    if (neighbour.IsValid() && neighbour.HasFlag(CellFlags.Vegetation))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// The predicate holds no state, so one static instance serves every Grow effect and call.
        /// </summary>
        private static readonly DestinationReachPredicate destinationReachPredicate = new();
    }

}
