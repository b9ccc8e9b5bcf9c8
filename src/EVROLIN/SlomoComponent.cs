using System.Collections.Generic;
using AnimationFsm;
using UnityEngine;

namespace EVROLIN
{
    /// <summary>A slow motion request: a time scale that moves toward its target, ignored while the character is in one of its macro states.</summary>
    public class SlomoId
    {
        public readonly MacroStateFlags ignoredMacroStates;
        public float timeScale = 1f;
        public float targetTimeScale = 1f;
        public float blendSpeed;

        public SlomoId(MacroStateFlags ignoredMacroStates)
        {
            this.ignoredMacroStates = ignoredMacroStates;
        }
    }

    /// <summary>Local time of a character: the product of its slow motion requests.</summary>
    public class SlomoComponent : MonoBehaviour
    {
        private readonly List<SlomoId> slomoIds = new List<SlomoId>();
        private AnimationStateMachineControllerBase fsmController;
        private float timeScale = 1f;

        /// <summary>
        /// Uses the scale from the last Update or SetSlomo: requests at 0.5 and 0.4 give 0.2, so
        /// 0.02 s of frame time becomes 0.004 s.
        /// </summary>
        public float LocalDeltaTime => Time.deltaTime * timeScale;

        private void Awake()
        {
            fsmController = GetComponentInChildren<AnimationStateMachineControllerBase>();
        }

        public SlomoId CreateSlomoId(MacroStateFlags ignoredMacroStates)
        {
            var slomoId = new SlomoId(ignoredMacroStates);
            // Ids are never removed; one set back to 1 is neutral.
            slomoIds.Add(slomoId);
            return slomoId;
        }

        /// <summary>Sets the time scale wanted by the id; blendSpeed is in scale per second, 0 applies it at once.</summary>
        public void SetSlomo(SlomoId slomoId, float targetTimeScale, float blendSpeed)
        {
            slomoId.targetTimeScale = targetTimeScale;
            slomoId.blendSpeed = blendSpeed;
            if (blendSpeed <= 0)
            {
                slomoId.timeScale = targetTimeScale;
            }
            UpdateTimeScale();
        }

        private void Update()
        {
            foreach (var slomoId in slomoIds)
            {
                if (slomoId.blendSpeed > 0)
                {
                    // Clamp moves at most one step toward the target without passing it: from 1
                    // toward 0.2 with blendSpeed 2 and 0.1 s, it reaches 0.8. Unscaled deltaTime
                    // keeps the blend from slowing itself.
                    var step = slomoId.blendSpeed * Time.deltaTime;
                    slomoId.timeScale = Mathf.Clamp(slomoId.targetTimeScale, slomoId.timeScale - step, slomoId.timeScale + step);
                }
            }
            UpdateTimeScale();
        }

        private void UpdateTimeScale()
        {
            var macroStateFlags = MacroStateFlags.None;
            if (fsmController != null && fsmController.StateMachine?.CurrentState != null)
            {
                macroStateFlags = AnimationStateMachineControllerBase.ConvertMacroStateToFlags(fsmController.GetCurrentMacroState());
            }

            timeScale = 1f;
            foreach (var slomoId in slomoIds)
            {
                // A request ignoring the current macro state counts as 1; with no current state
                // none is ignored.
                if ((slomoId.ignoredMacroStates & macroStateFlags) == 0)
                {
                    timeScale *= slomoId.timeScale;
                }
            }
        }
    }
}
