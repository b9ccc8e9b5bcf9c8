/*
 * Spawns projectiles from the card user, its weapon or the targets, and applies nested child
 * effects to whatever each projectile reaches. OnApplyEffect decides how many projectiles fly and
 * at which targets. The SpawnAndLaunchProjectile overloads create a projectile at a weapon tip, a
 * character or a cell, and LaunchProjectile registers it in a per-call ProjectilesContext with a
 * one-shot arrival hook. On arrival the child effects start, and with propagation enabled new
 * projectiles fire from the reached target to nearby valid characters. OnApplyEffect returns once
 * every tracked projectile has arrived and no effect task is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Helpers;
using EVROLIN;
using EVROLIN.GameUI;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;

namespace CardEngine.CardEffect
{
	[Serializable]
	public class SpawnProjectile : CardEffectBase, IMonsterEffect
	{
		private const string projectileGroup = "Projectile setup";
		private enum ProjectileType { Prefab = 0, WeaponAccessory = 1 };
		/// <summary>
		/// Hero has no branch of its own: it takes the same path as Weapon but without a weapon, so
		/// the prefab computes the spawn point from the user. Targets fires nothing at the targets
		/// themselves and only propagates outward from them.
		/// </summary>
		private enum ProjectileOrigin { Weapon = 0, Hero = 2, Targets = 3 };
		/// <summary>
		/// Used by the non-Targets origins. AllTargets fires one projectile per target in list
		/// order. FirstTarget fires only one. FixAmountOfProjectiles and Expression take a count
		/// from amount or amountExpression and aim each shot at a randomly picked target.
		/// </summary>
		private enum ProjectileCount { AllTargets = 0, FirstTarget = 1, FixAmountOfProjectiles = 3, Expression = 4 };
		/// <summary>
		/// Any value other than NoPropagation makes each arrival fire further projectiles from the
		/// reached target, and it also allocates the visited-character set in ProjectilesContext.
		/// </summary>
		private enum PropagationRules { NoPropagation = 0, AllTargets = 1, ClosestTarget = 2 };
		private const string quantityHideGroup = "QuantityHideGroup";
		private const string quantityGroup = "QuantityHideGroup/Quantity";
		[SerializeField] private ProjectileType projectileType;
		[SerializeField] private BaseProjectile projectilePrefab;
		[SerializeField] private ProjectileOrigin projectileOrigin;
		/// <summary>
		/// When zero, spawned prefabs start with identity rotation and are told to turn toward
		/// their target. Otherwise this local direction of the source is converted to world space
		/// for the spawn rotation.
		/// </summary>
		[SerializeField] private Vector3 projectileDirection = Vector3.zero;
		/// <summary>
		/// Read only in FixAmountOfProjectiles mode.
		/// </summary>
		[SerializeField] private int amount = 1;
		/// <summary>
		/// Evaluated in Expression mode, both for the preview token and for the real projectile
		/// count.
		/// </summary>
		[SerializeField] private ExpressionEngine.IntExpression<CardEffectExpressionContext> amountExpression = new ExpressionEngine.IntExpression<CardEffectExpressionContext>();

		[SerializeField] private ProjectileCount projectileCount;
		/// <summary>
		/// Seconds waited between consecutive projectiles of one volley, and never after the last
		/// one; for example, 3 projectiles with 0.5 add 1.0 s in total.
		/// </summary>
		[SerializeField] private float delayBetweenProjectiles;
		/// <summary>
		/// Smart-string argument name under which the preview publishes the projectile count.
		/// </summary>
		[SerializeField] private String projectileCountToken = "projectileCount";

		private const string propagationGroup = "Propagation";
		[SerializeField] private PropagationRules propagationRules;
		/// <summary>
		/// Manhattan radius in cells searched around a reached target. A value of 0 makes every
		/// battle character a candidate regardless of distance.
		/// </summary>
		[SerializeField] private int propagationRange = 1;
		[SerializeField] private bool checkLineOfSight = true;
		/// <summary>
		/// Marks the user as already visited so propagation never fires back at it. This only
		/// matters with propagation on, since the visited set exists only then.
		/// </summary>
		[SerializeField] private bool excludeCardUser = true;
		[SerializeField] private bool excludeDeadCharacter = true;
		[SerializeField] private CharacterFilter charactersFilter = CharacterFilter.All;

		/// <summary>
		/// Each child effect runs once per arriving projectile, against a context that holds only
		/// the reached target.
		/// </summary>
		[SerializeReference] private List<CardEffectBase> projectileEffects = new List<CardEffectBase>();
		/// <summary>
		/// Fetched lazily by the line-of-sight check and cached for later calls.
		/// </summary>
		private CollisionManager collisionManager;

		public static IEnumerable<Type> GetCardEffectClasses()
		{
			return Class.GetDerivedClass<CardEffectBase>();
		}

		public override bool SupportPreview => true;

		/// <summary>
		/// Counts as an attack when any child effect does; with no child effects it does not.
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
			// The prefab is warmed up along with whatever objects the child effects need.
			if (projectilePrefab != null) gaos.Add(projectilePrefab.gameObject);

			foreach (var cardEffect in this.projectileEffects) cardEffect.CollectGaoToWarmUp(gaos);
		}

		private async UniTask ApplyProjectileEffects(Target target, CardEffectContext cardEffectContext,
			CancellationToken cancellationToken)
		{
			// Each arrival gets its own clone, so the child effects see exactly one target.
			var projectileEffectContext = cardEffectContext.CloneWithSingleTarget(target);
			foreach (var cardEffect in this.projectileEffects)
			{
				// Child effects run in sequence, and each is awaited before the next starts.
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
			// Once the effect has been applied, the children's smart strings are left as they are.
			if (effectApplied) return;
			foreach (var cardEffect in this.projectileEffects)
				cardEffect.OnPrepareSmartString(context, previewContext, effectApplied);
		}

		protected override async UniTask OnApplyEffect(CardEffectContext cardEffectContext, PreviewContext previewContext,
			CancellationToken cancellationToken = default)
		{
			// Immediate mode only fills the preview and applies the children; no projectile is
			// spawned.
			if (cardEffectContext.immediate)
			{
				if (previewContext != null)
				{
					// The count token is set only in the two modes where the count is not implied
					// by the target list.
					if (projectileCount == ProjectileCount.FixAmountOfProjectiles)
					{
						previewContext.SetSmartStringArg(projectileCountToken, amount);
					}
					else if (projectileCount == ProjectileCount.Expression)
					{
						var value = amountExpression.Evaluate(
							new ExpressionEngine.ContextAllocator<CardEffectExpressionContext>(() =>
								new CardEffectExpressionContext(cardEffectContext)));
						previewContext.SetSmartStringArg(projectileCountToken, value);
					}
				}

				// Children are applied against the whole context rather than per target, and any
				// child without preview support is skipped.
				foreach (var cardEffect in projectileEffects)
					if (cardEffect.SupportPreview)
						cardEffect.ApplyEffectImmediate(cardEffectContext, previewContext);
			}
			else
			{
				// Without a card user nothing is spawned and the effect completes at once.
				if (cardEffectContext.CardUser != null)
				{
					var projectilesContext =
						new ProjectilesContext(cardEffectContext, this.propagationRules != PropagationRules.NoPropagation);
					if (excludeCardUser) projectilesContext.AddToAlreadyPropagatedCharacter(cardEffectContext.CardUser);

					// All targets are marked visited first, so propagating from one target never
					// sends a projectile to another original target.
					if (projectileOrigin == ProjectileOrigin.Targets)
					{
						foreach (var target in cardEffectContext.targets.targets)
							projectilesContext.AddToAlreadyPropagatedCharacter(target.character);

						foreach (var target in cardEffectContext.targets.targets)
							Propagate(projectilesContext, target);
					}
					else
					{
						if (projectileCount == ProjectileCount.AllTargets)
						{
							// One projectile per target, in list order.
							for (int i = 0; i < cardEffectContext.targets.targets.Count; ++i)
							{
								// Each spawn first waits for the end of the frame.
								await UniTask.WaitForEndOfFrame(cancellationToken);
								SpawnAndLaunchProjectile(projectilesContext, cardEffectContext.CardUser,
									cardEffectContext.targets.targets[i]);
								if (this.delayBetweenProjectiles > 0 && (i < cardEffectContext.targets.targets.Count - 1))
								{
									await UniTask.WaitForSeconds(this.delayBetweenProjectiles, false, PlayerLoopTiming.Update,
										cancellationToken);
								}
							}
						}
						else
						{
							if (cardEffectContext.targets.targets.Count > 0)
							{
								// Targets are picked at random and may repeat; the int form of
								// Random.Range excludes the upper bound, so the index stays within
								// 0..Count-1. For example, 3 projectiles over 2 targets may hit
								// the first one twice.
								if (projectileCount == ProjectileCount.FixAmountOfProjectiles ||
								    projectileCount == ProjectileCount.Expression)
								{
									int projectilesAmount = 0;
									if (projectileCount == ProjectileCount.FixAmountOfProjectiles)
									{
										projectilesAmount = this.amount;
									}
									else
									{
										// A zero or negative result spawns nothing, because the
										// loop below does not run.
										projectilesAmount = this.amountExpression.Evaluate(
											new ExpressionEngine.ContextAllocator<CardEffectExpressionContext>(() =>
												new CardEffectExpressionContext(cardEffectContext)));
									}

									for (int i = 0; i < projectilesAmount; ++i)
									{
										await UniTask.WaitForEndOfFrame(cancellationToken);

										SpawnAndLaunchProjectile(projectilesContext, cardEffectContext.CardUser,
											cardEffectContext.targets.targets[
												Random.Range(0, cardEffectContext.targets.targets.Count)]);
										if (this.delayBetweenProjectiles > 0 && (i < projectilesAmount - 1))
										{
											await UniTask.WaitForSeconds(this.delayBetweenProjectiles, false,
												PlayerLoopTiming.Update, cancellationToken);
										}
									}
								}
								else
								{
									// Among the enum's values only FirstTarget reaches this
									// branch, and the list was already checked to be non-empty.
									Target target = null;
									if (projectileCount == ProjectileCount.FirstTarget)
									{
										target = cardEffectContext.targets.targets.First();
									}

									if (target != null)
									{
										await UniTask.WaitForEndOfFrame(cancellationToken);
										SpawnAndLaunchProjectile(projectilesContext, cardEffectContext.CardUser,
											target);
									}
								}
							}
						}
					}
					
					// Polled every Update. Propagated projectiles are registered inside the
					// arrival callback right after the current one is marked as arrived, so the
					// wait continues until the whole chain has landed. With no projectile
					// registered it returns at once.
					await UniTask.WaitUntil(()=> projectilesContext.HasReachAllTarget(), PlayerLoopTiming.Update, cancellationToken);
					// Effect tasks start as completed placeholders and are replaced on arrival, so
					// this waits only for child effects that actually run.
					await UniTask.WaitUntil(projectilesContext.AreAllEffectComplete, PlayerLoopTiming.Update, cancellationToken);
				}
			}
		}


		/// <summary>
		/// Collects propagation candidates around startingCell. alreadyPropagatedCharacter is
		/// non-null here, because the only caller is Propagate, which runs only with propagation
		/// on.
		/// </summary>
		protected TargetList GetAllCharacterInPropagationRange(NavigationNode startingCell,
			Battle.BattleManagerBase battleManager,
			HashSet<ICharacter> alreadyPropagatedCharacter)
		{
			bool IsValidTarget(ICharacter candidate)
			{
				// A candidate is rejected first by the character filter, then for being dead (when
				// excluded), then for having been visited already.
				if (!candidate.MatchFilter(charactersFilter, MatchingPolicy.Any)) return false;
				if (excludeDeadCharacter)
				{
					if (candidate.TryGetComponent(out BaseLifeComponent lifeComponent) && lifeComponent.IsDead())
						return false;
				}

				if (alreadyPropagatedCharacter.Contains(candidate))
					return false;
				return true;
			}

			bool IsValidLOS(NavigationNode losStartingCell, ICharacter candidate)
			{
				// Line of sight is measured from the reached cell to the candidate's current cell.
				if (!checkLineOfSight) return true;
				if (collisionManager == null)
				{
					collisionManager = GameManagers.GetManager<CollisionManager>();
				}

				return collisionManager.CheckLos(candidate.NavigationAnchor.NavigationGridComponent, losStartingCell,
					candidate.NavigationAnchor.CurrentCell, true);
			}

			var targets = new TargetList();
			// Range 0 scans every battle character with no distance limit.
			if (this.propagationRange == 0)
			{
				foreach (ICharacter candidate in battleManager.BattleCharacters)
				{
					if (IsValidTarget(candidate))
					{
						if (IsValidLOS(startingCell, candidate))
						{
							targets.targets.Add(new Target(candidate));
						}
					}
				}
			}
			else
			{
				// Otherwise the search covers only cells within propagationRange by Manhattan
				// distance.
				var cellsInRange = startingCell.GetAdjancentCells(this.propagationRange, DistanceAlgorithm.ManhatanDistance);
				foreach (NavigationNode cellCandidate in cellsInRange)
				{
					// This lookup already drops dead characters, even when excludeDeadCharacter is
					// false.
					var charactersInCell = cellCandidate
						.FindAnchorsWithComponent<Character>(
							character => !character.LifeComponent.IsDead());
					foreach (var character in charactersInCell)
					{
						if (character != null && IsValidTarget(character))
						{
							if (IsValidLOS(startingCell, character))
							{
								targets.targets.Add(new Target(character));
							}
						}
					}
				}
			}

			return targets;
		}


		/// <summary>
		/// A propagated projectile starts from the target's character if it has one, otherwise from
		/// its cell.
		/// </summary>
		private void SpawnAndLaunchProjectile(ProjectilesContext projectilesContext, Target source, Target target)
		{
			if (source.character != null)
			{
				SpawnAndLaunchProjectile(projectilesContext, source.character, target);
			}
			else
			{
				SpawnAndLaunchProjectile(projectilesContext, source.cell, target);
			}
		}

		private void SpawnAndLaunchProjectile(ProjectilesContext projectilesContext, ICharacter source, Target target)
		{
			// The weapon tip is used only for the card user with Weapon origin. Propagated shots
			// from other characters spawn at the position the prefab computes on that character.
			IWeapon weapon = null;
			if (source == projectilesContext.CardEffectContext.CardUser)
			{
				if (this.projectileOrigin == ProjectileOrigin.Weapon)
				{
					weapon = projectilesContext.CardEffectContext.Weapon;
				}
			}

			SpawnAndLaunchProjectile(projectilesContext, source.gameObject, weapon, target);
		}

		public override System.Collections.IEnumerator PreviewRealisationOnGameobject(GameObject gao)
		{
			// Fires a free-flying projectile from the given object with no context, so no effect
			// is applied.
			SpawnAndLaunchProjectile(gao);
			yield break;
		}

		private void SpawnAndLaunchProjectile(GameObject source)
		{
			CharacterWeapon weapon = null;
			if (this.projectileOrigin == ProjectileOrigin.Weapon)
			{
				// Takes the first CharacterWeapon found among the object's children, if there is
				// one.
				foreach (CharacterWeapon w in source.GetComponentsInChildren<CharacterWeapon>())
				{
					weapon = w;
					break;
				}
			}

			SpawnAndLaunchProjectile(null, source, weapon, null);
		}


		private void SpawnAndLaunchProjectile(ProjectilesContext projectilesContext, GameObject source, IWeapon weapon,
			Target target)
		{
			BaseProjectile projectile = null;
			bool orientTowardTargetAtSpawn = false;
			if (projectileType == ProjectileType.Prefab)
			{
				// The spawn point is the weapon tip when a weapon is given, otherwise a position
				// the prefab computes from the source object.
				Vector3 spawnPosition = weapon != null
					? weapon.GetWeaponTipTransform().position
					: projectilePrefab.ComputeTargetPositionFromGao(source);
				Quaternion direction = (projectileDirection == Vector3.zero)
					? Quaternion.identity
					: Quaternion.LookRotation(source.transform.TransformDirection(projectileDirection));

				projectile = GameObject.Instantiate(projectilePrefab, spawnPosition, direction);
				// The projectile turns toward its target only when no fixed direction is
				// configured.
				orientTowardTargetAtSpawn = projectileDirection == Vector3.zero;
			}
			else
			{
				// In WeaponAccessory mode the projectile comes from the source's accessory, and
				// without an accessory nothing is launched. orientTowardTargetAtSpawn stays false
				// in this mode.
				WeaponAccessory weaponAccessory = source.GetComponentInChildren<WeaponAccessory>();
				if (weaponAccessory)
				{
					projectile = weaponAccessory.GenerateProjectile();
				}
			}

			if (projectile)
			{
				LaunchProjectile(projectilesContext, projectile, orientTowardTargetAtSpawn, weapon, target);
			}
		}

		private void SpawnAndLaunchProjectile(ProjectilesContext projectilesContext, NavigationNode sourceCell,
			Target target)
		{
			BaseProjectile projectile = null;
			bool orientTowardTargetAtSpawn = false;
			if (projectileType == ProjectileType.Prefab)
			{
				// Cell spawns start one unit above the cell.
				Vector3 spawnPosition = sourceCell.GetPosition() + Vector3.up;

				if (projectileDirection != Vector3.zero)
				{
					Debug.LogError("Projectile Orientation is ignored when spawning from a cell");
				}

				Quaternion direction = Quaternion.identity;

				projectile = GameObject.Instantiate(projectilePrefab, spawnPosition, direction);
				orientTowardTargetAtSpawn = projectileDirection == Vector3.zero;
			}
			else
			{
				Debug.LogError("You can only launch with ProjectileType.Prefab from a cell");
			}

			if (projectile)
			{
				LaunchProjectile(projectilesContext, projectile, orientTowardTargetAtSpawn, null, target);
			}
		}

		private void LaunchProjectile(ProjectilesContext projectilesContext, BaseProjectile projectile,
			bool orientTowardTargetAtSpawn, IWeapon weapon, Target target)
		{
			if (projectile)
			{
				// A null context means a preview shot: the projectile is aimed 10 units along its
				// own forward axis and nothing listens for its arrival.
				if (projectilesContext != null)
				{
					projectilesContext.AddProjectile(projectile);
					if (target.character != null)
					{
						// Marking the target visited here stops propagation from sending a second
						// projectile to the same character.
						projectilesContext.AddToAlreadyPropagatedCharacter(target.character);
						projectile.SetTarget(target.character.gameObject, orientTowardTargetAtSpawn);
					}
					else
					{
						// A target without a character is aimed at by its cell position.
						projectile.SetTarget(target.cell.GetPosition(), orientTowardTargetAtSpawn);
					}
					
					// The listener removes itself, so each arrival is handled once.
					void OnProjectileReachTargetCaller()
					{
						OnProjectileReachTarget(projectilesContext, projectile, target);
						projectile.RemoveTargetReachedListener(OnProjectileReachTargetCaller);
					}
					projectile.AddTargetReachedListener(OnProjectileReachTargetCaller);
				}
				else
				{
					projectile.SetTarget(
						projectile.transform.position + projectile.transform.TransformDirection(Vector3.forward) * 10f,
						orientTowardTargetAtSpawn);
				}

				if (weapon != null)
				{
					// Links the projectile to the weapon tip as its emitter.
					projectile.SetEmitterTransform(weapon.GetWeaponTipTransform());
				}

				projectile.StartProjectile();
			}
		}

		private void OnProjectileReachTarget(ProjectilesContext projectilesContext, BaseProjectile projectile,
			Target target)
		{
			var cardEffectContext = projectilesContext.CardEffectContext;
			// Effects use the card user's destroy token, not the OnApplyEffect token, so they are
			// cancelled when that character is destroyed. The task is stored so
			// AreAllEffectComplete can wait on it.
			projectilesContext.effectTasks[projectile] = this.ApplyProjectileEffects(target, cardEffectContext,
				projectilesContext.CardEffectContext.CardUser.OriginalCharacter.destroyCancellationToken);
			// Marked as arrived before propagating, so new projectiles register as unreached while
			// this one already counts as landed.
			projectilesContext.targetsReach[projectile] = true;
			Propagate(projectilesContext, target);
		}

		private void Propagate(ProjectilesContext projectilesContext, Target target)
		{
			// Without propagation, each chain ends at its first arrival.
			if (this.propagationRules != PropagationRules.NoPropagation)
			{
				// A chain stops once no unvisited valid character is in range, because every
				// launch marks its target as visited.
				var propagationTargets = GetAllCharacterInPropagationRange(target.cell, projectilesContext.CardEffectContext.BattleManager, projectilesContext.AlreadyPropagatedCharacter);
				if (propagationRules == PropagationRules.AllTargets)
				{
					foreach (var propagationTarget in propagationTargets.targets)
					{
						// Each new projectile starts from the reached target.
						SpawnAndLaunchProjectile(projectilesContext, target, propagationTarget);
					}
				}
				else if (propagationRules == PropagationRules.ClosestTarget)
				{
					Debug.LogError("Not supported yet");
				}
			}
		}

		/// <summary>
		/// Per-call bookkeeping shared by all projectiles of one application, keyed by projectile
		/// instance.
		/// </summary>
		private class ProjectilesContext
		{
			public ProjectilesContext(CardEffectContext cardEffectContext,
				bool withPropagation)
			{
				// Null when propagation is off; AddToAlreadyPropagatedCharacter then does nothing.
				alreadyPropagatedCharacter = withPropagation ? new HashSet<ICharacter>() : null;
				targetsReach = new();
				effectTasks = new();
				this.cardEffectContext = cardEffectContext;
			}
			
			readonly CardEffectContext cardEffectContext;
			/// <summary>
			/// Stays false until the projectile's arrival callback runs.
			/// </summary>
			public Dictionary<BaseProjectile, bool> targetsReach;
			/// <summary>
			/// Holds a child-effect task per projectile, left as a completed task until arrival
			/// replaces it.
			/// </summary>
			public Dictionary<BaseProjectile, UniTask> effectTasks;
			private HashSet<ICharacter> alreadyPropagatedCharacter;

			public HashSet<ICharacter> AlreadyPropagatedCharacter => this.alreadyPropagatedCharacter;
			public CardEffectContext CardEffectContext => this.cardEffectContext;
			/// <summary>
			/// True when every registered projectile has arrived, and also when none is registered.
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

			public void AddToAlreadyPropagatedCharacter(ICharacter character)
			{
				this.alreadyPropagatedCharacter?.Add(character);
			}

			public void AddProjectile(BaseProjectile projectile)
			{
				// Dictionary.Add throws if the same projectile instance is registered twice.
				this.effectTasks.Add(projectile, UniTask.CompletedTask);
				this.targetsReach.Add(projectile, false);
			}


			/// <summary>
			/// Any pending task keeps the caller waiting; completed, faulted or cancelled tasks all
			/// count as done.
			/// </summary>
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
