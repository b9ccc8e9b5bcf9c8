/*
 * Plays fire and electric damage propagation events over time, adding preview entries when a
 * preview context is given and spawning pooled aura and lightning effects for electric hits.
 * ApplyPropagationEvent replays a list of events, waits out the gaps between their timestamps, and
 * hands each character it finds to the base class's fire or electric damage methods. One counter,
 * activePropagations, goes up for every running replay and every live effect and down when each
 * ends. IsPropagatingDamage therefore stays true until the last effect is removed. Awake must run
 * before any electric hit because it fetches the pool the effects come from.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DigitalRuby.ThunderAndLightning;
using EVROLIN.Navigation;
using Cysharp.Threading.Tasks;
using UnityEngine.Pool;
using UnityEngine;

namespace EVROLIN
{
    public class DamagePropagationManager : DamagePropagationManagerBase
    {
        /// <summary>
        /// Seconds each spawned aura or lightning effect stays before it is destroyed; zero or less
        /// destroys it at once.
        /// </summary>
        [SerializeField]
        private float electricityDuration = 2f;

        [SerializeField]
        private LightningBoltPrefabScript lightningPrefab;
        [SerializeField]
        private GameObject elelectricityFxPrefab;
        /// <summary>
        /// Count of running replays and of effects still waiting to be destroyed; each increment is
        /// paired with a decrement in a finally block.
        /// </summary>
        private int activePropagations;
        private PrefabPools prefabPools;

        protected override void Awake()
        {
            base.Awake();
            // Fetched after base.Awake; ApplyElectricDamage draws its effects from this pool.
            prefabPools = GameManagers.GetManager<PrefabPools>();
        }

        protected override async UniTask ApplyPropagationEvent(
            List<PropagationEvent> events,
            ICollection<ICharacter> characterDamaged,
            CardEngine.CardEffect.CardEffectContext effectContext,
            CardEngine.CardEffect.PreviewContext previewContext,
            CancellationToken cancellationToken)
        {
            // Held for the whole replay, delays included, and released in the finally even when
            // cancellation throws.
            activePropagations++;
            try
            {
                //add fire and electricity previews
                if (previewContext != null)
                {
                    // Previews are added for all Electric and FireDamage events before any
                    // waiting. FireIgnite events get none, and a fire preview is added whether or
                    // not that node later ignites.
                    foreach (var evt in events)
                    {
                        if (evt.Type == PropagationEventType.Electric)
                        {
                            previewContext.AddElectrocutionPreview(evt.TargetNode, evt.Damage);
                        }
                        else if (evt.Type == PropagationEventType.FireDamage)
                        {
                            previewContext.AddFirePreview(evt.TargetNode, evt.Damage);
                        }
                    }
                }
                // Holds the nodes whose flammables actually ignited in this call. A FireDamage
                // event only hurts characters on these nodes, so the ignite event for a node must
                // come before its damage event.
                using var pooledObject = CollectionPool<HashSet<NavigationNode>, NavigationNode>.Get(out var ignitedNodes);

                var currentTimestamp = 0f;
                foreach (var evt in events)
                {
                    // Waits only for the gap since the last timestamp reached: events at 0.5, 0.5
                    // and 1.2 wait 0.5 s, then nothing, then 0.7 s. An event with an earlier
                    // timestamp runs at once.
                    if (evt.Timestamp > currentTimestamp)
                    {
                        var waitingTime = (double)(evt.Timestamp - currentTimestamp);
                        await UniTask.Delay(TimeSpan.FromSeconds(waitingTime), cancellationToken: cancellationToken);
                        currentTimestamp = evt.Timestamp;
                    }

                    if (evt.Type == PropagationEventType.FireIgnite)
                    {
                        if (IgniteFlammablesOnCell(evt.TargetNode, effectContext))
                        {
                            ignitedNodes.Add(evt.TargetNode);
                        }
                    }
                    else if (evt.Type == PropagationEventType.FireDamage)
                    {
                        if (ignitedNodes.Contains(evt.TargetNode))
                        {
                            using var targets = CollectionPool<List<ICharacter>, ICharacter>.Get(out var characters);
                            evt.TargetNode.FindAnchorsWithComponent(characters);
                            foreach (var character in characters)
                            {
                                // The collection may be null, in which case nothing is recorded.
                                // Each character's damage is awaited in turn, so hits on one node
                                // happen one after another.
                                characterDamaged?.Add(character);
                                await this.ApplyFireDamage(character, evt.Damage, effectContext, previewContext, cancellationToken);
                            }
                        }
                    }
                    else if (evt.Type == PropagationEventType.Electric)
                    {
                        // Electric events need no ignition. Every character anchored on the node
                        // is hit, and the event origin is passed on for the lightning bolt.
                        using var targets = CollectionPool<List<ICharacter>, ICharacter>.Get(out var characters);
                        evt.TargetNode.FindAnchorsWithComponent(characters);
                        foreach (var character in characters)
                        {
                            characterDamaged?.Add(character);
                            await this.ApplyElectricDamage(character, evt.Damage, effectContext, previewContext, evt.Origin, cancellationToken);
                        }
                    }
                }
            }
            finally
            {
                activePropagations--;
            }
        }

        public override bool IsPropagatingDamage()
        {
            return activePropagations > 0;
        }

        protected override Vector3 GetElectricityOrigin(ICharacter character)
        {
            if (character.TryGetComponent<CharacterBounds>(out var characterBounds))
            {
                // Aims at the middle of the character: with a height of 2 the point is 1 unit
                // above its position.
                return character.transform.position + 0.5f * characterBounds.GetCharacterHeight() * Vector3.up;
            }
            else
            {
                return character.transform.position;
            }
        }

        protected override async UniTask ApplyElectricDamage(
            ICharacter character,
            int electricDamage,
            CardEngine.CardEffect.CardEffectContext effectContext,
            CardEngine.CardEffect.PreviewContext previewContext,
            Vector3 origin = default,
            CancellationToken cancellationToken = default)
        {
            // This increment is for the aura; DestroyEffectAfterDelay lowers it when the aura is
            // removed.
            activePropagations++;
            var electricAura = prefabPools.GetFromPool(elelectricityFxPrefab);
            electricAura.transform.position = GetElectricityOrigin(character);
            DestroyEffectAfterDelay(electricAura, cancellationToken).Forget();
            // A zero origin, the parameter default, means there is no source point, so only the
            // aura is shown.
            if (origin != Vector3.zero)
            {
                //create lightning effect
                if (ElectricityPropagationDelay > 0f || electricityDuration > 0f)
                {
                    //spawn lightning bolt
                    var lightningEffect = prefabPools.GetFromPool(lightningPrefab, true);
                    lightningEffect.Source.transform.position = origin;
                    lightningEffect.Destination.transform.position = GetElectricityOrigin(character);
                    lightningEffect.gameObject.SetActive(true);
                    // Second increment, for the bolt, matched by its own DestroyEffectAfterDelay
                    // call.
                    activePropagations++;
                    DestroyEffectAfterDelay(lightningEffect.gameObject, cancellationToken).Forget();
                }
            }

            // Both effect tasks are fire-and-forget, so base damage runs without waiting for them
            // to end.
            await base.ApplyElectricDamage(character, electricDamage, effectContext, previewContext, origin, cancellationToken);
        }

        private async UniTask DestroyEffectAfterDelay(GameObject instance, CancellationToken cancellationToken)
        {
            try
            {
                if (electricityDuration > 0f)
                {
                    var waitingTime = (double)electricityDuration;
                    await UniTask.Delay(TimeSpan.FromSeconds(waitingTime), cancellationToken: cancellationToken);
                }
                GaoHelpers.DestroyGao(instance);
            }
            finally
            {
                // Runs whether the wait finishes or is cancelled, so each increment made before
                // this task started is matched.
                activePropagations--;
            }
        }
    }
}
