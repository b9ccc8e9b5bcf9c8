/*
 * Strategies for the world position a camera mode aims at, each computed from a CameraModeContext.
 * Dynamic is true for providers that follow something that moves, and false by default. When their
 * target is missing, most of them return context.currentCameraPosition so the camera stays where
 * it is, and the battle providers fall back to the battle sector's center first.
 * FollowCharacterInBattle holds the shared battle logic: its subclasses only pick a navigation
 * node, and the base class then runs that node's position through optional locking, projection and
 * clamping steps in a fixed order.
 */
using Battle;
using CardEngine;
using Sirenix.OdinInspector;
using EVROLIN.GPE;
using EVROLIN.Navigation;
using EVROLIN.WorldMap;
using UnityEngine;

namespace EVROLIN.Camera {
	[System.Serializable]
	public abstract class PositionProvider {
		public virtual bool Dynamic { get { return false; } }
		public abstract Vector3 GetPosition(CameraModeContext context);
	}

	[System.Serializable]
	class FollowMainHero : PositionProvider {
		public override bool Dynamic { get { return true; } }
		public override Vector3 GetPosition(CameraModeContext context) {
			CharactersManager charactersManager = GameManagers.TryGetManager<CharactersManager>();
			GameObject mainHeroGO = null;
			if (charactersManager != null) {
				var mainHero = charactersManager.GetMainHero();
				if (mainHero) {
					mainHeroGO = mainHero.gameObject;
				}
			}
			if (mainHeroGO != null) {
				return mainHeroGO.transform.position;
			}
			return context.currentCameraPosition;
		}
	}

	[System.Serializable]
	class FollowDebugLocomotionComponent : PositionProvider {
		public override bool Dynamic { get { return true; } }
		public override Vector3 GetPosition(CameraModeContext context) {
			// Searches the scene for any DebugLocomotionComponent on every call, not only once.
			var mainHero = Object.FindAnyObjectByType<DebugLocomotionComponent>();
			if (mainHero) {
				return mainHero.transform.position;
			}

			return context.currentCameraPosition;
		}
	}

	[System.Serializable]
	class FollowMovementLeader : PositionProvider {
		public override bool Dynamic { get { return true; } }
		public override Vector3 GetPosition(CameraModeContext context) {
			CharactersManager charactersManager = GameManagers.TryGetManager<CharactersManager>();
			GameObject mainHeroGO = null;
			if (charactersManager != null) {
				var mainHero = charactersManager.MovementLeader;
				if (mainHero) {
					mainHeroGO = mainHero.gameObject;
				}
			}
			if (mainHeroGO != null) {
				return mainHeroGO.transform.position;
			}
			return context.currentCameraPosition;
		}
	}

	[System.Serializable]
	class CenterOnInterraction : PositionProvider {
		public override bool Dynamic { get { return false; } }
		public override Vector3 GetPosition(CameraModeContext context) {
			// Returns the first hero whose InteractionUser has a current interaction; heroes
			// without the component are skipped.
			var heroes = GameManagers.TryGetManager<CharactersManager>().Heroes;
			foreach (var hero in heroes) {
				if (hero.TryGetComponent<InteractionUser>(out var interactionUser) && interactionUser.CurrentInteraction != null) {
					return interactionUser.CurrentInteraction.transform.position;
				}
			}

			return context.currentCameraPosition;
		}
	}

	[System.Serializable]
	abstract class FollowCharacterInBattle : PositionProvider {
		[SerializeField]
		private bool lockPositionDuringCameraRotation;
		[SerializeField]
		private bool followOnlyVertically;
		[SerializeField]
		private bool centerOnlyOnTheBottomPartOfTheSector;
		[SerializeField, Unit(Units.Meter)]
		private float bottomOffset;
		/// <summary>
		/// A value of 0 or less turns clamping off.
		/// </summary>
		[SerializeField, Unit(Units.Meter)]
		private float maxDistanceFromSectorCenter = -1;
		[SerializeField]
		private float speedThreeshold = 1;

