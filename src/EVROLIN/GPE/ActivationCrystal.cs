/*
 * Animates a crystal that, once activated, rises and turns to aim a light beam at the map's ending
 * statue, and records that activation in the run save. Awake caches the map, the progression
 * manager and the crystal's starting local pose. OnEnable finds the statue, works out the beam
 * target and the raised pose, and snaps already-activated crystals straight to it. Starting an
 * interaction runs RaiseCrystalAndOrient, which tweens the crystal and then saves. Disabling the
 * object mid-animation cancels the tweens but still saves, so an activation that has begun is
 * never lost.
 */
using System.Collections;
using DG.Tweening;
using GameUI;
using EVROLIN.WorldMap;
using UnityEngine;
using Hero = global::Hero;
using EVROLIN.Progression;
using System.Collections.Generic;
using EVROLIN.Save;

namespace EVROLIN.GPE
{
    [RequireComponent(typeof(InteractionComponent))]
    public class ActivationCrystal : MonoBehaviour
    {
        [SerializeField]
        private GameObject crystalGao;
        [SerializeField]
        private Transform crystalTip;
        [SerializeField]
        private float minCrystalRaise = 2;
        [SerializeField]
        private float maxCrystalRaise = 5;

        public UnityEngine.Events.UnityEvent onCrystalAligned = new UnityEngine.Events.UnityEvent();

        private InteractionComponent interactionComponent;
        /// <summary>
        /// Tile coordinates of this crystal, recomputed in every OnEnable; they are the key under
        /// which the progression manager stores and looks up the activation.
        /// </summary>
        private TypedCoordinates<TileCoordinates> crystalCoordinates;
        private WorldMapComponent worldMap;
        /// <summary>
        /// World-space point the crystal aims at, taken from the statue's beam target object in
        /// OnEnable.
        /// </summary>
        private Vector3 lightBeamTargetPosition;
        /// <summary>
        /// World-space position of the crystal once raised; it is derived from the crystal's
        /// current position in OnEnable, which is why OnDisable first restores the original pose.
        /// </summary>
        private Vector3 activatedCrystalPosition;
        private Vector3 originalCrystalPosition;
        private Quaternion originalCrystalRotation;
        /// <summary>
        /// True from the start of an interaction until the coroutine saves; OnDisable uses it to
        /// decide whether an unfinished activation still has to be saved.
        /// </summary>
        private bool isActivating = false;
        private ProgressionManager progressionManager;
        private Tween translationTween;
        private Tween rotationTween;

        private void Awake()
        {
            this.worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            this.interactionComponent = GetComponent<InteractionComponent>();
            this.interactionComponent.onStartInteraction.AddListener(OnStartInteraction);
            this.interactionComponent.onStopInteraction.AddListener(OnStopInteraction);
            this.originalCrystalPosition = crystalGao.transform.localPosition;
            this.originalCrystalRotation = crystalGao.transform.localRotation;

            this.progressionManager = GameManagers.GetManager<ProgressionManager>();
        }

        public void OnEnable()
        {
            this.crystalCoordinates = this.worldMap.ConvertToTileCoordinates(this.transform.position);

            // An already-activated crystal can no longer be interacted with.
            this.interactionComponent.enabled = !this.progressionManager.IsCrystalActivated(this.crystalCoordinates);

            POI statuePOI = null;
            WorldMap.HeightMap.Cell statueCell = null;

            EndingStatue statue = null;

            // Only the first matching landmark is used, because the loop breaks after one cell.
            foreach (WorldMap.HeightMap.Cell cell in this.worldMap.HeightMap.Landmarks(GlobalSettings.Settings.endingStatue))
            {
                statuePOI = cell.landmark.prefab;

                statue = statuePOI.GetComponentInChildren<EndingStatue>();
                statueCell = cell;
                break;
            }

            // With no statue on the map, the target and raised positions keep their previous
            // values and no snapping happens.
            if (statuePOI == null)
            {
                Debug.LogError($"No landmark of type {GlobalSettings.Settings.endingStatue.name} found on the map.");
                return;
            }
            if (statue != null)
            {
                // The statue object's position is computed relative to its POI cell and then
                // converted to world space through the map's transform.
                lightBeamTargetPosition = worldMap.transform.TransformPoint(statuePOI.ComputePoiGaoPosition(statueCell, statue.LightBeamTargetGao));
                activatedCrystalPosition = crystalGao.transform.position;

                float zDistanceFromCenter = lightBeamTargetPosition.y - activatedCrystalPosition.y;
                // The raise follows the height difference but stays within the configured limits;
                // with the defaults, a target 9 units above the crystal gives a raise of 5, and a
                // target below it gives 2.
                float raise = Mathf.Clamp(zDistanceFromCenter, minCrystalRaise, maxCrystalRaise); 

                activatedCrystalPosition.y += raise;


                // On reload an activated crystal is placed directly in its final pose instead of
                // being animated.
                if (this.progressionManager.IsCrystalActivated(this.crystalCoordinates))
                {
                    crystalGao.transform.position = activatedCrystalPosition;
                    crystalGao.transform.LookAt(lightBeamTargetPosition);
                }
            }
            else
            {
                Debug.LogError(string.Format("The landmark at {0} does not contain an ending statue.", statuePOI));
            }
        }

