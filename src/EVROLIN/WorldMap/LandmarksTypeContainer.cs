using UnityEngine;

namespace EVROLIN.WorldMap {
    /// <summary>
    /// This component connects a landmarkType to a poi
    /// </summary>
    public class LandmarksTypeContainer : MonoBehaviour
    {
        /// <summary>
        /// This is the only state the component holds.
        /// </summary>
        public LandmarkType landmarkType;
    }
}
