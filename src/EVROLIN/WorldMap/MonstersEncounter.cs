/*
 * Plans and places the monsters of one world-map encounter around the heroes' deploy area.
 * ComputeMonsterDeployment must run first. It splits the sector's reachable cells into close,
 * medium and far bands by step distance from the hero cells, then repeatedly picks a free cell and
 * a fitting monster until the requested challenge range is met. Each pick is queued as a pending
 * prefab-and-node pair and its pool is warmed. DoMonsterSpawn is then called again and again; each
 * call turns at most one pending monster whose pool is warm into a live instance facing the
 * nearest hero, and it returns true only once the queue is empty. UnspawnEncounter returns the
 * instances to their pools and resets the state so deployment can be computed again.
 */
using System;
using System.Collections.Generic;
using Battle;
using Helpers;
using static Helpers.Collection;
using Helpers.Extensions;
using EVROLIN.DebugGUI;
using EVROLIN.Navigation;
using EVROLIN.Save;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Pool;

namespace EVROLIN.WorldMap
{
    /// <summary>
    /// Every random choice made during ComputeMonsterDeployment draws from one System.Random
    /// created from seed, so the same seed, areas and monster data give the same picks.
    /// </summary>
    public class MonstersEncounter
    {
        private readonly Sector                     sector;
        private readonly PrefabPools               pools;
        private readonly NavigationGridComponentBase  navigationGridComponent;
        private readonly WorldMapComponent              worldMap;
        private readonly MonstersCollection        monsterCollections;

        /// <summary>
        /// Sum of the Challenge of each queued pick plus the swarm bonus added to it; only the
        /// non-forced deployment path resets and fills it.
        /// </summary>
        public            int               TotalChallengeSpawned => totalChallengeSpawned;
        /// <summary>
        /// Holds live instances, including ones added by AddToEncounterForDebug.
        /// </summary>
        public            List<Monster> SpawnedMonsters => spawnedMonsters;

        /// <summary>
        /// Caps the number of picks in one deployment and is also the divisor used to derive each
        /// pick's lower challenge bound.
        /// </summary>
        private const int              maxMonsterCount = 8;

        private readonly int                 seed;
        private readonly ChallengeRange              requestedChallengeRange;
        /// <summary>
        /// Prefab the next pick tries first, set after a successful ChanceOfSwarm roll;
        /// DeployMonster drops it once it reaches its spawn limit or costs more than the remaining
        /// budget.
        /// </summary>
        private          Monster                     swarmMonster;
        /// <summary>
        /// Pick count per prefab GameObject, kept only for prefabs with a positive SpawnLimit;
        /// created on the first such pick and cleared by UnspawnEncounter.
        /// </summary>
        private          Dictionary<GameObject, int> monstersWithASpawnLimit;

        /// <summary>
        /// Yields the Monster component of prefabs, not of live instances: queued ones first, then
        /// those spawned through DoMonsterSpawn. Instances from AddToEncounterForDebug have no
        /// prefab entry, so they are not reported.
        /// </summary>
        public IEnumerable<Monster> GetMonstersInEncounter()
        {
            foreach (var pendingMonster in pendingMonsters)
            {
                if (pendingMonster.monsterPrefab.TryGetComponent(out Monster monsterClass))
                {
                    yield return monsterClass;
                }
            }
            
            foreach (var monsterPrefab in spawnedMonstersPrefab)
            {
                if (monsterPrefab.TryGetComponent(out Monster monsterClass))
                {
                    yield return monsterClass;
                }
            }
        }

        private readonly List<Monster>      spawnedMonsters       = new List<Monster>();
        /// <summary>
        /// Parallel to spawnedMonsters for entries made by DoMonsterSpawn, so
        /// GetMonstersInEncounter can report prefabs after the pending entries are removed.
        /// </summary>
        private readonly List<GameObject>   spawnedMonstersPrefab = new List<GameObject>();
        /// <summary>
        /// Queue filled during deployment and drained one entry per DoMonsterSpawn call; its count
        /// also steers which bands GetRandomCell and the overshoot rule allow.
        /// </summary>
        private readonly List<PendingMonsters>    pendingMonsters       = new List<PendingMonsters>();
        /// <summary>
        /// Band cells with a step distance above zero and up to a third of the sector's largest
        /// distance; hero cells themselves are never included.
        /// </summary>
        private readonly List<NavigationNode> closeDeployArea       = new List<NavigationNode>();
        private readonly List<NavigationNode> mediumDeployArea      = new List<NavigationNode>();
        private readonly List<NavigationNode> farDeployArea         = new List<NavigationNode>();

