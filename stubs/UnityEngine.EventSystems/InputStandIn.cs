// Stand-in for Unity's input (UnityEngine.EventSystems + UnityEngine.InputSystem): the host-facing side, doing what a hand on mouse and keyboard would.
//
// Host API (the player program calls these between frames, see PlayerLoopRunner.RunFrame):
//   Click(GameObject)            pointer down / up / click on the object, as the EventSystem does for a click on it: the handlers of the
//                                nearest object up the hierarchy that implements each interface (Button and Toggle react when active and interactable).
//   Drag(GameObject, GameObject) pointer down on the first, begin drag / drag on its drag handler, pointer up, drop on the second, end drag.
//   Type(GameObject, string)     clicks the TMP_InputField (it takes the selection), sets its text and ends the edit (onEndEdit).
//   PressKey(string)             the key ("X", "1", "F1", "Escape"...) reports wasPressedThisFrame / isPressed during the next frame only.
//   SetPointer(Vector2)          moves the pointer (Pointer.current.position), in screen pixels.
//   Select(Vector2)              pointer there, pressed during the next frame; sends OnSelect(InputValue(position)) now and
//                                OnSelect(InputValue(null)) (the release) after the next frame.
//   SendAction(string, object)   sends the PlayerInput message On<action>(InputValue) to every active MonoBehaviour that has such a method.
//                                (actions of InputProcessor: "Select" with a Vector2, or null on release; "CameraRotateLeft", "CameraRotateRight").
// An EventSystem object is created on first use when the game has none (Unity's scene would hold one).
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public static class InputStandIn
    {
        private static readonly HashSet<ButtonControl> controlsInUse = new HashSet<ButtonControl>();
        private static bool releaseSelectAfterFrame;

        static InputStandIn()
        {
            PlayerLoopRunner.OnLateUpdate += EndFrame;
        }

        public static void SetPointer(Vector2 screenPos) => Pointer.current.position.value = screenPos;

        /// <summary>Returns false when no key has that name.</summary>
        public static bool PressKey(string name)
        {
            var key = Keyboard.current.FindKeyOnCurrentKeyboardLayout(name);
            if (key == null) return false;
            Tap(key);
            return true;
        }

        public static void Select(Vector2 screenPos)
        {
            SetPointer(screenPos);
            Tap(Pointer.current.press);
            EnsureEventSystem();
            SendAction("Select", screenPos);
            releaseSelectAfterFrame = true;
        }

        /// <summary>Returns the number of behaviours that received the message.</summary>
        public static int SendAction(string action, object value)
        {
            int received = 0;
            string methodName = "On" + action;
            var inputValue = new InputValue(value);
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (!behaviour.isActiveAndEnabled) continue;
                var method = Messages.Find(behaviour.GetType(), methodName).FirstOrDefault(m =>
                    m.GetParameters().Length == 0 || m.GetParameters()[0].ParameterType == typeof(InputValue));
                if (method == null) continue;
                Messages.Call(behaviour, method, method.GetParameters().Length == 1 ? new object[] { inputValue } : null);
                received++;
            }
            return received;
        }

        /// <summary>Returns false when the object is missing or inactive, or nothing on it or above it handles a click.</summary>
        public static bool Click(GameObject target)
        {
            if (target == null || !target.activeInHierarchy) return false;
            var data = PressOn(target);
            var clickHandler = GetEventHandler<IPointerClickHandler>(target);
            if (data.pointerPress == null) return false;
            Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
            if (clickHandler != null && clickHandler == data.pointerPress)
                Execute<IPointerClickHandler>(clickHandler, h => h.OnPointerClick(data));
            return true;
        }

        /// <summary>Returns false when the object is missing or inactive, or has no TMP_InputField.</summary>
        public static bool Type(GameObject target, string text)
        {
            var field = target != null ? target.GetComponent<TMP_InputField>() : null;
            if (field == null || !Click(target)) return false;
            field.text = text;
            field.onEndEdit.Invoke(field.text);
            return true;
        }

        /// <summary>Returns false when an object is missing or inactive, or nothing on the first one or above it handles a drag.</summary>
        public static bool Drag(GameObject from, GameObject to)
        {
            if (from == null || to == null || !from.activeInHierarchy || !to.activeInHierarchy) return false;
            var data = PressOn(from);
            data.pointerDrag = GetEventHandler<IDragHandler>(from);
            if (data.pointerDrag == null)
            {
                if (data.pointerPress != null) Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
                return false;
            }
            var start = data.position;
            var end = ScreenPosition(to);
            Execute<IBeginDragHandler>(data.pointerDrag, h => h.OnBeginDrag(data));
            data.delta = end - start;
            data.position = end;
            SetPointer(end);
            Execute<IDragHandler>(data.pointerDrag, h => h.OnDrag(data));
            if (data.pointerPress != null) Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
            data.delta = Vector2.zero;
            ExecuteHierarchy<IDropHandler>(to, h => h.OnDrop(data));
            if (data.pointerDrag != null) Execute<IEndDragHandler>(data.pointerDrag, h => h.OnEndDrag(data));
            return true;
        }

        // Pointer over and down on the object: pointer down handler up the hierarchy (else the click handler) becomes pointerPress; the selection follows.
        private static PointerEventData PressOn(GameObject target)
        {
            var eventSystem = EnsureEventSystem();
            var position = ScreenPosition(target);
            SetPointer(position);
            Tap(Pointer.current.press);
            var canvas = target.GetComponentInParent<Canvas>();
            var data = new PointerEventData(eventSystem) { position = position, pressEventCamera = canvas != null ? canvas.worldCamera : null };
            var selectable = target.GetComponentInParent<Selectable>();
            eventSystem.Select(selectable != null ? selectable.gameObject : null);
            data.pointerPress = ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data)) ?? GetEventHandler<IPointerClickHandler>(target);
            return data;
        }

        private static EventSystem EnsureEventSystem()
        {
            if (EventSystem.current == null) new GameObject("EventSystem").AddComponent<EventSystem>();
            return EventSystem.current;
        }

        // Centre of the object's rectangle on the screen (overlay canvases: world = screen pixels; else through the canvas' camera).
        private static Vector2 ScreenPosition(GameObject target)
        {
            if (!(target.transform is RectTransform rect)) return Pointer.current.position.ReadValue();
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            var centre = (corners[0] + corners[2]) * 0.5f;
            var canvas = target.GetComponentInParent<Canvas>();
            return canvas != null && canvas.worldCamera != null ? (Vector2)canvas.worldCamera.WorldToScreenPoint(centre) : (Vector2)centre;
        }

        private static IEnumerable<T> Handlers<T>(GameObject go) where T : class, IEventSystemHandler =>
            go.GetComponents<Component>().Where(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)).Cast<T>();

        /// <summary>The nearest object from <paramref name="go"/> up the hierarchy with an enabled <typeparamref name="T"/> handler.</summary>
        private static GameObject GetEventHandler<T>(GameObject go) where T : class, IEventSystemHandler
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Any()) return t.gameObject;
            return null;
        }

        private static void Execute<T>(GameObject go, Action<T> call) where T : class, IEventSystemHandler
        {
            foreach (var handler in Handlers<T>(go).ToArray())
            {
                try { call(handler); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> call) where T : class, IEventSystemHandler
        {
            var handlerObject = GetEventHandler<T>(go);
            if (handlerObject != null) Execute(handlerObject, call);
            return handlerObject;
        }

        private static void Tap(ButtonControl control)
        {
            control.Press();
            controlsInUse.Add(control);
        }

        private static void EndFrame()
        {
            foreach (var control in controlsInUse) control.EndFrame();
            controlsInUse.Clear();
            if (releaseSelectAfterFrame)
            {
                releaseSelectAfterFrame = false;
                SendAction("Select", null);
            }
        }
    }
}
