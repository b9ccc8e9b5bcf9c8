/*
 * Turns the Select action into selection, drag and release calls on a SelectableObject, and
 * forwards camera rotation actions to the camera manager. OnSelect runs for each Select value. A
 * first value with a payload starts a selection unless the debug GUI or UI is under the pointer,
 * then raycasts through the collision manager. Later values become drags once movement passes
 * dragThreshold, and a value without a payload releases and resets all state.
 */
using GameUI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace EVROLIN
{
    public class InputProcessor : MonoBehaviour
    {
        [SerializeField] private UnityEngine.Camera cameraGameObject;
        /// <summary>
        /// Measured in screen pixels, since it is compared with screen-space pointer positions.
        /// </summary>
        [SerializeField] private float dragThreshold = 0.1f;

        /// <summary>
        /// Invoked for every value with a payload, including moves during a drag and presses over
        /// UI.
        /// </summary>
        [System.NonSerialized] public UnityEvent<Vector2> onSelect = new UnityEvent<Vector2>();

        private SelectableObject lastSelectableObject = null;
        private bool isSelecting = false;
        private bool isDragging = false;
        private Vector2 selectCursorPos;
        private Vector2 dragOffset;
        private DebugGUI.DebugGUIManager debugGUIManager;
        private Camera.CameraManager cameraManager;
        private CollisionManager collisionManager;

        private void Awake()
        {
            // The debug manager may be absent and is null-checked before use, while the collision
            // manager is used without a check.
            debugGUIManager = GameManagers.TryGetManager<DebugGUI.DebugGUIManager>();
            cameraManager = GameManagers.GetManager<Camera.CameraManager>();
            collisionManager = GameManagers.GetManager<CollisionManager>();
        }

        private void OnCameraRotateRight()
        {
            if (cameraManager != null)
            {
                cameraManager.RotateRight();
            }
        }

        private void OnCameraRotateLeft()
        {
            if (cameraManager != null)
            {
                cameraManager.RotateLeft();
            }
        }

        private void OnSelect(InputValue value)
        {
            if (value.Get() != null)
            {
                Vector2 touchCoord = value.Get<Vector2>();
                onSelect.Invoke(touchCoord);

                // isSelecting is set even when UI is hit or no object is found, so the rest of
                // that press is ignored until release.
                if (!isSelecting)
                {
                   // test selection against UI
                   if (debugGUIManager == null || !debugGUIManager.IsBlockingRaycast(touchCoord))
                    {
                        isSelecting = true;
                        selectCursorPos = touchCoord;

                        // add selection bias to UI
                        List<RaycastResult> uiRaycastResults = new List<RaycastResult>();
                        PointerEventData pointerEventData = new PointerEventData(EventSystem.current);
                        pointerEventData.position = touchCoord;

                        EventSystem.current.RaycastAll(pointerEventData, uiRaycastResults);

                        if (uiRaycastResults.Count == 0)
                        {
                            // test selection against physic object
                            Vector3 touchCoord3 = touchCoord;
                            // The depth comes from the serialized camera's near clip plane, while
                            // the ray is cast through Camera.main.
                            touchCoord3.z = cameraGameObject.nearClipPlane;

                            Ray ray = UnityEngine.Camera.main.ScreenPointToRay(touchCoord3);
                            if (collisionManager.SelectionRaycast(ray, out SelectableObject selectableObject, out Vector3 hitPoint))
                            {
                                lastSelectableObject = selectableObject;
                                lastSelectableObject.OnSelect(touchCoord, hitPoint);
                            }
                        }
                    }
                }
                else if (lastSelectableObject)
                {
                    // if exceed drag threshold start to drag
                    if (!isDragging)
                    {
                        // Example: pressing at (100,100) and moving to (103,104) gives distance 5,
                        // which exceeds 0.1, so dragging starts and stays on until release.
                        if (Vector2.Distance(touchCoord, selectCursorPos) > dragThreshold)
                        {
                            isDragging = true;
                            // Fixed when the drag starts, e.g. (3,4) in the example above, and
                            // passed unchanged to every later OnDrag call.
                            dragOffset = touchCoord - selectCursorPos;
                        }
                    }

                    if (isDragging)
                    {
                        lastSelectableObject.OnDrag(touchCoord, dragOffset);
                    }
                }
            }
            else
            {
                // Only a selected object is notified; the three flags are reset regardless, so the
                // next press starts a fresh selection.
                if (lastSelectableObject)
                {
                    lastSelectableObject.OnRelease();
                }

                lastSelectableObject = null;
                isSelecting = false;
                isDragging = false;
            }
        }
    }
}
