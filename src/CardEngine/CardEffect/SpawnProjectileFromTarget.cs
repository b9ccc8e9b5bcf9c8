/*
 * Fires one projectile from above each target's cell toward the card user or its weapon tip, and
 * applies child effects to the target the projectile came from once it lands. OnApplyEffect spawns
 * all projectiles in the same frame. SpawnAndLaunchProjectile picks the spawn point, rotation and
 * destination, and LaunchProjectile registers each projectile in a per-call ProjectilesContext
 * with a one-shot arrival listener. OnApplyEffect then waits until every projectile has arrived
 * and no started child-effect task is pending. Immediate mode skips projectiles and runs the
 * children directly.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Helpers;
using EVROLIN;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Serialization;

namespace CardEngine.CardEffect
{
	[Serializable]
	public class SpawnProjectileFromTarget : CardEffectBase, IMonsterEffect
	{
		private const string projectileGroup = "Projectile setup";
		/// <summary>
		/// Selects between the card user's body and the tip of the context's weapon.
		/// </summary>
		private enum ProjectileDestination { Weapon = 0, Character = 1 };

		[SerializeField] private ProjectileDestination projectileDestination = ProjectileDestination.Character;
		[SerializeField] private BaseProjectile projectilePrefab;
		/// <summary>
		/// Zero means identity rotation plus turning toward the destination at spawn. Otherwise it
		/// is a local direction of the source character.
		/// </summary>
		[SerializeField] private Vector3 projectileDirection = Vector3.zero;
		private const string quantityHideGroup = "QuantityHideGroup";
		private const string quantityGroup = "QuantityHideGroup/Quantity";

		private const string propagationGroup = "Propagation";

		/// <summary>
		/// Each child effect runs once per landed projectile, against a context that holds only the
		/// projectile's source target.
		/// </summary>
		[SerializeReference] private List<CardEffectBase> projectileEffects = new List<CardEffectBase>();

		public static IEnumerable<Type> GetCardEffectClasses()
		{
			return Class.GetDerivedClass<CardEffectBase>();
		}

		public override bool SupportPreview => true;

		/// <summary>
		/// Counts as an attack when any child effect does.
		/// </summary>
		public override bool IsAttackEffect()
		{
			foreach (var cardEffect in this.projectileEffects)
			{
				if (cardEffect.IsAttackEffect()) return true;
			}

			return false;
		}
		
		public override void CollectWeaponsUsed(
			HashSet<IWeapon> attackWeapons,
			HashSet<IWeapon> defendWeapons,
			CardEffectContext effectContext
		)
		{
			base.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
			foreach (var cardEffect in this.projectileEffects)
			{
				cardEffect.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
			}
		}

		///<inheritdoc />.
		public override void CollectGaoToWarmUp(List<GameObject> gaos)
		{
			base.CollectGaoToWarmUp(gaos);

			foreach (var cardEffect in this.projectileEffects) cardEffect.CollectGaoToWarmUp(gaos);
		}

		private async UniTask ApplyProjectileEffects(Target target, CardEffectContext cardEffectContext,
			CancellationToken cancellationToken)
		{
			// The clone narrows the context to the single target.
			var projectileEffectContext = cardEffectContext.CloneWithSingleTarget(target);
			foreach (var cardEffect in this.projectileEffects)
			{
				await cardEffect.ApplyEffect(projectileEffectContext, cancellationToken);
			}
		}

		protected override void OnCollectHelpData(HelpDataCollection helpDatas)
		{
			foreach (var cardEffect in this.projectileEffects)
				cardEffect.CollectHelpData(helpDatas);
		}

		public override void OnPrepareSmartString(CardEffectContext context, PreviewContext previewContext,
			bool effectApplied)
		{
			if (effectApplied) return;
			foreach (var cardEffect in this.projectileEffects)
				cardEffect.OnPrepareSmartString(context, previewContext, effectApplied);
		}

		protected override async UniTask OnApplyEffect(CardEffectContext cardEffectContext, PreviewContext previewContext,
			CancellationToken cancellationToken = default)
		{
			// Immediate mode spawns nothing: the children run in order on the full context, with
			// the preview context passed through.
			if (cardEffectContext.immediate)
			{
				foreach (var cardEffect in projectileEffects)
					await cardEffect.ApplyEffect(cardEffectContext, cancellationToken, previewContext);
			}
			else
			{
				// Without a card user the effect completes immediately.
				if (cardEffectContext.CardUser != null)
				{
					var projectilesContext = new ProjectilesContext(cardEffectContext);
					
					// A single end-of-frame wait, after which every projectile launches in the
					// same frame.
					await UniTask.WaitForEndOfFrame(cancellationToken);

					foreach (var target in cardEffectContext.targets.targets)
					{
						SpawnAndLaunchProjectile(projectilesContext, target, cardEffectContext.CardUser);
					}

					// An empty target list registers no projectile, so both waits end at once.
					await UniTask.WaitUntil(()=> projectilesContext.HasReachAllTarget(), PlayerLoopTiming.Update, cancellationToken);
					await UniTask.WaitUntil(projectilesContext.AreAllEffectComplete, PlayerLoopTiming.Update, cancellationToken);
				}
			}
		}

		private void SpawnAndLaunchProjectile(ProjectilesContext projectilesContext, Target source, ICharacter target)
		{
			// Spawns one unit above the source target's cell, even when a character stands on it.
			var spawnPosition = source.cell.GetPosition() + Vector3.up;
			Quaternion direction = Quaternion.identity;

			if (source.character != null)
			{
				// The rotation uses the character's local projectileDirection converted to world
				// space.
				direction = (projectileDirection == Vector3.zero)
					? Quaternion.identity
					: Quaternion.LookRotation(source.character.transform.TransformDirection(projectileDirection));
			}
			else
			{
				if (projectileDirection != Vector3.zero)
				{
					Debug.LogError("Projectile Orientation is ignored when spawning from a cell");
				}
			}

			var projectile = GameObject.Instantiate(projectilePrefab, spawnPosition, direction);
			// With a non-zero direction and a cell source, the projectile keeps identity rotation
			// and is not turned toward its destination.
			bool orientTowardTargetAtSpawn = projectileDirection == Vector3.zero;

			if (projectile)
			{
				var destinationGao = target.gameObject;
				if (this.projectileDestination == ProjectileDestination.Weapon)
				{
					// Weapon destination relies on the context's weapon.
					destinationGao = projectilesContext.CardEffectContext.Weapon.GetWeaponTipTransform().gameObject;
				}

				LaunchProjectile(projectilesContext, projectile, source, destinationGao,
					orientTowardTargetAtSpawn);
			}
		}

		private void LaunchProjectile(ProjectilesContext projectilesContext, BaseProjectile projectile, Target source,
			GameObject target, bool orientTowardTargetAtSpawn
		)
		{
			if (projectile)
			{
				if (projectilesContext != null)
				{
					projectilesContext.AddProjectile(projectile);
					projectile.SetTarget(target, orientTowardTargetAtSpawn);
					void OnProjectileReachTargetCaller()
					{
						// The source target is passed on arrival, so child effects hit where the
						// projectile came from rather than the user it reached.
						OnProjectileReachTarget(projectilesContext, projectile, source);
						projectile.RemoveTargetReachedListener(OnProjectileReachTargetCaller);
					}
					projectile.AddTargetReachedListener(OnProjectileReachTargetCaller);
				}
				
				projectile.StartProjectile();
			}
		}

		private void OnProjectileReachTarget(ProjectilesContext projectilesContext,
			BaseProjectile projectile,
			Target source)
		{
			var cardEffectContext = projectilesContext.CardEffectContext;
			// Uses the card user's destroy token, so effects are cancelled if that character is
			// destroyed. The task is stored so AreAllEffectComplete can wait on it.
			projectilesContext.effectTasks[projectile] = ApplyProjectileEffects(source, cardEffectContext,
				projectilesContext.CardEffectContext.CardUser.OriginalCharacter.destroyCancellationToken);
			projectilesContext.targetsReach[projectile] = true;
		}

		/// <summary>
		/// Same bookkeeping as in SpawnProjectile, without the visited-character tracking.
		/// </summary>
		private class ProjectilesContext
		{
			public ProjectilesContext(CardEffectContext cardEffectContext)
			{
				targetsReach = new();
				effectTasks = new();
				this.cardEffectContext = cardEffectContext;
			}
			
			readonly CardEffectContext cardEffectContext;
			public Dictionary<BaseProjectile, bool> targetsReach;
			public Dictionary<BaseProjectile, UniTask> effectTasks;

			public CardEffectContext CardEffectContext => this.cardEffectContext;
			/// <summary>
			/// True when every registered projectile has arrived, or when none was registered.
			/// </summary>
			public bool HasReachAllTarget()
			{
				bool hasReachEveryTarget = true;
				foreach (var hasReachProjectile in targetsReach.Values)
				{
					if (hasReachProjectile == false)
					{
						hasReachEveryTarget = false;
						break;
					}
				}

				return hasReachEveryTarget;
			}
			
			public void AddProjectile(BaseProjectile projectile)
			{
				// A completed placeholder stands in until arrival starts the real effects.
				this.effectTasks.Add(projectile, UniTask.CompletedTask);
				this.targetsReach.Add(projectile, false);
			}
			
			public bool AreAllEffectComplete()
			{
				foreach (var projectileEffectTask in this.effectTasks.Values)
				{
					if (projectileEffectTask.Status == UniTaskStatus.Pending)
						return false;
				}

				return true;
			}
		}
	}
}