        /// <summary>
        /// Band of each cell reached by the flood fill except hero cells; IsCellValidForMonster
        /// indexes it directly, so it must only be given band cells.
        /// </summary>
        private Dictionary<NavigationNode, SpawnRange> cellsRange = new Dictionary<NavigationNode, SpawnRange>();
        private readonly CharactersManager              charactersManager;
        /// <summary>
        /// True between a finished ComputeMonsterDeployment and UnspawnEncounter; gates
        /// HasFinishedSpawning and the debug drawing.
        /// </summary>
        private          bool                           deploiementComputed;
        private          int                            totalChallengeSpawned;
        /// <summary>
        /// Kept so waypoint monsters can be kept off any waypoint whose footprint touches a hero
        /// cell.
        /// </summary>
        private          List<NavigationNode>           heroDeployArea;
        /// <summary>
        /// When set, the next deployment queues only this prefab and skips challenge budgeting.
        /// </summary>
        private          Monster                        forcedMonster;

        public MonstersEncounter(
            int                    seed, 
            MonstersCollection     monsterCollections,
            WorldMapComponent      worldMap,
            Sector                 sector,
            ChallengeRange         requestedChallengeRange
        )
        {
            // Managers are looked up once here, so they must be registered before an encounter is
            // created.
            pools = GameManagers.GetManager<PrefabPools>();
            charactersManager = GameManagers.GetManager<CharactersManager>();
            this.sector                  = sector;
            this.requestedChallengeRange = requestedChallengeRange;
            this.worldMap                = worldMap;
            // GetComponent searches the world map's own GameObject, so the grid component must sit
            // there.
            navigationGridComponent      = worldMap.GetComponent<NavigationGridComponentBase>();
            this.seed                    = seed;
            this.monsterCollections      = monsterCollections;
        }

        public void ForceMonsterForDebug(Monster monster)
        {
            forcedMonster = monster;
        }

        public void ComputeMonsterDeployment(List<NavigationNode> heroDeployArea)
        {
            // Bands must exist before any pick, since GetRandomCell and GenerateMonsterList read
            // them.
            ComputeMonsterDeployArea(heroDeployArea);
            // A fresh generator per call means recomputing after UnspawnEncounter replays the same
            // sequence.
            var randomGenerator = new System.Random(seed);

            if (forcedMonster)
            {
                // Takes a random band cell with no exclusions and snaps it to the nearest node
                // suited to the forced monster's NavigationContext; the challenge total is not
                // touched on this path.
                var startNode = navigationGridComponent.FindClosestNodeFromPosition(GetRandomCell(randomGenerator, null).GetPosition(), forcedMonster.GetComponent<NavigationContext>());
                pendingMonsters.Add(new PendingMonsters { monsterPrefab = forcedMonster.gameObject, cell = startNode });
                pools.WarmUpPool(forcedMonster.gameObject);
                
            }
            else
            {
                // Only monsters whose ground and biome cover enough of the bands are candidates.
                var monsterList = GenerateMonsterList(monsterCollections);
                if (monsterList.Count == 0)
                {
                    Debug.LogError("No monster to spawn");
                }

                totalChallengeSpawned = 0;
                var globalSwarmChallengeBonus = 0;
                var totalChallengeWasted      = 0;
                var monsterCount              = 0;
                
                swarmMonster = null;
                // Shared by every pick so two monsters never take the same cell and waypoint
                // footprints stay exclusive.
                var excludedCells = new List<GridNode>();
                // Stops at the challenge maximum or after eight picks, whichever comes first; the
                // breaks below can end it earlier.
                while (totalChallengeSpawned < requestedChallengeRange.maximum && monsterCount < maxMonsterCount)
                {
                    // If we have spawn a bit of monster and the chance is met, stop spawning
                    if (totalChallengeSpawned > 0 && totalChallengeSpawned >= requestedChallengeRange.minimum && randomGenerator.Chances(50))
                        break;

                    // Remaining budget with the pending swarm bonus already reserved. Example:
                    // maximum 40, 24 spawned, bonus 4 gives 40 - 24 - 4 = 12.
                    int monsterMaxChallenge       = Math.Max(0, requestedChallengeRange.maximum - totalChallengeSpawned - globalSwarmChallengeBonus);
                    if (monsterMaxChallenge <= 0)
                        break;

                    // Integer lower bound for the next pick, falling as more picks are made.
                    // Example: budget 40 on the first pick gives 40 / 8 - 0 = 5; budget 16 after
                    // three picks gives 16 / 8 - 3 = -1, which removes the lower bound.
                    var     avgRemaining = monsterMaxChallenge / maxMonsterCount - monsterCount;
                    // The last argument keeps monsters marked DontSpawnAlone out of the very first
                    // pick.
                    var challengeSpawned = DeployMonster(randomGenerator, avgRemaining, monsterMaxChallenge, monsterList, excludedCells, totalChallengeSpawned == 0);

                    // Stop the spawning of a monster if the selected monster won't fit the challenge
                    if (challengeSpawned <= 0)
                    break;

                    // Each pick after the first costs the bonus accumulated so far: nothing for
                    // the first, one bonus for the second, two for the third.
                    challengeSpawned += globalSwarmChallengeBonus;
                    totalChallengeWasted += challengeSpawned;
                    totalChallengeSpawned += challengeSpawned;
                    monsterCount++;
                    globalSwarmChallengeBonus += GlobalSettings.GameplaySettings.swarmChallengeBonus;
                }

                // A total can land outside the range when the first pick overshoots or when cells
                // or monsters run out.
                if (!requestedChallengeRange.IsInside(totalChallengeSpawned))
                {
                    Debug.LogWarning($"Encounters challenge ({totalChallengeSpawned}) is outside of Challenge Range ({requestedChallengeRange.minimum}-{requestedChallengeRange.maximum})");
                }

                if (totalChallengeSpawned == 0)
                {
                    Debug.LogError($"Encounters challenge is 0  ({requestedChallengeRange.minimum}-{requestedChallengeRange.maximum}). This means no monsters are going to spawn");
                }
            }

            // Set on both paths so DoMonsterSpawn can report completion.
            deploiementComputed = true;
        }