		public override bool Dynamic { get { return true; } }

		protected abstract NavigationNode GetTargetNavigationNode();

		public override Vector3 GetPosition(CameraModeContext context) {
			NavigationNode targetNode = GetTargetNavigationNode();
			Sector sector = GameManagers.GetManager<BattleManager>().BattleSector;
			var navigationGrid = GameManagers.WorldMap.GetComponent<NavigationGridComponentBase>();
			// With an invalid node the result is the battle sector's center, or the current camera
			// position when there is no sector.
			if (targetNode.IsValid()) {
				Vector3 centerPosition = navigationGrid.GetCenter(sector.SectorId);
				Vector3 targetCharPosition = targetNode.GetPosition();
				// While the camera turns faster than speedThreeshold, the target is held at the
				// current camera position and the context is marked for an immediate move.
				if (lockPositionDuringCameraRotation && context.rotationSpeed > speedThreeshold) {
					context.immediateMove = true;
					targetCharPosition = context.currentCameraPosition;
				}
				if (followOnlyVertically) {
					// Follow only in the vertical axis of the camera
					targetCharPosition = Vector3.ProjectOnPlane(targetCharPosition - centerPosition, context.cameraController.Camera.transform.right) + centerPosition;
				}
				// Keeps the target out of the half of the sector that lies away from the camera.
				// bottomLimit is moved bottomOffset toward the camera, and halfFwd points toward
				// the camera on the ground plane. With offset 2, a target 5 m behind the center
				// gives dot -7 and is clamped, while one 3 m in front gives dot 1 and is kept.
				if (centerOnlyOnTheBottomPartOfTheSector) {
					var fwd = context.cameraController.Camera.transform.forward;
					fwd.y = 0;
					fwd.Normalize();
					var bottomLimit = centerPosition + fwd * -bottomOffset;

					var halfFwd = -context.cameraController.Camera.transform.forward;
					halfFwd.y = 0;
					halfFwd.Normalize();

					if (Vector3.Dot(targetCharPosition - bottomLimit, halfFwd) < 0) {
						if (followOnlyVertically) {
							targetCharPosition = centerPosition;
						} else {
							// Drops the toward or away component so that only the sideways offset
							// from the center remains.
							targetCharPosition = Vector3.ProjectOnPlane(targetCharPosition - centerPosition, halfFwd) + centerPosition;
						}
					}
				}
				// Clamps to a circle around the sector center, e.g. max 4 and a 10 m offset gives
				// the center plus 4 m in the same direction.
				if (maxDistanceFromSectorCenter > 0) {
					var rel = targetCharPosition - centerPosition;
					if (rel.magnitude > maxDistanceFromSectorCenter) {
						return centerPosition + rel.normalized * maxDistanceFromSectorCenter;
					} else {
						return targetCharPosition;
					}
				} else {
					return targetCharPosition;
				}
			} else if (sector) {
				return navigationGrid.GetCenter(sector.SectorId);
			}
			return context.currentCameraPosition;
		}
	}

	[System.Serializable]
	class CenterOnSelectedCharacter : FollowCharacterInBattle {
		protected override NavigationNode GetTargetNavigationNode() {
			return GameManagers.GetManager<CharactersManager>().GetCurrentSelection().NavigationAnchor.CurrentCell;
		}
	}

