/*
 * Rotates the object every frame so its forward axis points along the line from the main camera to
 * it, optionally flattened so the object stays upright.
 */
using UnityEngine;

namespace EVROLIN.GameUI
{
    public class Billboard3D : MonoBehaviour
    {
        [SerializeField]
        private bool             pseudoBillboard;
        private UnityEngine.Camera           mainCamera;

        private void Awake()
        {
            mainCamera = UnityEngine.Camera.main;
        }

        /// <summary>
        /// Running in LateUpdate means camera moves made in Update this frame are already applied
        /// when the direction is read.
        /// </summary>
        private void LateUpdate()
        {
            Vector3 dirToCamera = transform.position - mainCamera.transform.position;
            if (pseudoBillboard)
            {
                // Pseudo billboard will ensure the object will stay vertical
                dirToCamera.y = 0;
            }

            transform.rotation = Quaternion.LookRotation(dirToCamera);
        }
    }
}