        /// <summary>
        /// Only heroes that are part of the group count; returns null when none are, which
        /// DoMonsterSpawn does not guard against.
        /// </summary>
        private Hero GetClosestHero(Vector3 position)
        {
            Hero closestHero = null;
            float minDistance = float.MaxValue;
            foreach(var hero in charactersManager.Heroes)
            {
                if (!hero.IsPartOfTheGroup())
                    continue;
                var d = Vector3.Distance(hero.transform.position, position);
                if (d < minDistance)
                {
                    minDistance = d;
                    closestHero = hero;
                }
            }
            return closestHero;
        }

        /// <summary>
        /// Flood-fills step distances from the hero cells across the sector and sorts every reached
        /// cell into a band by thirds of the largest distance found.
        /// </summary>
        private void ComputeMonsterDeployArea(List<NavigationNode> heroDeployArea)
        {
            // The lists are rebuilt on each call; cellsRange entries are only overwritten, not
            // cleared.
            closeDeployArea.Clear();
            mediumDeployArea.Clear();
            farDeployArea.Clear();

            this.heroDeployArea = heroDeployArea;

            var distanceField = new Dictionary<NavigationNode, int>();
            // Depth-first relaxation: a cell is revisited only when a shorter path to it is found,
            // and then its neighbours are re-relaxed with distance + 1.
            void RecursiveDistanceMapping(NavigationNode cell, int distance, bool forceSet = false)
            {
                // Unseen cells start at int.MaxValue so any real distance beats them.
                distanceField.TryAdd(cell, int.MaxValue);
                
                // The roots already hold 0, so without forceSet the equal distance would return at
                // once and nothing would be explored.
                if (!forceSet && distance >= distanceField[cell])
                    return;
                distanceField[cell] = distance;
                
                for (int i = 0; i < cell.GetNeighboorsCount(); ++i)
                {
                    var neighbor = cell.GetNeighboor(i);
                    // Invalid neighbours and cells outside this sector's navigation area are never
                    // entered, so the field stays inside the sector.
                    if (!neighbor.IsValid() || !sector.IsInNavigationSector(neighbor.GridNodeID))
                        continue;
                    RecursiveDistanceMapping(neighbor, distance + 1);
                }
            }
            
            // All hero cells are seeded with 0 before any fill, so no root's fill can give another
            // hero cell a positive distance and pull it into a band.
            foreach (var cell in heroDeployArea)
            {
                distanceField[cell] = 0;
            }
            
            foreach (var cell in heroDeployArea)
            {
                RecursiveDistanceMapping(cell, 0, true);
            }

            // Largest step distance from any hero cell; every band boundary below is an integer
            // fraction of it.
            int maxSectorDist = 0;
            foreach (var cell in distanceField)
            {
                if (cell.Value > maxSectorDist)
                    maxSectorDist = cell.Value;
            }

            // Example with a largest distance of 9: distances 1 to 3 are close, 4 to 6 medium, 7
            // to 9 far. With 2, the close limit is 0, so distance 1 is medium and 2 is far.
            foreach (var cell in distanceField)
            {
                if (cell.Value <= maxSectorDist / 3)
                {
                    // Hero cells sit at distance 0 and are left out of every band.
                    if (cell.Value <= 0)
                        continue;
                    cellsRange[cell.Key] = SpawnRange.Close;
                    closeDeployArea.Add(cell.Key);
                }
                else if (cell.Value <= maxSectorDist * 2 / 3)
                {
                    cellsRange[cell.Key] = SpawnRange.Medium;
                    mediumDeployArea.Add(cell.Key);
                }
                else
                {
                    cellsRange[cell.Key] = SpawnRange.Far;
                    farDeployArea.Add(cell.Key);
                }
            }
        }

