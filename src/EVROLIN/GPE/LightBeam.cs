/*
 * Draws a two-point line from this object toward the ending statue landmark and hides it during
 * battle. Start finds the first landmark, converts its beam target to world space and places the
 * end marker just short of it. If animateToTarget is set, the line's end then travels there in
 * Update at a fixed speed and reveals the end marker on arrival. Update also pulses the line width
 * with a sine wave.
 */
using Battle;
using UnityEngine;
using EVROLIN.WorldMap;

namespace EVROLIN.GPE
{
    public class LightBeam : MonoBehaviour
    {
        /// <summary>
        /// Distance kept between the beam end and the statue target, measured back along the beam.
        /// </summary>
        [SerializeField] private float beamEndOffset = 1;
        [SerializeField] private float beamTravelSpeed = 20;

        [Header("References")]
        [SerializeField] private GameObject beamRootGao;
        [SerializeField] private GameObject beamStartGao;
        [SerializeField] private GameObject beamEndGao;
        [SerializeField] private LineRenderer beamLine;

        [Header("Visual Effects")]
        [SerializeField] private bool enablePulsation = true;
        [SerializeField] private float pulsationSpeed = 2.0f;
        [SerializeField] private float pulsationAmplitude = 0.3f;
        [SerializeField] private AnimationCurve widthCurve = AnimationCurve.EaseInOut(0, 1, 1, 0.7f);
        [SerializeField] private float baseWidth = 3f;

        private Vector3 lightBeamTargetPosition;

        private BattleManager battleManager;
        public bool animateToTarget = true;

        private void Awake()
        {
            battleManager = GameManagers.GetManager<BattleManager>();
        }

        // Start is called before the first frame update
        void Start()
        {
            WorldMapComponent worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            // Only the first landmark is examined: the loop breaks after using it or after logging
            // that it is not an EndingStatue. With no landmark, the target stays at the world
            // origin.
            foreach (HeightMap.Cell landmark in worldMap.HeightMap.Landmarks(GlobalSettings.Settings.endingStatue))
            {
                POI poiPrefab = landmark.landmark.prefab;
                EndingStatue endingStatue = poiPrefab.GetComponentInChildren<EndingStatue>();
                if (endingStatue != null)
                {
                    // The position is computed from the prefab and landmark cell in world-map
                    // space, then moved into world space.
                    lightBeamTargetPosition = worldMap.transform.TransformPoint(poiPrefab.ComputePoiGaoPosition(landmark, endingStatue.LightBeamTargetGao));
                    break;
                }

                Debug.LogError($"The landmark at {worldMap.ConvertToTileCoordinates(landmark)} is not an EndingStatue.");
                break;
            }

            beamLine.positionCount = 2;

            Vector3 direction = (lightBeamTargetPosition - transform.position).normalized;
            // For example, with the start at (0,0,0), the target at (10,0,0) and an offset of 1,
            // the end is at (9,0,0).
            Vector3 endPosition = lightBeamTargetPosition - direction * beamEndOffset;

            beamLine.SetPosition(0, transform.position);
            beamEndGao.transform.position = endPosition;
            if (animateToTarget)
            {
                beamEndGao.SetActive(false);
                // Both points begin at the beam's start so Update can grow the line toward the
                // end.
                beamLine.SetPosition(1, transform.position);
            }
            else
            {
                beamEndGao.SetActive(true);
                beamLine.SetPosition(1, endPosition);
            }

            // The start and end markers are turned to face each other.
            beamStartGao.transform.LookAt(beamEndGao.transform.position);
            beamEndGao.transform.LookAt(beamStartGao.transform.position);
        }

        void Update()
        {
            if (battleManager.IsInBattle())
            {
                // The early return also pauses the travel and the pulse while in battle.
                beamRootGao.SetActive(false);
                return;
            }
            else
            {
                beamRootGao.SetActive(true);
            }

            if (animateToTarget)
            {
                // The current end is read back from the line renderer, so progress carries between
                // frames without a field.
                Vector3 currentEnd = beamLine.GetPosition(1);

                Vector3 direction = (lightBeamTargetPosition - transform.position).normalized;
                Vector3 targetEnd = lightBeamTargetPosition - direction * beamEndOffset;

                // MoveTowards never overshoots; at speed 20 and 0.02 s per frame, the end moves
                // 0.4 units per frame.
                currentEnd = Vector3.MoveTowards(currentEnd, targetEnd, beamTravelSpeed * Time.deltaTime);
                beamLine.SetPosition(1, currentEnd);

                // The end marker appears within 0.1 units, slightly before the animation stops at
                // 0.01.
                if (!beamEndGao.activeSelf && Vector3.Distance(currentEnd, targetEnd) < 0.1f)
                {
                    beamEndGao.SetActive(true);
                }

                if (Vector3.Distance(currentEnd, targetEnd) < 0.01f)
                {
                    animateToTarget = false;
                }
            }

            // Pulsation visuelle
            if (enablePulsation)
            {
                // pulse spans plus or minus the amplitude, so with 0.3 the curve is scaled between
                // 0.7 and 1.3.
                float pulse = Mathf.Sin(Time.time * pulsationSpeed) * pulsationAmplitude;
                float multiplier = 1f + pulse;

                // widthCurve is only sampled at 0, 0.5 and 1, so the serialized curve itself is
                // never changed.
                AnimationCurve newCurve = widthCurve;

                // Crée une nouvelle courbe à partir de l’ancienne, multipliée
                beamLine.widthCurve = new AnimationCurve(
                    new Keyframe(0f, newCurve.Evaluate(0f) * multiplier),
                    new Keyframe(0.5f, newCurve.Evaluate(0.5f) * multiplier),
                    new Keyframe(1f, newCurve.Evaluate(1f) * multiplier)
                );

                // baseWidth scales the whole curve and is applied only while pulsation is enabled.
                beamLine.widthMultiplier = baseWidth;
            }
        }
        
    }
}
