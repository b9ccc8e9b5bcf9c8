/*
 * Keeps a stack of camera modes and applies the top one to a CameraController, which Awake
 * instantiates under the world map. Each push returns a fresh CameraModeId that the caller keeps
 * so it can remove that mode later. Removing an entry from any position reapplies whatever is then
 * on top, and an empty stack falls back to the default mode. When a BattleManager exists, battle
 * start pushes battle and deploy modes and subscribes to turn-phase and card-drag events that push
 * or remove more modes; battle end undoes these subscriptions and removals. ToggleMap adds or
 * removes a map mode that is dropped as soon as another mode is pushed over it.
 */
using UnityEngine;
using System.Collections.Generic;
using CardEngine;
using EVROLIN.DebugGUI;
using UnityEngine.Events;
using EVROLIN.Navigation;
using EVROLIN.WorldMap;
using Battle;
using EVROLIN.GPE;

namespace EVROLIN.Camera {
	public class CameraManager : MonoBehaviour, IDrawDebugGUI {
		private const string cameraModeGroup = "Camera Mode";

		[SerializeField]
		private CameraController cameraPrefab;
		[SerializeField]
		private bool pushDefaultCameraModeAtStart;
		[SerializeField]
		private CameraMode defaultCameraMode;
		[SerializeField]
		private CameraMode cameraModeBattle;
		[SerializeField]
		private CameraMode cameraModeDeploy;
		[SerializeField]
		private CameraMode cameraModeEnemyPhase;
		[SerializeField]
		private CameraMode cameraModeCardTarget;
		[SerializeField]
		private CameraMode cameraModeAllBardCardTarget;
		[SerializeField]
		private CameraMode cameraModeMapBattle;
		[SerializeField]
		private CameraMode cameraModeMapExplo;

		/// <summary>
		/// Created in Awake; every other method assumes it exists, so none of them should be called
		/// before Awake.
		/// </summary>
		private CameraController cameraController;
		/// <summary>
		/// Null when no BattleManager is registered; then no battle hooks are set and ToggleMap
		/// always uses the exploration map mode.
		/// </summary>
		private BattleManager battleManager;

		/// <summary>
		/// Ids of the modes this manager pushed itself; an empty (default) id means that mode is
		/// not currently pushed.
		/// </summary>
		private CameraModeId enemyPhaseCameraModeId;
		private CameraModeId battleCameraModeId;
		private CameraModeId deployCameraModeId;
		private CameraModeId cardTargetCameraModeId;
		private CameraModeId mapCameraModeId;

		public CameraController CameraController => cameraController;

		/// <summary>
		/// The controller's current pitch as a Euler angle, used as the upper bound in
		/// GetTargetVerticalRotation.
		/// </summary>
		public float VerticalRotation =>
			cameraController.transform.rotation.eulerAngles.x;

		private void Awake() {
			cameraController = Instantiate(cameraPrefab, GameManagers.WorldMap.transform);
			// TryGetManager is used because battle support is optional for this manager.
			battleManager = GameManagers.TryGetManager<BattleManager>();
			if (battleManager) {
				battleManager.onBattleStart.AddListener(OnBattleStart);
				battleManager.onBattleEnd.AddListener(OnBattleEnd);
			}
		}

		private void Start() {
			// Runs in Start rather than Awake so the controller instantiated in Awake is there to
			// receive the mode.
			if (pushDefaultCameraModeAtStart) {
				TryPushDefaultCameraMode();
			}
		}

		/// <summary>
		/// Returns the lower of the active mode's XRotation and the current pitch, e.g. mode 40 and
		/// current 55 gives 40; with an empty stack it returns 0.
		/// </summary>
		public float GetTargetVerticalRotation() {
			if (cameraModeStack.Count > 0) {
				cameraController.GetCurrentCameraMode();
				return Mathf.Min(cameraController.GetCurrentCameraMode().XRotation, VerticalRotation);
			} else {
				return 0;
			}
		}

		public void TryPushDefaultCameraMode() {
			// Does nothing if a mode is already stacked or no default is assigned, so the default
			// only fills an empty stack.
			if (defaultCameraMode && cameraModeStack.Count == 0) {
				_ = PushCameraMode(defaultCameraMode);
			}
		}