        /// <summary>
        /// Each call spawns at most one pending monster, the first whose pool is warm, and returns
        /// false right after; returning at once also avoids continuing the foreach after Remove
        /// changed the list.
        /// </summary>
        public bool DoMonsterSpawn()
        {
            foreach (var pendingMonster in pendingMonsters)
            {
                // PendingMonsters is a struct, so Remove below matches the entry by its field
                // values.
                var pendingMonsterCopy = pendingMonster;
                // Entries whose pool is still warming stay queued for a later call.
                if (!pools.IsPoolWarm(pendingMonsterCopy.monsterPrefab))
                    continue;
                // Direction from the cell to the nearest group hero, flattened below to the
                // horizontal plane so the monster only turns around the vertical axis.
                var direction = (GetClosestHero(pendingMonsterCopy.cell.GetPosition()).transform.position - pendingMonsterCopy.cell.GetPosition()).normalized;
                var rotation = Quaternion.LookRotation(new Vector3(direction.x, 0, direction.z));
                var monster   = pools.GetFromPool(pendingMonsterCopy.monsterPrefab, true).GetComponent<Monster>();
                monster.transform.parent = GameManagers.WorldMap.transform;
                monster.transform.SetPositionAndRotation(pendingMonsterCopy.cell.GetPosition(), rotation);
                spawnedMonsters.Add(monster);
                spawnedMonstersPrefab.Add(pendingMonsterCopy.monsterPrefab);
                monster.gameObject.SetActive(true);
                pendingMonsters.Remove(pendingMonsterCopy);
                return false;
            }

            // Reached when nothing could spawn this call: false while entries still wait for their
            // pools, true once the queue is empty after a computed deployment.
            return HasFinishedSpawning();
        }
        
        public bool HasFinishedSpawning() => deploiementComputed && pendingMonsters.Count == 0;

        /// <summary>
        /// Returns only the live instances to their pools and drops queued entries;
        /// deploiementComputed goes false so a new computation is needed before spawning again.
        /// </summary>
        public void UnspawnEncounter()
        {
            foreach (var monster in spawnedMonsters)
            {
                pools.ReturnToPool(monster.gameObject);
            }

            pendingMonsters.Clear();
            spawnedMonsters.Clear();
            spawnedMonstersPrefab.Clear();
            monstersWithASpawnLimit?.Clear();

            deploiementComputed = false;
        }