        public void OnDisable()
        {
            translationTween?.Kill();
            translationTween = null;
            rotationTween?.Kill();
            rotationTween = null;

            // Restores the Awake pose so that the next OnEnable measures its raised position from
            // the same starting point.
            crystalGao.transform.SetLocalPositionAndRotation(originalCrystalPosition, originalCrystalRotation);

            if (this.isActivating)
            {
                this.isActivating = false;
                // Stops the unfinished RaiseCrystalAndOrient, which therefore never reaches its
                // own save.
                StopAllCoroutines();
                SaveCrystalActivation();
            }
        }

        private void SaveCrystalActivation()
        {
            // Records both the tile and the world position of the tip, where the light beam is
            // spawned.
            this.progressionManager.SaveCrystalActivation(this.crystalCoordinates, this.crystalTip.position);
            SaveDataSingleton<RunSaveData>.AutoSave();
        }

        private void OnStartInteraction(GameObject gao)
        {
            this.isActivating = true;
            StartCoroutine(RaiseCrystalAndOrient());
        }

        private void OnStopInteraction(GameObject gao)
        {
            // Interaction is disabled once it stops, so the crystal cannot be activated a second
            // time in this session.
            this.interactionComponent.enabled = false;
        }

        public IEnumerator RaiseCrystalAndOrient()
        {
            // Only the horizontal direction is kept, so the first rotation is a pure turn about
            // the vertical axis.
            Vector3 targetDir = (lightBeamTargetPosition - activatedCrystalPosition);
            targetDir.y = 0;
            Quaternion fullRotation = Quaternion.LookRotation(targetDir.normalized);
            // Converts the world yaw into the parent's space, because the rotation tween below
            // works on local rotation.
            Quaternion relativeRotation = Quaternion.Inverse(crystalGao.transform.parent.rotation) * fullRotation;

            Vector3 relativeEuler = relativeRotation.eulerAngles;
            Vector3 localEuler = crystalGao.transform.localEulerAngles;
            // Keeps the crystal's current local tilt (x, z) and replaces only its heading.
            Quaternion targetRotation = Quaternion.Euler(localEuler.x, relativeEuler.y, localEuler.z);


            // The move and the turn both last 2 seconds and run at the same time.
            this.translationTween = crystalGao.transform.DOMove(activatedCrystalPosition, 2);
            this.rotationTween = crystalGao.transform.DOLocalRotateQuaternion(targetRotation, 2);

            // Only the move is awaited; the turn tween has the same duration, so it ends at about
            // the same moment.
            yield return this.translationTween.WaitForCompletion();
            this.translationTween = null;

            // Listeners are notified after the raise and before the final aim.
            this.onCrystalAligned.Invoke();

            // The second rotation aims fully at the target, pitch included, and its tween replaces
            // the stored rotation tween so OnDisable can still kill it.
            this.rotationTween = crystalGao.transform.DOLookAt(lightBeamTargetPosition, 2);
            yield return this.rotationTween.WaitForCompletion();
            this.rotationTween = null;
            // The beam spawns at the tip only after the crystal is fully aligned.
            Instantiate(GlobalSettings.Settings.activationCrystalsLightBeamPrefab, crystalTip.position, Quaternion.identity);
            SaveCrystalActivation();
            this.isActivating = false;
        }
    }
}