		/// <summary>
		/// The new mode is applied immediately and becomes the top of the stack; set cantBeRestored
		/// when the mode should not come back after a mode pushed above it is removed.
		/// </summary>
		public CameraModeId PushCameraMode(CameraMode cameraMode, bool cantBeRestored = false, Transform referenceTransform = null) {
			cameraController.SetCameraMode(cameraMode, referenceTransform);
			// A top entry marked cantBeRestored is discarded when something is pushed over it,
			// e.g. [default, map] plus X gives [default, X], so removing X returns to default, not
			// to the map.
			if (cameraModeStack.Count > 0 && cameraModeStack[cameraModeStack.Count - 1].cantBeRestored == true) {
				cameraModeStack.RemoveAt(cameraModeStack.Count - 1);
			}
			var newId = CameraModeId.Generate();
			cameraModeStack.Add(new StackItem() { cameraMode = cameraMode, id = newId, cantBeRestored = cantBeRestored, referenceTranform = referenceTransform });
			return newId;
		}

		/// <summary>
		/// True only for the top entry; an id buried under other modes, or already dropped, counts
		/// as inactive.
		/// </summary>
		public bool IsActive(CameraModeId cameraModeId) {
			if (cameraModeStack.Count > 0 && cameraModeStack[cameraModeStack.Count - 1].id == cameraModeId) {
				return true;
			}
			return false;
		}

		public void RemoveCameraMode(CameraModeId cameraModeId) {
			if (!cameraModeId.IsEmpty) {
				// Ids are fresh GUIDs, so this removes at most the one matching entry; an unknown
				// id removes nothing but still reapplies the top mode below.
				_ = cameraModeStack.RemoveAll((StackItem item) => item.id == cameraModeId);
				if (cameraModeStack.Count == 0) {
					// Refills an empty stack with the default mode, which also applies it; the
					// next branch then reapplies that same top mode.
					TryPushDefaultCameraMode();
				}
				if (cameraModeStack.Count > 0) {
					cameraController.SetCameraMode(cameraModeStack[cameraModeStack.Count - 1].cameraMode, cameraModeStack[cameraModeStack.Count - 1].referenceTranform);
				} else {
					// Reached only when no default mode is assigned, leaving the camera on its
					// last mode.
					Debug.LogError("Camera Mode Stack is now empty");
				}
			} else {
				Debug.LogError("Invalid Camera Mode ID");
			}
		}

		public void RotateLeft() {
			// Passes a signed step to the controller: +1 for left, -1 for right.
			cameraController.AddCameraRotation(1);
		}

		public void RotateRight() {
			cameraController.AddCameraRotation(-1);
		}

		private void OnBeginEnemiesPhase() {
			enemyPhaseCameraModeId = PushCameraMode(cameraModeEnemyPhase);
		}

		private void OnBeginHeroesPhase() {
			// Deploy mode is removed at the first heroes phase; after Clear the id is empty, so
			// later heroes phases do nothing here.
			if (deployCameraModeId != default) {
				RemoveCameraMode(deployCameraModeId);
				deployCameraModeId.Clear();
			}
		}

		private void OnEndEnemiesPhase() {
			RemoveCameraMode(enemyPhaseCameraModeId);
			enemyPhaseCameraModeId.Clear();
		}

		/// <summary>
		/// The battle mode is pushed first so that deploy mode sits on top of it and is shown until
		/// the heroes phase begins.
		/// </summary>
		private void OnBattleStart() {
			battleCameraModeId = PushCameraMode(cameraModeBattle);

			// Each hook is set only when its mode is assigned; OnBattleEnd checks the same fields
			// so that it removes exactly the listeners added here.
			if (cameraModeDeploy) {
				deployCameraModeId = PushCameraMode(cameraModeDeploy);
				battleManager.RegisterOnPhaseStartListener(TurnPhase.HeroesTurn, OnBeginHeroesPhase);
			}

			if (cameraModeEnemyPhase) {
				battleManager.RegisterOnPhaseStartListener(TurnPhase.MonstersTurn, OnBeginEnemiesPhase);
				battleManager.RegisterOnPhaseEndListener(TurnPhase.MonstersTurn, OnEndEnemiesPhase);
			}

			if (cameraModeCardTarget) {
				battleManager.CardsManager.onBeginDragCard.AddListener(OnEnterCardTarget);
				battleManager.CardsManager.onEndDragCard.AddListener(OnExitCardTarget);
				battleManager.CardsManager.onExitTargetMode.AddListener(OnExitCardTarget);
			}
		}

		private void OnEnterCardTarget(CardLogic cardLogic) {
			// The all-board mode is used only for target-selection cards that target the whole
			// board and only if that mode is assigned; every other card uses the regular
			// card-target mode.
			if (cardLogic.CardDescriptor.CardTarget.GetTargetType() == CardEngine.CardTarget.TargetType.TargetSelection && cardLogic.CardDescriptor.CardTarget.IsAllBoardTarget() && cameraModeAllBardCardTarget) {
				cardTargetCameraModeId = PushCameraMode(cameraModeAllBardCardTarget);
			} else {
				cardTargetCameraModeId = PushCameraMode(cameraModeCardTarget);
			}
		}

