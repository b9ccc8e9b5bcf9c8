/*
 * Spawns pooled copies of a particle prefab on the card user, on each target, or both, then waits
 * either until all spawned systems stop or for a fixed delay. The card path, skipped in immediate
 * mode, and the preview path both end in SpawnParticleSystemOnGameObject. The preview passes a
 * null context, so only the user spawn happens there. A local list of spawned ParticleSystems is
 * filled by the spawn closure and pruned when an instance returns to its pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace CardEngine.CardEffect
{
	/// <summary>
	/// LD : LGD_CardsEffect n°18
	/// </summary>
    [Serializable]
    public class SpawnParticleSystem : CardEffectBase, IMonsterEffect
    {
	    private enum ParticlesOrigin
	    {
		    RightHandWeapon = 0,
		    LeftHandWeapon = 1,
		    Character = 2
	    }
	    
        [SerializeField] private GameObject particleSystem = default;
        [SerializeField] private bool waitForParticlesSystemEnd;
        [SerializeField] private bool spawnOnTargets = true;
        [SerializeField] private bool spawnOnCardUser;
        [SerializeField] private ParticlesOrigin particlesOrigin = ParticlesOrigin.Character;
        [SerializeField] private Vector3 particlesOffset = Vector3.zero;
        [SerializeField] private bool attachToWeapon;
        [SerializeField] private float delay;
        
        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, System.Threading.CancellationToken cancellationToken = default)
        {
            if (!effectContext.immediate)
			{
	            // A weapon is picked only when spawning on the user with a hand origin; the
	            // Character origin yields null, which makes the spawn use the user's own
	            // transform.
	            IWeapon cardUserWeapon = spawnOnCardUser ? particlesOrigin switch
	            {
		            ParticlesOrigin.RightHandWeapon => effectContext.CardUser.RightHandWeapon,
		            ParticlesOrigin.LeftHandWeapon => effectContext.CardUser.LeftHandWeapon,
		            _ => null
	            } : null;
                await SpawnParticleSystemOnGameObject(effectContext.CardUser.gameObject, cardUserWeapon, effectContext);
            }
        }

        public override void CollectGaoToWarmUp(List<GameObject> gaos)
        {
	        base.CollectGaoToWarmUp(gaos);
	        // Adds the particle prefab, when one is assigned, after whatever the base class
	        // collects.
	        if (particleSystem)
		        gaos.Add(particleSystem);
        }

        public override IEnumerator PreviewRealisationOnGameobject(GameObject gao)
        {
	        CharacterWeapon weapon = null;
	        // Finds a weapon on the preview object. A HeroWeapon is accepted unless it belongs to
	        // the opposite hand, any other CharacterWeapon is taken as is, the first match wins,
	        // and no match leaves weapon null.
	        if (particlesOrigin != ParticlesOrigin.Character)
	        {
                foreach (CharacterWeapon characterWeapon in gao.GetComponentsInChildren<CharacterWeapon>())
                {
	                if (characterWeapon is HeroWeapon heroWeapon)
	                {
		                if (particlesOrigin == ParticlesOrigin.LeftHandWeapon && heroWeapon.hand != HeroWeapon.Hand.Right)
		                {
			                weapon = characterWeapon;
			                break;
		                }
		                else if (particlesOrigin == ParticlesOrigin.RightHandWeapon && heroWeapon.hand != HeroWeapon.Hand.Left)
		                {
			                weapon = characterWeapon;
			                break;
		                }
	                }
	                else
	                {
		                weapon = characterWeapon;
		                break;
	                }
                }
	        }
	        
	        // No effect context is passed here, so target spawns are skipped; spawnOnCardUser
	        // still decides whether anything spawns on gao.
	        yield return SpawnParticleSystemOnGameObject(gao, weapon, null).ToCoroutine();
        }

        private async UniTask SpawnParticleSystemOnGameObject(GameObject gao, IWeapon weapon, CardEffectContext effectContext)
        {
            await UniTask.WaitForEndOfFrame();
            
            List<ParticleSystem> particleSystems = new List<ParticleSystem>();
            
            // Each call takes an instance from the PrefabPools manager, registers a return-to-pool
            // listener and records the instance's ParticleSystem for the wait loop. If no
            // ParticleSystem is found, the error is logged and the instance is still returned.
            System.Func<GameObject> spawn = () => {
	            var returnedGao = GameManagers.GetManager<PrefabPools>().GetFromPool(particleSystem, false);
	            returnedGao.GetComponent<PoolablePrefab>().onReturnToPool.AddListener(ReturnParticle);
	            var ps = returnedGao.GetComponentInChildren<ParticleSystem>();
	            if (ps != null)
		            particleSystems.Add(ps);
				else
		            Debug.LogError("No particle system found");

	            return returnedGao;

				// Unsubscribes itself and removes the returned instance's systems, so the wait
				// loop stops polling pooled objects.
				void ReturnParticle(GameObject gao)
	            {
		            gao.GetComponent<PoolablePrefab>().onReturnToPool.RemoveListener(ReturnParticle);
		            particleSystems.RemoveAll(ps => ps.gameObject == gao);
	            }
            };

            // The inner if has no braces, and its else pairs with the weapon check, so nothing
            // spawns here when spawnOnCardUser is false.
            if (spawnOnCardUser)
	            if (weapon != null) {
		            GameObject newParticle = spawn();
		            // An attached particle sits exactly at the weapon tip and follows it, ignoring
		            // particlesOffset; a detached one gets the tip pose plus the offset.
		            if (attachToWeapon ) {
		            	newParticle.transform.parent = weapon.GetWeaponTipTransform();
		            	newParticle.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
		            }
		            else
		            	newParticle.transform.SetPositionAndRotation(weapon.GetWeaponTipTransform().position + particlesOffset, weapon.GetWeaponTipTransform().rotation);
	            } else {
		            spawn().transform.SetPositionAndRotation(gao.transform.position + particlesOffset, gao.transform.rotation);
	            }

            if (spawnOnTargets && effectContext != null)
            {
	            foreach (Target target in effectContext.targets.targets)
	            {
		            // Target spawns take the cell's position and rotation and ignore
		            // particlesOffset.
		            spawn().transform.SetPositionAndRotation(target.cell.GetPosition(), target.cell.GetRotation());
	            }
            }

            if (waitForParticlesSystemEnd)
            {
	            // Polls every 0.1 seconds until every recorded system reports stopped, so an empty
	            // list exits after one poll; the delay field is not used on this path.
	            bool isParticlesStopped;
	            do
	            {
		            await UniTask.Delay(TimeSpan.FromSeconds(0.1f));
		            isParticlesStopped = true;
		            foreach (ParticleSystem item in particleSystems)
		            {
			            if (!item.isStopped)
				            isParticlesStopped = false;
		            }
	            } while (!isParticlesStopped);
            }
            else
            {
	            await UniTask.Delay(TimeSpan.FromSeconds(delay));
            }
        }
    }
}
