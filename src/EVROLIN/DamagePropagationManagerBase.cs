/*
 * Turns one hit of damage into a chain of follow-up events: electric damage that jumps between
 * characters, and fire that spreads across flammable cells. Collection and application are
 * separate phases. CollectPropagationEvent or ElectrocuteFromCell first fills a pooled list of
 * PropagationEvent kept sorted by Timestamp. ApplyPropagationEvent then walks that list in order,
 * igniting cells, damaging characters and awaiting each damage trigger before moving on. Both
 * electric search paths use collisionManager and battleManager, which are set in Awake, so Awake
 * must run before any electric propagation.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using GameplayAttributes;
using EVROLIN.Navigation;
using System;
using System.Threading;
using static EVROLIN.Navigation.AStar;
using System.Collections.Generic;
using UnityEngine.Pool;
using CardEngine;
using CardEngine.CardEffect.Triggers;
using CardEngine.CardEffect;
using Battle;

namespace EVROLIN
{
    public abstract class DamagePropagationManagerBase : MonoBehaviour
    {
        // Pooled ICanCrossPredicate to avoid closure allocation in electrocution FloodFill
        private static readonly CanCrossPredicate canCrossPredicate = new CanCrossPredicate();
        /// <summary>
        /// A single static instance is shared by every manager, so Prepare must be called right
        /// before each FloodFill that uses it, or it will read another grid.
        /// </summary>
        private class CanCrossPredicate : ICanCrossPredicate
        {
            /// <summary>
            /// Set by Prepare and read by Invoke; it stays null until the first Prepare.
            /// </summary>
            private NavigationGridComponentBase navigationGridComponent;
            public void Prepare(NavigationGridComponentBase navigationGridComponent)
            {
                this.navigationGridComponent = navigationGridComponent;
            }

            /// <summary>
            /// Allows a flood-fill step only into a destination cell flagged ShallowWater; the
            /// origin cell is ignored.
            /// </summary>
            public bool Invoke(GridNodeID origin, GridNodeID destination)
            {
                return navigationGridComponent.GetNavigationNode(destination).HasFlag(CellFlags.ShallowWater);
            }
        }

        /// <summary>
        /// Each closed generic type gets its own static pool, so queues of different tuple shapes
        /// are never mixed.
        /// </summary>
        private static class QueuePool<T>
        {
            /// <summary>
            /// Released queues are cleared so they come back empty. With collectionCheck on,
            /// releasing the same queue twice throws. At most 10000 idle queues are kept.
            /// </summary>
            private static readonly ObjectPool<Queue<T>> pool = new ObjectPool<Queue<T>>(
                createFunc: () => new Queue<T>(),
                actionOnGet: null,
                actionOnRelease: q => q.Clear(),
                actionOnDestroy: null,
                collectionCheck: true,
                defaultCapacity: 10,
                maxSize: 10000
            );

            /// <summary>
            /// Disposing the returned PooledObject (through a using block) hands the queue back to
            /// the pool.
            /// </summary>
            public static PooledObject<Queue<T>> Get(out Queue<T> v) => pool.Get(out v);
        }

        /// <summary>
        /// FireIgnite starts fires on a cell. FireDamage hurts the characters on a cell, but only
        /// if that cell was ignited earlier in the same pass. Electric hurts every character on its
        /// cell.
        /// </summary>
        protected enum PropagationEventType
        {
            FireIgnite,
            FireDamage,
            Electric
        }
        /// <summary>
        /// One scheduled step of propagation, stored in a list that AddPropagationEvent keeps
        /// sorted by Timestamp.
        /// </summary>
        protected struct PropagationEvent
        {
            /// <summary>
            /// Used only to order the list. ApplyPropagationEvent runs events in list order and
            /// does not read this field.
            /// </summary>
            public float Timestamp;
            public PropagationEventType Type;
            public NavigationNode TargetNode;
            public int Damage;
            /// <summary>
            /// Where the electric arc comes from; it is passed to ApplyElectricDamage and left at
            /// default for fire events.
            /// </summary>
            public Vector3 Origin;
        }


        /// <summary>
        /// Used by CollectElectrocutionCandidates for line-of-sight checks between cells.
        /// </summary>
        private CollisionManager collisionManager;
        /// <summary>
        /// Must be on the same GameObject (see Awake); its NavigationGridComponent supplies the
        /// grid for line of sight and water flood fill.
        /// </summary>
        private Battle.BattleManagerBase battleManager;

        protected virtual EVROLIN.Navigation.CellFlags FlammableCellFlags => CellFlags.Vegetation;
        protected virtual EVROLIN.Navigation.CellFlags NonFlammableCellFlags => CellFlags.ShallowWater;
        /// <summary>
        /// Every hop after the first resets its range to this global value, whatever range the
        /// chain started with.
        /// </summary>
        private int ElectricityPropagationDistance => GlobalSettings.GameplaySettings.electricityPropagationDistance;
        /// <summary>
        /// Added to the timestamp of each new hop, so hop n of a chain sits at n times this delay.
        /// With a delay of 0.2, hops fall at 0, 0.2 and 0.4.
        /// </summary>
        protected virtual float ElectricityPropagationDelay => GlobalSettings.GameplaySettings.electricityPropagationDelay;

        /// <summary>
        /// Doubles the range when the character is a conductor: a base of 3 becomes 6. A null
        /// character gets the base range unchanged.
        /// </summary>
        public static int ApplyConductorModifier(ICharacter character, int baseDistance)
        {
            if (character != null && IsConductor(character))
            {
                return baseDistance * 2;
            }
            return baseDistance;
        }

        /// <summary>
        /// The base version always reports that no propagation is running; it is virtual so
        /// subclasses can report their own state.
        /// </summary>
        public virtual bool IsPropagatingDamage()
        {
            //if that's false, any async function is gonna process before
            //the propagation is done
            //to wait for the damage to be propagated, we need to first wait
            //for the propagation to start
            return false;
        }

        protected virtual void Awake()
        {
            collisionManager = GameManagers.GetManager<CollisionManager>();
            // GetComponent only looks on this GameObject, so a BattleManagerBase must sit beside
            // this manager or electric propagation will fail on null.
            battleManager = GetComponent<BattleManagerBase>();
        }



        /// <summary>
        /// Collects events from the target cell and the damage type, then applies them and awaits
        /// every triggered effect. When nothing propagates, the debug begin and end markers are
        /// skipped. characterDamaged may be null; otherwise each character hit is added to it.
        /// </summary>
        public async UniTask PropagateDamage(Target target, DamageContext damageContext, ICollection<ICharacter> characterDamaged, CardEffectContext effectContext, PreviewContext previewContext = null, CancellationToken cancellationToken = default)
        {
            using (var pool = CollectionPool<List<PropagationEvent>, PropagationEvent>.Get(out List<PropagationEvent> propagationEvents))
            {
                // The pooled list starts empty and goes back to the pool when the using block
                // ends, so events never outlive this call.
                CollectPropagationEvent(target, damageContext, propagationEvents);
                if (propagationEvents.Count > 0)
                {
                    effectContext.DebugContext?.LogDamagePropagationBegin();
                    await ApplyPropagationEvent(propagationEvents, characterDamaged, effectContext, previewContext, cancellationToken);
                    effectContext.DebugContext?.LogDamagePropagationEnd();
                }
            }
        }

        /// <summary>
        /// Starts an electric chain from a cell without a damage dealer. The electrified list
        /// begins empty, so no one is excluded up front, unlike CollectPropagationEvent, which
        /// excludes the dealer.
        /// </summary>
        public async UniTask ElectrocuteFromCell(NavigationNode navigationNode, Vector3 origin, int electricDamage, int initialRange, CharacterFilter damageFilter, ICollection<ICharacter> characterDamaged, CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            using (var pool = CollectionPool<List<PropagationEvent>, PropagationEvent>.Get(out List<PropagationEvent> propagationEvents))
            {
                using (var pool2 = CollectionPool<List<ICharacter>, ICharacter>.Get(out List<ICharacter> electrifiedCharacters))
                {
                    // A range of zero or less falls back to the global propagation distance. It
                    // affects only the first hop, because later hops reset their range anyway.
                    if (initialRange <= 0) initialRange = GlobalSettings.GameplaySettings.electricityPropagationDistance;

                    CollectElectricPropagation(navigationNode, origin, electricDamage, initialRange, damageFilter, propagationEvents, electrifiedCharacters);
                    if (propagationEvents.Count > 0)
                    {
                        await ApplyPropagationEvent(propagationEvents, characterDamaged, effectContext, previewContext, cancellationToken);
                    }
                }
            }
        }

        /// <summary>
        /// Virtual so subclasses can move the point an arc starts from; the base returns the
        /// character's transform position.
        /// </summary>
        protected virtual Vector3 GetElectricityOrigin(ICharacter character)
        {
            return character.transform.position;
        }

        /// <summary>
        /// Deals fire damage with no dealer or source in the context. It then fires
        /// OnCharacterTakeDamage with the damage actually applied and whether the character died,
        /// and awaits the triggered effects before returning. A null character is skipped.
        /// </summary>
        protected async UniTask ApplyFireDamage(ICharacter character, int fireDamage, CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            if (character != null)
            {
                DamageContext fireDamageContext = new DamageContext(fireDamage, null, null, DamageType.Fire);
                int actualDamageApplied = character.LifeComponent.ApplyDamage(fireDamageContext);

                effectContext.DebugContext?.LogMessage($"Applying {fireDamage} fire damage to {character.name}");

                // The trigger comes from a pool and goes back only after the awaited effects
                // finish, so it must not be kept beyond this call.
                var takeDamageTrigger = TriggerPool.Acquire<OnCharacterTakeDamage>().Init(character, fireDamageContext, actualDamageApplied, character.LifeComponent.IsDead());
                await effectContext.BattleManager.ApplyTriggeredEffects(takeDamageTrigger, effectContext, previewContext, cancellationToken);
                TriggerPool.Release(takeDamageTrigger);
            }
        }

        /// <summary>
        /// Same flow as ApplyFireDamage, but with DamageType.Electric and virtual so subclasses can
        /// add to it.
        /// </summary>
        protected virtual async UniTask ApplyElectricDamage(ICharacter character, int electricDamage, CardEffectContext effectContext, PreviewContext previewContext, Vector3 origin = default, CancellationToken cancellationToken = default)
        {
            if (character != null)
            {

                effectContext.DebugContext?.LogMessage($"Applying {electricDamage} electric damage to {character.name}");
                DamageContext fireDamageContext = new DamageContext(electricDamage, null, null, DamageType.Electric);
                int actualDamageApplied = character.LifeComponent.ApplyDamage(fireDamageContext);

                var takeDamageTrigger = TriggerPool.Acquire<OnCharacterTakeDamage>().Init(character, fireDamageContext, actualDamageApplied, character.LifeComponent.IsDead());
                await effectContext.BattleManager.ApplyTriggeredEffects(takeDamageTrigger, effectContext, previewContext, cancellationToken);
                TriggerPool.Release(takeDamageTrigger);
            }
        }

        /// <summary>
        /// Starts a fire on each idle flammable anchored to the cell. It returns true if at least
        /// one fire started, which ApplyPropagationEvent uses to decide whether a later FireDamage
        /// event applies.
        /// </summary>
        protected bool IgniteFlammablesOnCell(NavigationNode navigationNode, CardEffectContext effectContext)
        {
            bool ignitedSomething = false;

            using (var pool = CollectionPool<List<FlammableComponentBase>, FlammableComponentBase>.Get(out List<FlammableComponentBase> flammables))
            {
                navigationNode.FindAnchorsWithComponent(flammables);

                foreach (var flammable in flammables)
                {
                    // Flammables that are not idle are skipped, so a cell whose fires are already
                    // burning returns false.
                    if (flammable != null && flammable.IsIdle)
                    {
                        effectContext.DebugContext?.LogMessage($"Igniting cell {navigationNode.GridNodeID}");
                        ignitedSomething = true;
                        flammable.StartFire();
                    }
                }
            }
            return ignitedSomething;
        }

        /// <summary>
        /// Runs events strictly in list order and awaits each character's damage before the next
        /// one, so triggered effects run in timestamp order. ignitedNodes records the cells that
        /// really caught fire during this pass.
        /// </summary>
        protected virtual async UniTask ApplyPropagationEvent(List<PropagationEvent> events, ICollection<ICharacter> characterDamaged, CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken)
        {
            using (var pool = CollectionPool<HashSet<NavigationNode>, NavigationNode>.Get(out HashSet<NavigationNode> ignitedNodes))
            {
                for (int i = 0; i < events.Count; i++)
                {
                    var evt = events[i];

                    // Add preview elements for damage cells/characters
                    if (previewContext != null)
                    {
                        // Previews are recorded for Electric and FireDamage events, but not for
                        // FireIgnite.
                        if (evt.Type == PropagationEventType.Electric)
                            previewContext.AddElectrocutionPreview(evt.TargetNode, evt.Damage);
                        else if (evt.Type == PropagationEventType.FireDamage)
                            previewContext.AddFirePreview(evt.TargetNode, evt.Damage);
                    }

                    // FireIgnite must come before the FireDamage for the same node.
                    // CollectFirePropagation gives damage a timestamp of ignite plus a burn time
                    // of at least zero, and AddPropagationEvent puts equal timestamps after
                    // existing ones, so the ignite always runs first.
                    if (evt.Type == PropagationEventType.FireIgnite)
                    {
                        // Start fire on flammable objects in this node
                        if (IgniteFlammablesOnCell(evt.TargetNode, effectContext))
                        {
                            // A node is recorded only if a fire actually started there, for
                            // example when a flammable was still idle at that moment.
                            ignitedNodes.Add(evt.TargetNode);
                        }
                    }
                    else if (evt.Type == PropagationEventType.FireDamage)
                    {
                        // Only apply damage if something was ignited here
                        if (ignitedNodes.Contains(evt.TargetNode))
                        {
                            // Characters are looked up when the event runs, not when it was
                            // collected, so anyone who moved in or out meanwhile is counted as
                            // they stand now.
                            using (var pool2 = CollectionPool<List<ICharacter>, ICharacter>.Get(out List<ICharacter> characters))
                            {
                                evt.TargetNode.FindAnchorsWithComponent(characters);
                                foreach (var character in characters)
                                {
                                    // characterDamaged may be null.
                                    characterDamaged?.Add(character);
                                    await ApplyFireDamage(character, evt.Damage, effectContext, previewContext, cancellationToken);
                                }
                            }
                        }
                    }
                    else if (evt.Type == PropagationEventType.Electric)
                    {
                        // Electric events need no earlier ignite; every character on the cell at
                        // this moment takes the damage.
                        using (var pool2 = CollectionPool<List<ICharacter>, ICharacter>.Get(out List<ICharacter> characters))
                        {
                            evt.TargetNode.FindAnchorsWithComponent(characters);
                            foreach (var character in characters)
                            {
                                characterDamaged?.Add(character);
                                await ApplyElectricDamage(character, evt.Damage, effectContext, previewContext, evt.Origin, cancellationToken);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills events from one damage hit. Electric damage may start an electric chain, and fire
        /// damage may start a fire spread. When the damage type carries both flags, both are
        /// collected into the same list, and the sorted insert interleaves them by time.
        /// </summary>
        private void CollectPropagationEvent(Target target, DamageContext damageContext, List<PropagationEvent> events)
        {
            if (damageContext.damageType.HasFlag(DamageType.Electric))
            {
                using (var pool = CollectionPool<List<ICharacter>, ICharacter>.Get(out List<ICharacter> electrifiedCharacters))
                {
                    // A chain starts when the target cell is shallow water, or when at least one
                    // character stands on it (see the loop below).
                    bool propagate = target.cell.HasFlag(EVROLIN.Navigation.CellFlags.ShallowWater);

                    // The dealer is marked as already electrified, so the chain it starts can
                    // never come back to hit it.
                    if (damageContext.damageDealer != null) electrifiedCharacters.Add(damageContext.damageDealer);

                    using (var pool2 = CollectionPool<List<ICharacter>, ICharacter>.Get(out List<ICharacter> characters))
                    {
                        target.cell.FindAnchorsWithComponent(characters);
                        var isShallow = target.cell.HasFlag(CellFlags.ShallowWater);
                        foreach (var character in characters)
                        {
                            // Characters on the target cell are marked as electrified too, so the
                            // chain search skips them as new candidates.
                            propagate = true;
                            electrifiedCharacters.Add(character);
                            // Shallow water adds one Electric event at time 0 on the target cell.
                            // That event damages every character there when applied.
                            if (isShallow)
                            {
                                // Add a propagation event at the origin for shallow water
                                AddPropagationEvent(
                                    events,
                                    timestamp: 0f,
                                    type: PropagationEventType.Electric,
                                    targetNode: target.cell,
                                    damage: damageContext.damageValue,
                                    origin: GetElectricityOrigin(target)
                                );
                                // Clearing the flag keeps that event to one, even when several
                                // characters share the cell.
                                isShallow = false;
                            }
                        }
                    }

                    if (propagate)
                    {
                        // A hero dealer makes the chain hit only monsters, and a monster dealer
                        // only heroes. With no dealer, or one matching neither, it hits everyone.
                        // If the dealer matches both, the hero branch wins.
                        CharacterFilter characterFilter = CharacterFilter.All;
                        if (damageContext.damageDealer != null)
                        {
                            if (damageContext.damageDealer.MatchFilter(CharacterFilter.Hero, MatchingPolicy.Any)) characterFilter = CharacterFilter.Monster;
                            else if (damageContext.damageDealer.MatchFilter(CharacterFilter.Monster, MatchingPolicy.Any)) characterFilter = CharacterFilter.Hero;
                        }

                        // The chain starts at the target cell, at the hit character's position if
                        // there is one, and uses the global distance.
                        CollectElectricPropagation(target.cell, GetElectricityOrigin(target), damageContext.damageValue, ElectricityPropagationDistance, characterFilter, events, electrifiedCharacters);
                    }
                }
            }
            // Checked separately from the electric branch, so a hit carrying both flags collects
            // both kinds of event.
            if (damageContext.damageType.HasFlag(DamageType.Fire))
            {
                CollectFirePropagation(target.cell, damageContext.damageValue, events);
            }
        }

        /// <summary>
        /// Keeps events sorted by Timestamp and stable for equal times. Given [0, 0, 1.5],
        /// inserting 1.0 moves back past 1.5, stops at the second 0, and lands at index 2, giving
        /// [0, 0, 1.0, 1.5]. Inserting another 1.5 goes to the end.
        /// </summary>
        protected static void AddPropagationEvent(List<PropagationEvent> events, float timestamp, PropagationEventType type, NavigationNode targetNode, int damage = 0, Vector3 origin = default)
        {
            var evt = new PropagationEvent
            {
                Timestamp = timestamp,
                Type = type,
                TargetNode = targetNode,
                Damage = damage,
                Origin = origin
            };
            // Insert in order by Timestamp
            if (events.Count == 0 || events[events.Count - 1].Timestamp <= timestamp)
            {
                // Fast path: a timestamp at or after the last one is appended without scanning.
                events.Add(evt);
                return;
            }
            // Scans backwards from the end because most new events are late in time.
            int insertAt = events.Count - 1;
            while (insertAt >= 0 && events[insertAt].Timestamp > timestamp)
                insertAt--;
            // insertAt ends on the last event whose timestamp is not greater than the new one, or
            // on -1, so the event goes right after it.
            events.Insert(insertAt + 1, evt);
        }

        /// <summary>
        /// Breadth-first spread over cells holding idle flammables. Each cell gets an ignite event
        /// at its arrival time and a damage event after its longest burn time. Neighbours are
        /// reached at that same later time. A seed A at time 0 with burn time 2 and a neighbour B
        /// with burn time 3 give: A ignite 0, A damage 2, B ignite 2, B damage 5.
        /// </summary>
        private void CollectFirePropagation(NavigationNode navigationNode, int fireDamage, List<PropagationEvent> events)
        {
            // An invalid starting node produces no fire events.
            if (navigationNode.IsValid())
            {
                using (var pool = CollectionPool<HashSet<NavigationNode>, NavigationNode>.Get(out HashSet<NavigationNode> sourceNodes))
                {
                    using (var queuePool = QueuePool<(NavigationNode, float)>.Get(out Queue<(NavigationNode, float)> queue))
                    {

                        // Initialize the queue with all valid underlying cells holding an idle flammable
                        using (var pool2 = CollectionPool<List<NavigationNode>, NavigationNode>.Get(out List<NavigationNode> underlying))
                        {
                            // Seeds come from the cells underlying the target node, not only the
                            // node itself.
                            navigationNode.GetUnderlyingCells(underlying);
                            foreach (var node in underlying)
                            {
                                if (node.IsValid())
                                {
                                    var flammables = node.FindAnchorsWithComponent<FlammableComponentBase>();
                                    foreach (var flammable in flammables)
                                    {
                                        // sourceNodes.Add returns false for a node already seen,
                                        // so a cell with several idle flammables is queued once.
                                        if (flammable != null && flammable.IsIdle && sourceNodes.Add(node))
                                        {
                                            queue.Enqueue((node, 0f));
                                        }
                                    }
                                }
                            }
                        }
                        // Every node is marked in sourceNodes before it is queued, so each node is
                        // handled at most once and the loop ends. A node reachable by two paths
                        // keeps the time of the first path that reaches it in queue order.
                        while (queue.Count > 0)
                        {
                            var (currentNode, currentTimestamp) = queue.Dequeue();

                            // Compute the max burn time for all flammables in this cell
                            float maxBurnTime = 0f;
                            // The burn time is the largest FirePropagationTime among all
                            // flammables, idle or not, and never drops below 0. So damage and
                            // spreading are never scheduled before the ignite.
                            using (var pool2 = CollectionPool<List<NavigationNode>, NavigationNode>.Get(out List<NavigationNode> currentUnderlying))
                            {
                                currentNode.GetUnderlyingCells(currentUnderlying);
                                foreach (var node in currentUnderlying)
                                {
                                    var flammables = node.FindAnchorsWithComponent<FlammableComponentBase>();
                                    foreach (var flammable in flammables)
                                    {
                                        if (flammable != null)
                                            maxBurnTime = Mathf.Max(maxBurnTime, flammable.FirePropagationTime);
                                    }
                                }
                            }

                            // Queue order does not follow time order, because burn times differ
                            // from cell to cell. AddPropagationEvent's sorted insert fixes the
                            // final order.
                            AddPropagationEvent(
                                events,
                                timestamp: currentTimestamp,
                                type: PropagationEventType.FireIgnite,
                                targetNode: currentNode,
                                damage: fireDamage
                            );

                            // Harm self (deferred)
                            AddPropagationEvent(
                                events,
                                timestamp: currentTimestamp + maxBurnTime,
                                type: PropagationEventType.FireDamage,
                                targetNode: currentNode,
                                damage: fireDamage
                            );

                            // Propagate to neighbors
                            for (int i = 0; i < currentNode.GetNeighboorsCount(); i++)
                            {
                                // Neighbours are read by index up to GetNeighboorsCount.
                                var neighbor = currentNode.GetNeighboor(i);
                                // Nodes already queued or seeded are skipped, which keeps fire
                                // from going back to cells it has covered.
                                if (neighbor.IsValid() && !sourceNodes.Contains(neighbor))
                                {
                                    bool hasFlammable = false;
                                    using (var pool3 = CollectionPool<List<NavigationNode>, NavigationNode>.Get(out List<NavigationNode> neighborUnderlying))
                                    {
                                        neighbor.GetUnderlyingCells(neighborUnderlying);
                                        foreach (var node in neighborUnderlying)
                                        {
                                            if (node.IsValid())
                                            {
                                                var flammables = node.FindAnchorsWithComponent<FlammableComponentBase>();
                                                foreach (var flammable in flammables)
                                                {
                                                    if (flammable != null && flammable.IsIdle)
                                                        hasFlammable = true;
                                                }
                                            }
                                        }
                                    }
                                    // A neighbour is spread to only if at least one of its
                                    // underlying cells still holds an idle flammable.
                                    if (hasFlammable)
                                    {
                                        // Marking the node when it is queued, not when it is
                                        // handled, stops the same node from being queued twice.
                                        sourceNodes.Add(neighbor);
                                        queue.Enqueue((neighbor, currentTimestamp + maxBurnTime));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first chain over characters. Each queued entry carries a cell, the arc origin, a
        /// range and a time. Every character hit becomes the next source, with its own position as
        /// origin, the global range, and the time plus the delay. The shared electrifiedCharacters
        /// list gains every character hit, so no one is hit twice, and the loop ends once no new
        /// character is found.
        /// </summary>
        private void CollectElectricPropagation(NavigationNode navigationNode, Vector3 origin, int electricDamage, int electricityPropagationDistance, CharacterFilter damageFilter, List<PropagationEvent> events, List<ICharacter> electrifiedCharacters)
        {
            using (var queuePool = QueuePool<(NavigationNode, Vector3, int, float)>.Get(out Queue<(NavigationNode node, Vector3 origin, int propagationRange, float timestamp)> queue))
            {
                // Start propagation from the source node (source node is not an event, it's the trigger)
                queue.Enqueue((navigationNode, origin, electricityPropagationDistance, 0f));

                // The first entry is the source cell itself and creates no event. Events are made
                // only for the characters found from each dequeued entry.
                while (queue.Count > 0)
                {
                    var (currentNode, currentOrigin, currentPropagationRange, currentTimestamp) = queue.Dequeue();

                    using (var pool = CollectionPool<List<ICharacter>, ICharacter>.Get(out List<ICharacter> waterCandidates))
                    {
                        // Water is checked with CharacterFilter.All, so connected shallow water
                        // hits characters of any side, whatever damageFilter says.
                        CollectWaterElectrocutionCandidates(currentNode, CharacterFilter.All, waterCandidates, electrifiedCharacters);
                        // When connected water holds any new candidate, the range search is
                        // skipped for this entry entirely.
                        if (waterCandidates.Count > 0)
                        {
                            // Shallow water propagation
                            foreach (var waterCandidate in waterCandidates)
                            {
                                AddPropagationEvent(
                                    events,
                                    timestamp: currentTimestamp,
                                    type: PropagationEventType.Electric,
                                    targetNode: waterCandidate.NavigationAnchor.CurrentCell,
                                    damage: electricDamage,
                                    origin: currentOrigin
                                );
                                // The next hop starts at the character's cell, with its own
                                // position as the origin.
                                queue.Enqueue((
                                    waterCandidate.NavigationAnchor.CurrentCell,
                                    GetElectricityOrigin(waterCandidate),
                                    ElectricityPropagationDistance,
                                    currentTimestamp + ElectricityPropagationDelay
                                ));
                            }
                        }
                        else
                        {
                            // Normal propagation
                            using (var pool2 = CollectionPool<List<ICharacter>, ICharacter>.Get(out List<ICharacter> candidates))
                            {
                                // Range search: characters within Manhattan range and in line of
                                // sight that match the filter, or that are conductors.
                                CollectElectrocutionCandidates(currentNode, currentPropagationRange, damageFilter, candidates, electrifiedCharacters);
                                foreach (var candidate in candidates)
                                {
                                    AddPropagationEvent(
                                        events,
                                        timestamp: currentTimestamp,
                                        type: PropagationEventType.Electric,
                                        targetNode: candidate.NavigationAnchor.CurrentCell,
                                        damage: electricDamage,
                                        origin: currentOrigin
                                    );
                                    // Each hop resets to ElectricityPropagationDistance, so only
                                    // the first hop uses the range that was passed in.
                                    queue.Enqueue((
                                        candidate.NavigationAnchor.CurrentCell,
                                        GetElectricityOrigin(candidate),
                                        ElectricityPropagationDistance,
                                        currentTimestamp + ElectricityPropagationDelay
                                    ));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the character's position when the target has one, and otherwise a point half a unit
        /// above the cell.
        /// </summary>
        public Vector3 GetElectricityOrigin(Target target)
        {
            if (target.character != null)
            {
                return GetElectricityOrigin(target.character);
            }
            else
            {
                return GetElectricityOrigin(target.cell);
            }
        }

        private Vector3 GetElectricityOrigin(NavigationNode navigationNode)
        {
            return navigationNode.GetPosition() + Vector3.up * 0.5f; // assuming the source node is at the cell position
        }

        /// <summary>
        /// Reads the conductor attribute's current value as a boolean.
        /// </summary>
        private static bool IsConductor(ICharacter character)
        {
            return character.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.conductor);
        }

        /// <summary>
        /// Appends to candidates each new living character in range and in line of sight, and marks
        /// each one in electrifiedCharacters. Because of that mark, later hops in the same chain
        /// ignore them.
        /// </summary>
        private void CollectElectrocutionCandidates(NavigationNode navigationNode, int electricityPropagationRange, CharacterFilter damageFilter, List<ICharacter> candidates, List<ICharacter> electrifiedCharacters)
        {
            // Only the first character anchored on the source node counts for the conductor bonus.
            // A conductor there doubles the range, for example from 3 to 6 cells.
            electricityPropagationRange = ApplyConductorModifier(navigationNode.FindFirstAnchorsWithComponent<ICharacter>(), electricityPropagationRange);

            using (var pool = CollectionPool<List<NavigationNode>, NavigationNode>.Get(out List<NavigationNode> navigationNodes))
            {
                // Cells are chosen by Manhattan distance, so a range of 2 reaches a diamond of
                // cells, not a square.
                navigationNode.GetAdjancentCells(electricityPropagationRange, navigationNodes, DistanceAlgorithm.ManhatanDistance);
                foreach (var nearNode in navigationNodes)
                {
                    using (var pool2 = CollectionPool<List<ICharacter>, ICharacter>.Get(out List<ICharacter> possibleTargets))
                    {
                        nearNode.FindAnchorsWithComponent(possibleTargets);
                        // Line of sight is checked only for cells that hold characters, which
                        // avoids needless checks on empty cells.
                        if (possibleTargets.Count > 0 && collisionManager.CheckLos(battleManager.NavigationGridComponent, navigationNode, nearNode, true))
                        {
                            foreach (var target in possibleTargets)
                            {
                                // Conductors are hit even when they fail the side filter.
                                if (target.MatchFilter(damageFilter, MatchingPolicy.Any) || IsConductor(target))
                                {
                                    // Characters already hit, and dead ones, are skipped, so no
                                    // character appears twice across the whole chain.
                                    if (!electrifiedCharacters.Contains(target) && !target.LifeComponent.IsDead())
                                    {
                                        candidates.Add(target);
                                        electrifiedCharacters.Add(target);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds living, not-yet-hit characters that match the filter anywhere in the body of
        /// shallow water connected to the node. A node that is not shallow water yields no
        /// candidates.
        /// </summary>
        private void CollectWaterElectrocutionCandidates(NavigationNode navigationNode, CharacterFilter damageFilter, List<ICharacter> candidates, List<ICharacter> electrifiedCharacters)
        {
            if (navigationNode.HasFlag(CellFlags.ShallowWater))
            {
                // The shared predicate must be pointed at this grid right before FloodFill reads
                // it.
                canCrossPredicate.Prepare(battleManager.NavigationGridComponent);

                // The predicate lets the fill step only into ShallowWater cells.
                var connectedWater = battleManager.NavigationGridComponent.FloodFill(navigationNode, canCrossPredicate, CellFlags.ShallowWater | CellFlags.Hero | CellFlags.Monster);
                // A null result is treated as no connected water, and no candidates are added.
                if (connectedWater != null)
                {
                    using (var pool = CollectionPool<List<ICharacter>, ICharacter>.Get(out List<ICharacter> possibleTargets))
                    {
                        foreach (var cell in connectedWater)
                        {
                            // possibleTargets is one list reused for every flooded cell.
                            cell.FindAnchorsWithComponent<ICharacter>(possibleTargets);
                            foreach (var possibleTarget in possibleTargets)
                            {
                                if (possibleTarget.MatchFilter(damageFilter, MatchingPolicy.Any) && !electrifiedCharacters.Contains(possibleTarget) && !possibleTarget.LifeComponent.IsDead())
                                {
                                    candidates.Add(possibleTarget);
                                    electrifiedCharacters.Add(possibleTarget);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
