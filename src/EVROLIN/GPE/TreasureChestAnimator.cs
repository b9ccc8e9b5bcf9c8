/*
 * Opens or closes a chest by rotating its lid around local X and moving the content slots relative
 * to their starting height. The change happens either instantly or as one-second DOTween tweens.
 * isOpen records the requested state, so a repeated call for the same state does nothing unless
 * force is set.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace EVROLIN.GPE
{
    [RequireComponent(typeof(InteractionComponent))]
    public class TreasureChestAnimator : MonoBehaviour
    {
        [SerializeField] private float openAngle = -70f;
        [SerializeField] private float yOffsetOpen = .5f;
        [SerializeField] private float yOffsetClose = -.5f;
        [SerializeField] private GameObject chestCup;
        [SerializeField] public GameObject contentSlots;
            
        float contentSlotsInitialYPosition;
        private bool isOpen;

        public GameObject ContentSlots => contentSlots;

        public bool IsOpen => isOpen;

        private void Awake()
        {
            // The rest height is captured once, and both offsets are added to it, so targets do
            // not drift across repeated calls.
            contentSlotsInitialYPosition = contentSlots.transform.localPosition.y;
        }

        /// <summary>
        /// NaN overrides mean the serialized offsets are used. For example, with a rest height of
        /// 0, opening sets y to 0.5 and the lid to -70 degrees, and closing sets y to -0.5 and the
        /// lid to 0.
        /// </summary>
        public void OpenChest(bool state = true, bool immediate = false, bool force = false, Action onComplete = null, float overrideYOffsetOpen = float.NaN, float overrideYOffsetClose = float.NaN)
        {
            if (isOpen != state || force)
            {
                Vector3 targetRot;
                Vector3 targetPos = contentSlots.transform.localPosition;
                if (state)
                {
                    targetPos.y = contentSlotsInitialYPosition + (float.IsNaN(overrideYOffsetOpen) ? yOffsetOpen : overrideYOffsetOpen);
                    targetRot = new Vector3(openAngle, 0, 0);
                }
                else
                {
                    targetPos.y = contentSlotsInitialYPosition + (float.IsNaN(overrideYOffsetClose) ? yOffsetClose : overrideYOffsetClose);
                     targetRot = Vector3.zero;
                }

                if (immediate)
                {
                    chestCup.transform.localEulerAngles = targetRot;
                    contentSlots.transform.localPosition = targetPos;
                    onComplete?.Invoke();
                }
                else
                {
                    // onComplete follows the lid tween only; the slot move runs alongside it with
                    // the same one-second duration.
                    chestCup.transform.DOLocalRotate(targetRot, 1).OnComplete(() => onComplete?.Invoke());
                    contentSlots.transform.DOLocalMove(targetPos, 1);
                }

                // isOpen changes immediately, before any tween finishes.
                isOpen = state;
            }
        }
    }
}
