/*
 * Asset that describes one camera setup: how rotation behaves and starts, which strategies supply
 * the target position and distance, speed limits, and flags about context preservation and
 * cut-ins. When rotationMode is UserOtherCameraModeValue, the rotation getters read from
 * cameraModeToUseForRotation, so several modes can share one rotation setup, and that mode can in
 * turn delegate further. In that case cameraModeToUseForRotation must be assigned, since each
 * getter reads it without checking. Only RotationMode looks at lockRotation, and it does so only
 * while delegating.
 */
using Sirenix.OdinInspector;
using UnityEngine;
using EVROLIN.Navigation;
using Battle;
using CardEngine;
using EVROLIN.WorldMap;

namespace EVROLIN.Camera {
	[CreateAssetMenu(menuName = "Shining Legacy/Camera Mode/Camera Mode", fileName = "CameraMode", order = 1)]
	public class CameraMode : ScriptableObject {
		private const string rotationGroup = "Camera Rotation";
		private const string positionGroup = "Camera Position";
		private const string othersGroup = "Others";

		public enum CameraRotationMode {
			NoRotation,
			UserRotation,
			AutoRotation,
			UserOtherCameraModeValue
		}

		public enum InitialUserRotation {
			KeepPrevious,
			Set,
			MatchCurrentCameraRotation
		}

		/// <summary>
		/// Source of rotation values when rotationMode is UserOtherCameraModeValue; ignored for
		/// every other rotation mode.
		/// </summary>
		[SerializeField]
		private CameraMode cameraModeToUseForRotation;
		[SerializeField]
		private bool lockRotation;

		[SerializeField]
		private CameraRotationMode rotationMode = CameraRotationMode.UserRotation;
		[SerializeField]
		private InitialUserRotation initialUserRotationMode;
		[SerializeField]
		private int initialUserRotation = -1;
		[SerializeField, Unit(Units.Degree)]
		private float xRotation = 40;
		[SerializeField, Unit(Units.Degree)]
		private float yRotation = 45;
		[Unit(Units.UnitsPerSecond), SerializeField]
		private float maxRotationSpeed = 90;
		[Unit(Units.UnitsPerSecondSquared)]
		public float cameraSmooth = 0.5f;

		/// <summary>
		/// SerializeReference lets the asset store an instance of any PositionProvider subclass
		/// along with its own fields.
		/// </summary>
		[SerializeReference]
		public PositionProvider positionProvider;
		[SerializeReference]
		public DistanceProvider distanceProvider;
		[Unit(Units.Meter)]
		public float cameraUpOffset;

		[Unit(Units.UnitsPerSecond)]
		public float maxTranslationSpeed = 10;

		public bool preserveContextBetweenCameraMode;
		public bool preventContextPreservationOfPreviousCameraMode;
		public bool cameraCutIn;

		/// <summary>
		/// A delegating mode with lockRotation set reports NoRotation, while its other rotation
		/// values still come from the referenced mode.
		/// </summary>
		public CameraRotationMode RotationMode {
			get {
				if (rotationMode == CameraRotationMode.UserOtherCameraModeValue) {
					if (lockRotation) {
						return CameraRotationMode.NoRotation;
					} else {
						return cameraModeToUseForRotation.RotationMode;
					}
				} else {
					return rotationMode;
				}
			}
		}

		public InitialUserRotation InitialUserRotationMode {
			get {
				if (rotationMode == CameraRotationMode.UserOtherCameraModeValue) {
					return cameraModeToUseForRotation.InitialUserRotationMode;
				} else {
					return initialUserRotationMode;
				}
			}
		}

		/// <summary>
		/// Returns the raw serialized value from this mode or from the referenced mode, depending
		/// on rotationMode.
		/// </summary>
		public int InitialUserRotationValue {
			get {
				if (rotationMode == CameraRotationMode.UserOtherCameraModeValue) {
					return cameraModeToUseForRotation.InitialUserRotationValue;
				} else {
					return initialUserRotation;
				}
			}
		}

		public float XRotation {
			get {
				if (rotationMode == CameraRotationMode.UserOtherCameraModeValue) {
					return cameraModeToUseForRotation.XRotation;
				} else {
					return xRotation;
				}
			}
		}

		public float YRotation {
			get {
				if (rotationMode == CameraRotationMode.UserOtherCameraModeValue) {
					return cameraModeToUseForRotation.YRotation;
				} else {
					return yRotation;
				}
			}
		}

		public float MaxRotationSpeed {
			get {
				if (rotationMode == CameraRotationMode.UserOtherCameraModeValue) {
					return cameraModeToUseForRotation.MaxRotationSpeed;
				} else {
					return maxRotationSpeed;
				}
			}
		}
	}
}
