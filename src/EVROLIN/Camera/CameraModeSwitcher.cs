/*
 * Component that lets a scene object push and remove its own camera mode through the
 * CameraManager, optionally passing its transform as the reference. It keeps the id of its last
 * push. PushCameraMode first removes that previous mode. SetCameraMode pushes a mode that is
 * dropped once another mode is pushed above it. RemoveAllCameraModes clears the modes pushed by
 * every switcher on this GameObject.
 */
using UnityEngine;
using UnityEngine.Events;

namespace EVROLIN.Camera {
	class CameraModeSwitcher : MonoBehaviour {
		[SerializeField]
		private CameraMode cameraMode;
		[SerializeField]
		private bool useGameObjectAsReferenceTranform;

		private CameraManager cameraManager;
		private CameraModeId cameraModeId;

		private void Awake() {
			cameraManager = GameManagers.GetManager<CameraManager>();
		}

		public void PushCameraMode() {
			// Removes this switcher's earlier mode first so that repeated pushes replace it
			// instead of stacking copies.
			if (!cameraModeId.IsEmpty) {
				cameraManager.RemoveCameraMode(cameraModeId);
			}
			cameraModeId = cameraManager.PushCameraMode(cameraMode, false, useGameObjectAsReferenceTranform ? transform : null);
		}

		public void SetCameraMode() {
			// Passes cantBeRestored = true, and does not remove a previously pushed mode first.
			cameraModeId = cameraManager.PushCameraMode(cameraMode, true, useGameObjectAsReferenceTranform ? transform : null);
		}

		public void RemoveCameraMode() {
			cameraManager.RemoveCameraMode(cameraModeId);
			cameraModeId.Clear();
		}

		public void RemoveAllCameraModes() {
			var modes = GetComponents<CameraModeSwitcher>();
			for (int i = 0; i < modes.Length; ++i) {
				if (!modes[i].cameraModeId.IsEmpty) {
					modes[i].RemoveCameraMode();
				}
			}
		}
	}
}