        /// <summary>
        /// Checks, in order, the monster's allowed band, waypoint exclusivity, the water or land
        /// ground and, on land, the biome under the cell; any failure rejects the cell.
        /// </summary>
        private bool IsCellValidForMonster(NavigationNode cell, Monster monster, List<GridNode> excludedCells)
        {
            if (!monster.SpawnRange.HasFlag(cellsRange[cell]))
            {
                return false;
            }
            
            // Waypoint monsters stand on a waypoint, so the whole waypoint footprint, not just
            // this cell, must avoid hero cells and cells already taken.
            if (monster.GetComponent<NavigationContext>().UseWaypoints())
            {
                // If we are occupying a waypoint we still need to check if the monster would spawn on is own grid cells
                // Each monster spawned on a waypoint has to do so on an exclusive cells or else they can overlap
                var waypoint = TryFindOverlappingWaypoint(cell);
                
                if(!waypoint.IsValid())
                    return false;

                // The pooled list is returned to CollectionPool when the method leaves this block.
                using var _ = CollectionPool<List<NavigationNode>, NavigationNode>.Get(out var waypointGridCells);
                waypoint.GetUnderlyingCells(waypointGridCells);
                foreach (var waypointGridCell in waypointGridCells)
                {
                    if (heroDeployArea.Contains(waypointGridCell) || excludedCells.Contains(waypointGridCell))
                        return false;
                }
            }
            
            // Shallow water only accepts water-capable monsters; every other cell needs land
            // capability.
            if (cell.HasFlag(CellFlags.ShallowWater))
            {
                if (!monster.SpawnGround.HasFlag(SpawnGround.Water))
                {
                    return false;
                }
            }
            else
            {
                if (!monster.SpawnGround.HasFlag(SpawnGround.Land))
                {
                    return false;
                }

                if (monster.BiomeConstraints != null && monster.BiomeConstraints.Count > 0)
                {
                    // The biome is read from the height map tile under the cell; a tile without a
                    // biome fails any constrained monster.
                    var monsterPoint = worldMap.ConvertToTileCoordinates(cell.GetPosition());
                    var cellOnMap = worldMap.HeightMap[monsterPoint.x, monsterPoint.z];
                    if (cellOnMap.biome == null || !monster.BiomeConstraints.Contains(cellOnMap.biome))
                    {
                        return false;
                    }
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Makes one pick: a random free cell plus a monster for it, queued as pending. Returns the
        /// picked monster's Challenge, or 0 when no free cell is left. minChallenge and
        /// maxChallenge bound the choice, except that an overshoot is allowed on the first pick.
        /// </summary>
        private int DeployMonster(
            System.Random      randomGenerator,
            int                minChallenge,
            int                maxChallenge,
            List<Monster>      monsters,
            List<GridNode>     excludedCells,
            bool                             excludeDontSpawnAloneMonster
        )
        {
            // The swarm prefab is kept only while it still has spawn capacity and fits the
            // remaining budget.
            if (swarmMonster)
            {
                if(HasMonsterPrefabReachSpawnLimit(swarmMonster))
                    swarmMonster = null;
                else if (swarmMonster.Challenge > maxChallenge)
                    swarmMonster = null;
            }
            
            NavigationNode cell;
            Monster monsterPrefab;
            do
            {
                // Cells are tried one at a time; each tried cell is excluded below whether a
                // monster fits it or not, so the loop always makes progress.
                cell          =  GetRandomCell(randomGenerator, excludedCells);
                // Running out of cells ends the pick with no monster.
                if (!cell.IsValid())
                    return 0;
                monsterPrefab = swarmMonster;
                // When the swarm prefab cannot use this cell, the generic choice applies;
                // overshooting is allowed only while nothing is queued. Prefabs at their spawn
                // limit are passed as excluded.
                if(!monsterPrefab || !IsCellValidForMonster(cell, monsterPrefab, excludedCells))
                    monsterPrefab = GetRandomMonsterForCell(monsters, cell, excludedCells,
                        minChallenge, maxChallenge,
                        canOvershot: pendingMonsters.Count == 0,
                        excludeDontSpawnAloneMonster: excludeDontSpawnAloneMonster,
                        randomGenerator: randomGenerator, excludedMonsterPrefab: GetAllMonsterPrefabsReachingSpawnLimit());
                excludedCells.Add(cell);
            } while (monsterPrefab == null);

            // Warming starts now so pools can be ready by the time DoMonsterSpawn reaches this
            // entry.
            pools.WarmUpPool(monsterPrefab.gameObject);
            
            // The count is raised at pick time, not spawn time, so limits apply during deployment
            // itself.
            AddToMonsterWithASpawnLimit(monsterPrefab);
            
            if (monsterPrefab.GetComponent<NavigationContext>().UseWaypoints())
            {
                var monsterWaypointNode = TryFindOverlappingWaypoint(cell);
                
                if(!monsterWaypointNode.IsValid())
                    Debug.LogError("This should have been filtered by IsCellValidForMonster in GetRandomMonsterForCell");
                
                // Waypoint monsters are queued on the waypoint node rather than the grid cell that
                // was drawn.
                pendingMonsters.Add(new PendingMonsters { monsterPrefab = monsterPrefab.gameObject, cell = monsterWaypointNode });
                
                // Exclude all generated node from regular cells
                using (CollectionPool<List<NavigationNode>, NavigationNode>.Get(out var overlappingCells))
                {
                    monsterWaypointNode.GetUnderlyingCells(overlappingCells);
                    foreach (var overlappingCell in overlappingCells)
                    {
                        // The drawn cell is already excluded by the loop above, so it is skipped
                        // here.
                        if(cell == overlappingCell)
                            continue;
                        excludedCells.Add(overlappingCell);
                    }
                }
            }
            else
            {
                pendingMonsters.Add(new PendingMonsters { monsterPrefab = monsterPrefab.gameObject, cell = cell });
            }

            // A successful roll makes this prefab the first candidate for the next pick, unless it
            // just reached its limit.
            if (monsterPrefab.ChanceOfSwarm > 0)
            {
                if (randomGenerator.Chances(monsterPrefab.ChanceOfSwarm))
                {
                    if(!HasMonsterPrefabReachSpawnLimit(monsterPrefab))
                        swarmMonster = monsterPrefab;
                }
            }

            return monsterPrefab.Challenge;
        }

        /// <summary>
        /// Keeps the collection's monsters whose ground covers more than a quarter of the sector
        /// area and, when biome constrained, whose biome covers more than a quarter of the land
        /// band cells.
        /// </summary>
        private List<Monster> GenerateMonsterList(MonstersCollection monstersCollection)
        {
            // Strictly more than a quarter. Example: a reference of 160 needs at least 41 cells.
            bool HasEnoughCell(int count, int referenceCount) => count > referenceCount / 4;
            
            int elementCount      = 0;
            int shallowWaterCount = 0;
            // The ground test compares against the full square sector, not just the band cells, so
            // sectors with few reachable cells can leave the list empty.
            int totalCellCount = (int)(sector.SectorSize * sector.SectorSize);
            Dictionary<Biome, int> biomeCount = new();
                
            // Counts every band cell once: water cells by flag, land cells per biome from the
            // height map.
            foreach (var cell in new CompositeList<NavigationNode>(
                closeDeployArea, 
                mediumDeployArea, 
                farDeployArea))
            {
                if (cell.HasFlag(CellFlags.ShallowWater))
                {
                    shallowWaterCount++;
                }
                else
                {
                    elementCount++;
                    // Get Cell biome
                    var tileCoordinate = worldMap.ConvertToTileCoordinates(cell.GetPosition());
                    var heightMapCell  = worldMap.HeightMap[tileCoordinate.x, tileCoordinate.z];
                    if (heightMapCell.biome != null)
                    {
                        if (biomeCount.TryGetValue(heightMapCell.biome, out var biomeCountValue))
                            biomeCount[heightMapCell.biome] = biomeCountValue + 1;
                        else
                            biomeCount.Add(heightMapCell.biome, 1);
                    }
                }
            }
            List<Monster> result = new List<Monster>();
            foreach (var monster in monstersCollection.monsters)
            {
                // A monster able to use both grounds passes if either ground is common enough.
                if ((monster.SpawnGround.HasFlag(SpawnGround.Water) && HasEnoughCell(shallowWaterCount, totalCellCount))
                    || ((monster.SpawnGround.HasFlag(SpawnGround.Land) && HasEnoughCell(elementCount, totalCellCount))))
                {
                    if (monster.BiomeConstraints == null || monster.BiomeConstraints.Count == 0)
                    {
                        result.Add(monster);
                    }
                    else
                    {
                        foreach (var biome in monster.BiomeConstraints)
                        {
                            if (biome == null)
                            {
                                Debug.LogError($"Find a null Biome in BiomeConstraints for {monster.name}");
                                continue;
                            }
                            if (biomeCount.TryGetValue(biome, out var biomeCountValue))
                            {
                                // Biome share is measured against land cells only. Example: with
                                // 160 land cells a biome needs 41 of them.
                                if (HasEnoughCell(biomeCountValue, elementCount))
                                {
                                    result.Add(monster);
                                    break; // Out of foreach BiomeConstaint. We have found that this monster is add to the list, no need to iterate other biome constaints, it might add the monster twice.
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the node itself when it is a waypoint, otherwise the waypoint found at its
        /// position, or invalid for an invalid node.
        /// </summary>
        private NavigationNode TryFindOverlappingWaypoint(NavigationNode navigationNode)
        {
            if (navigationNode.IsValid())
            {
                if(navigationNode.IsWaypoint())
                    return navigationNode;
                return navigationGridComponent.FindWaypointFromPosition(navigationNode.GetPosition());
            }
            return NavigationNode.invalid;
        }
        
        /// <summary>
        /// Weight that favours monsters tied to rare ground: the inverse of the summed usage ratios
        /// of the water and biomes they may use, rounded.
        /// </summary>
        private int ComputeBiomeConstraintsMultiplier(Monster monster)
        {
            float result = 0;
            if (monster.SpawnGround.HasFlag(SpawnGround.Water))
            {
                result += worldMap.GetWaterBiomeUsageRatio();
            }
            
            if (monster.SpawnGround.HasFlag(SpawnGround.Land))
            {
                if (monster.BiomeConstraints == null || monster.BiomeConstraints.Count == 0)
                {
                    result += 1 - worldMap.GetWaterBiomeUsageRatio();
                }
                else
                {
                    foreach (var biomeConstraint in monster.BiomeConstraints)
                    {
                        result += worldMap.GetBiomeUsageRatio(biomeConstraint);
                    }
                }
            }
            // Example: a land monster limited to one biome with ratio 0.25 gives 1 / 0.25 = 4; an
            // unconstrained monster using both grounds sums to 1 and gives 1.
            return Mathf.Max(Mathf.RoundToInt(1 / result), 0);
        }
        
        /// <summary>
        /// Builds a weighted pool of monsters valid for the cell whose Challenge lies inside the
        /// bounds and draws one. With canOvershot, the cheapest out-of-bounds monsters serve as
        /// fallback; null comes back when neither exists.
        /// </summary>
        private Monster GetRandomMonsterForCell(
            List<Monster>      monsters,
            NavigationNode     cell,
            List<GridNode>     excludedCells,
            int                minChallenge,
            int                maxChallenge,
            bool               canOvershot = true, 
            bool               excludeDontSpawnAloneMonster = false, 
            System.Random      randomGenerator = null, 
            List<Monster>      excludedMonsterPrefab = null)
        {
            if (monsters.Count > 0)
                {
                    List<Monster> possibleMonsters    = new List<Monster>();
                    List<Monster> unchallengingMonsters = null;
                    foreach (var monster in monsters)
                    {
                        // Monsters that need more days on the island than the active run has spent
                        // are skipped.
                        if(monster.RequiredDaysOnTheIsland > RunSaveData.ActiveSave.numberOfDaysSpentOnTheIsland)
                            continue;
                        
                        if (!IsCellValidForMonster(cell, monster, excludedCells))
                            continue;

                        if (excludeDontSpawnAloneMonster && monster.DontSpawnAlone)
                            continue;

                        // Null means no prefab has reached its spawn limit yet.
                        if (excludedMonsterPrefab != null)
                        {
                            if(excludedMonsterPrefab.Contains(monster))
                                continue;
                        }
                        
                        if (monster.Challenge <= maxChallenge && monster.Challenge >= minChallenge)
                        {
                            var monsterAvailability = ComputeBiomeConstraintsMultiplier(monster);
                            // Monsters allowed in fewer bands get more entries. Example: weight 4
                            // and one allowed band give 4 + (3 - 1) = 6 entries.
                            var spawnDistanceCount  = 3 - monster.SpawnRangeCount;
                            var count               = monsterAvailability + spawnDistanceCount;
                            for (var i = 0; i < count; ++i)
                            {
                                possibleMonsters.Add(monster);
                            }
                        }
                        else if (canOvershot)
                        {
                            // Tracks only the lowest Challenge seen among out-of-bounds monsters,
                            // keeping all monsters that share it.
                            unchallengingMonsters ??= new List<Monster>();
                            if (unchallengingMonsters.Count == 0 || unchallengingMonsters[0].Challenge == monster.Challenge)
                            {
                                unchallengingMonsters.Add(monster);
                            }
                            else if (monster.Challenge < unchallengingMonsters[0].Challenge)
                            {
                                unchallengingMonsters.Clear();
                                unchallengingMonsters.Add(monster);
                            }
                        }

                    }

                    // In-bounds candidates always win over the overshoot fallback.
                    if (possibleMonsters.Count > 0)
                    {
                        return possibleMonsters[Helpers.Random.RandomRange(randomGenerator, 0, possibleMonsters.Count)];
                    }

                    if (canOvershot && unchallengingMonsters != null)
                    {
                        if (unchallengingMonsters.Count > 0)
                            return unchallengingMonsters[Helpers.Random.RandomRange(randomGenerator, 0, unchallengingMonsters.Count)];
                    }
                }
                return null;
        }
        
        /// <summary>
        /// Walks band cells in random order and returns the first that is neither a dead end nor
        /// excluded, or an invalid node when none is left. Medium cells join once one monster is
        /// queued and far cells once more than three are; the close band is added a second time
        /// while fewer than six are queued.
        /// </summary>
        private NavigationNode GetRandomCell(System.Random randomGenerator, List<GridNode> excludedCells)
        {
            var composite = new CompositeList<NavigationNode>(closeDeployArea);
            if (pendingMonsters.Count < 6)
                composite.AddToCompositeList(closeDeployArea);
            if(pendingMonsters.Count > 0)
                composite.AddToCompositeList(mediumDeployArea);
            if(pendingMonsters.Count > 3)
                composite.AddToCompositeList(farDeployArea);
            foreach (var cell in Helpers.Random.RandomItems(randomGenerator, composite)) 
            {
                // Don't spawn monster on a dead end node
                if(cell.HasFlag(CellFlags.DeadEnd))
                    continue;
                
                // Is the cell excluded or used by the hero deploy area ?
                if (excludedCells != null && excludedCells.Contains(cell))
                    continue;
                return cell;
            }

            return NavigationNode.invalid;
        }
        
        /// <summary>
        /// Counts a pick of a limited prefab, keyed by its GameObject.
        /// </summary>
        private void AddToMonsterWithASpawnLimit(Monster monsterPrefab)
        {
            if (monsterPrefab.SpawnLimit > 0)
            {
                // It doesn't exist in the dictionary, add it now
                
                monstersWithASpawnLimit ??= new Dictionary<GameObject, int>();
                if (!monstersWithASpawnLimit.TryAdd(monsterPrefab.gameObject , 1))
                {
                    // It already exist, +1 the count
                    monstersWithASpawnLimit[monsterPrefab.gameObject] += 1;
                }
            }
        }

        /// <summary>
        /// True once the recorded picks of this prefab reach its SpawnLimit; prefabs never recorded
        /// are never at the limit.
        /// </summary>
        private bool HasMonsterPrefabReachSpawnLimit(Monster monsterPrefab)
        {
            if (monstersWithASpawnLimit != null)
            {
                if (monstersWithASpawnLimit.TryGetValue(monsterPrefab.gameObject, out var value))
                {
                    return value >= monsterPrefab.SpawnLimit;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null rather than an empty list when no prefab is at its limit.
        /// </summary>
        private List<Monster> GetAllMonsterPrefabsReachingSpawnLimit()
        {
            List<Monster> result = null;
            if (monstersWithASpawnLimit != null)
            {
                foreach (var entry in monstersWithASpawnLimit)
                {
                    if (entry.Key.TryGetComponent(out Monster monster))
                    {
                        if (entry.Value >= monster.SpawnLimit)
                        {
                            result ??= new List<Monster>();
                            result.Add(monster);
                        }
                    }
                    else
                    {
                        Debug.LogError("Monster is not a Monster");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Draws the bands in red, yellow and green from close to far, only after a deployment is
        /// computed.
        /// </summary>
        public void DebugDraw()
        {
            if (deploiementComputed)
            {
                foreach(var cell in closeDeployArea)
                    cell.DebugDraw(Color.red, GridNode.DebugDrawStyle.Grid);
                foreach(var cell in mediumDeployArea)
                    cell.DebugDraw(Color.yellow, GridNode.DebugDrawStyle.Grid);
                foreach(var cell in farDeployArea)
                    cell.DebugDraw(Color.green, GridNode.DebugDrawStyle.Grid);
            }
        }

        public void DrawDebugGUI()
        {
            // Shown target is the range maximum less the challenge bracket setting.
            var targetChallenge = requestedChallengeRange.maximum - GlobalSettings.GameplaySettings.challengeBracket;
            DebugGUI.Helpers.LabelField("Target Challange", targetChallenge);
            DebugGUI.Helpers.LabelField("Challenge Bracket", GlobalSettings.GameplaySettings.challengeBracket);
            DebugGUI.Helpers.LabelField("Challenge Range", $"{requestedChallengeRange.minimum}-{requestedChallengeRange.maximum}");
                
            if(deploiementComputed)
            {
                // Uses rich-text colour to flag a total outside the requested range.
                var challengeString = requestedChallengeRange.IsInside(totalChallengeSpawned) ? $"{totalChallengeSpawned}" : $"<color=red>{totalChallengeSpawned}";
                DebugGUI.Helpers.LabelField("Challenge Spawned", challengeString);
            }
        }

        /// <summary>
        /// Places a monster straight from the pool at the node nearest the first hero, bypassing
        /// the pending queue; it is tracked for UnspawnEncounter but not reported by
        /// GetMonstersInEncounter.
        /// </summary>
        public void AddToEncounterForDebug(Monster monsterPrefab)
        {
            var heroTransform = charactersManager.Heroes[0].transform;
            var navigationNode = navigationGridComponent.FindClosestNodeFromPosition(heroTransform.position, monsterPrefab.GetComponent<NavigationContext>());
            if (navigationNode.IsValid())
            {
                var monster = pools.GetFromPool<Monster>(monsterPrefab);
                monster.transform.parent = GameManagers.WorldMap.transform;
                monster.transform.SetPositionAndRotation(navigationNode.GetPosition(), Quaternion.identity);
                spawnedMonsters.Add(monster);
                monster.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// One queued pick: the prefab to take from the pool and the node to place it on.
        /// </summary>
        private struct PendingMonsters
        {
            public GameObject monsterPrefab;
            public NavigationNode cell;
        }
    }
}