	[System.Serializable]
	class CenterOnCardTarget : FollowCharacterInBattle {
		/// <summary>
		/// Returns a node only while a lifted card that needs target selection is being dragged and
		/// a hero is selected; otherwise it returns invalid, so the base class centers on the
		/// sector.
		/// </summary>
		protected override NavigationNode GetTargetNavigationNode() {
			BattleManager battleManager = GameManagers.GetManager<BattleManager>();
			if (battleManager.CardsManager != null) {
				if (battleManager.CardsManager.CardBeingDragged != null) {
					if (battleManager.CardsManager.CardBeingDragged.ComputeDragYOffset() > float.Epsilon) {
						CardInstance card = battleManager.CardsManager.CardBeingDragged.CardInstance;
						if (card.CardDescriptor.CardTarget.GetTargetType() == CardEngine.CardTarget.TargetType.TargetSelection) {
							CharactersManager charactersManager = GameManagers.GetManager<CharactersManager>();
							Hero hero = charactersManager.GetCurrentSelection() as Hero;
							if (hero != null) {
								// The hero is passed only for hero cards; other card categories
								// get their candidates with a null hero.
								TargetCandidates targetCandidates = card.GetPotentialTarget(battleManager, card.CardCategory == CardCategory.HeroCard ? hero : null);
								NavigationNode target = NavigationNode.invalid;
								float minDistance = float.MaxValue;
								// Chooses the valid candidate closest to the main camera by
								// squared distance; with no valid candidate the result stays
								// invalid.
								foreach (var t in targetCandidates.targetArea) {
									if (t.IsValid()) {
										var dist = (t.GetPosition() - UnityEngine.Camera.main.transform.position).sqrMagnitude;
										if (dist < minDistance) {
											minDistance = dist;
											target = t;
										}
									}
								}
								return target;
							}
						}
					}
				}
			}
			return NavigationNode.invalid;
		}
	}

	[System.Serializable]
	class CenterOnCurrentEnemy : PositionProvider {
		[SerializeField]
		private float maxDistanceFromSectorCenter = -1;
		[SerializeField]
		private float threeshold = 3;

		public override bool Dynamic { get { return true; } }

		public override Vector3 GetPosition(CameraModeContext context) {
			BattleManager battleManager = GameManagers.GetManager<BattleManager>();
			Sector sector = battleManager.BattleSector;
			var navigationGrid = GameManagers.WorldMap.GetComponent<NavigationGridComponentBase>();
			BattleTaskMonsterTurn monsterTurn = battleManager.CurrentBattleTask as BattleTaskMonsterTurn;
			if (monsterTurn != null) {
				if (monsterTurn.CurrentEnemy != null) {
					Vector3 position = monsterTurn.CurrentEnemy.transform.position;
					if (maxDistanceFromSectorCenter > 0) {
						Vector3 center = navigationGrid.GetCenter(sector.SectorId);
						var rel = position - center;
						if (rel.magnitude > maxDistanceFromSectorCenter) {
							position = center + rel.normalized * maxDistanceFromSectorCenter;
						}
					}
					// Acts as a dead zone: when the camera is not moving and the enemy position is
					// within threeshold, e.g. 2 m with threeshold 3, the camera stays put.
					if (threeshold > 0 && !context.isMoving) {
						if ((context.currentCameraPosition - position).magnitude <= threeshold) {
							return context.currentCameraPosition;
						}
					}
					return position;
				}
			}
			// When it is not the monster turn or there is no current enemy, the result is the
			// battle sector's center.
			if (sector) {
				return navigationGrid.GetCenter(sector.SectorId);
			}

			return context.currentCameraPosition;
		}
	}

	[System.Serializable]
	class CenterOnMainHeroSector : PositionProvider {
		public override Vector3 GetPosition(CameraModeContext context) {
			// Reads the sector from the main hero's Locus, so this needs a main hero that has that
			// component.
			ushort currentSectorId = GameManagers.GetManager<CharactersManager>().GetMainHero().GetComponent<Locus>().GetActualSector().SectorId;
			return GameManagers.WorldMap.GetComponent<NavigationGridComponentBase>().GetCenter(currentSectorId);
		}
	}

	[System.Serializable]
	class CenterOnBattleSector : PositionProvider {
		public override Vector3 GetPosition(CameraModeContext context) {
			Sector targetSector = GameManagers.GetManager<BattleManager>().BattleSector;
			return GameManagers.WorldMap.GetComponent<NavigationGridComponentBase>().GetCenter(targetSector.SectorId);
		}
	}
}
