/*
 * Shows the average frame rate over about the last second, together with the total allocated
 * memory. One frame-rate sample is collected per frame, and once a second the samples are
 * averaged, written to the text and cleared. The sample list and the timer are static, so every
 * FpsDisplay instance shares them.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Profiling;

namespace GameUI
{
    public class FpsDisplay : MonoBehaviour
    {
        private TextMeshProUGUI fpsDisplay;
        static List<float> fpsStack;
        /// <summary>
        /// Starting at float.MinValue makes the very first Update take the display branch.
        /// </summary>
        static float lastFpsUpdateTime = float.MinValue;

        // Start is called before the first frame update
        void Start()
        {
            if (!TryGetComponent(out fpsDisplay))
            {
                Debug.LogError("Couln't find a TextMeshProUGUI component");
            }
        }

        // Update is called once per frame
        void Update()
        {
            if (fpsDisplay != null)
            {
                fpsStack ??= new List<float>(60);

                // The frame that refreshes the text adds no sample, so each average covers the
                // frames in between.
                if (Time.time - lastFpsUpdateTime > 1)
                {
                    lastFpsUpdateTime = Time.time;
                    var averageFps = 0f;
                    foreach (var fps in fpsStack)
                    {
                        averageFps += fps;
                    }

                    // Averages the samples and truncates to an int. For example, samples 50, 60
                    // and 70 show "60 fps".
                    fpsDisplay.text = string.Format("{0} fps - {1}",  (int)(averageFps / fpsStack.Count), EVROLIN.DebugGUI.Helpers.ConvertMemoryUsedToString(Profiler.GetTotalAllocatedMemoryLong()));
                    fpsStack.Clear();
                }
                else
                {
                    // Each sample is the instant rate of one frame. For example, a deltaTime of
                    // 0.02 gives 50.
                    fpsStack.Add(1 / Time.deltaTime);
                }
            }
        }
    }
}