		/// <summary>
		/// Handles both end-of-drag and exit-target-mode events; while CardsManager still reports
		/// the card in target mode the mode stays, so a later exit event removes it.
		/// </summary>
		private void OnExitCardTarget(CardLogic cardLogic) {
			if (cardTargetCameraModeId != default && !battleManager.CardsManager.IsInTargetMode(cardLogic)) {
				RemoveCameraMode(cardTargetCameraModeId);
				cardTargetCameraModeId.Clear();
			}
		}

		/// <summary>
		/// Tears down in the reverse pattern of OnBattleStart: listeners first, then any modes
		/// still pushed, then the battle mode, and finally any map mode opened during battle.
		/// </summary>
		private void OnBattleEnd() {
			if (cameraModeEnemyPhase) {
				battleManager.RemoveOnPhaseStartListener(TurnPhase.MonstersTurn, OnBeginEnemiesPhase);
				battleManager.RemoveOnPhaseEndListener(TurnPhase.MonstersTurn, OnEndEnemiesPhase);
			}

			if (cameraModeDeploy) {
				battleManager.RemoveOnPhaseStartListener(TurnPhase.HeroesTurn, OnBeginHeroesPhase);
				if (deployCameraModeId != default) {
					RemoveCameraMode(deployCameraModeId);
					deployCameraModeId.Clear();
				}
			}

			if (cameraModeCardTarget) {
				battleManager.CardsManager.onBeginDragCard.RemoveListener(OnEnterCardTarget);
				battleManager.CardsManager.onEndDragCard.RemoveListener(OnExitCardTarget);
				battleManager.CardsManager.onExitTargetMode.RemoveListener(OnExitCardTarget);
				if (cardTargetCameraModeId != default) {
					RemoveCameraMode(cardTargetCameraModeId);
					cardTargetCameraModeId.Clear();
				}
			}

			RemoveCameraMode(battleCameraModeId);
			battleCameraModeId.Clear();

			if (!mapCameraModeId.IsEmpty) {
				RemoveCameraMode(mapCameraModeId);
				mapCameraModeId.Clear();
			}
		}

		public void ToggleMap() {
			// Ignored once the battle status is Won; otherwise closes the map if it is the active
			// mode, or opens the battle or exploration map.
			if (battleManager == null || battleManager.battleStatus != BattleManager.BattleStatus.Won) {
				// If another mode was pushed over the map, the map entry has already been dropped
				// and IsActive is false, so this pushes a fresh map mode.
				if (IsActive(mapCameraModeId)) {
					RemoveCameraMode(mapCameraModeId);
					mapCameraModeId.Clear();
				} else {
					if (battleManager && battleManager.IsInBattle()) {
						// Pushed with cantBeRestored so that any later push discards the map
						// instead of returning to it.
						mapCameraModeId = PushCameraMode(cameraModeMapBattle, true);
					} else {
						mapCameraModeId = PushCameraMode(cameraModeMapExplo, true);
					}
				}
			}
		}

		public string GetDebugGUIName() {
			return "CameraManager";
		}

		public void DrawDebugGUI() {
			DebugGUI.Helpers.LabelField(cameraModeGroup, cameraController.GetCurrentCameraMode() ? cameraController.GetCurrentCameraMode().name : null);
			GUILayout.Label("Camera Mode Stack");
			// Lists the stack from top to bottom, each entry with a Remove button that goes
			// through the normal removal path.
			for (int i = cameraModeStack.Count - 1; i >= 0; i--) {
				GUILayout.BeginHorizontal();
				DebugGUI.Helpers.BulletPoint(cameraModeStack[i].cameraMode.name);
				if (GUILayout.Button("Remove", GUILayout.Width(100))) {
					RemoveCameraMode(cameraModeStack[i].id);
				}
				GUILayout.EndHorizontal();
			}
			cameraController.DrawDebugGUI();
		}

		/// <summary>
		/// Ordered bottom to top: the last element is the active mode.
		/// </summary>
		private readonly List<StackItem> cameraModeStack = new List<StackItem>();

		/// <summary>
		/// One pushed mode, with its id, its reference transform for the controller, and whether a
		/// later push discards it.
		/// </summary>
		class StackItem {
			public bool cantBeRestored;
			public CameraModeId id;
			public CameraMode cameraMode;
			public Transform referenceTranform;
		}
	}
}
