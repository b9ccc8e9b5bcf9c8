// Stand-in for UIEffect (Coffee.UIEffects): effect component and presets, kept as set; the tweener runs for its duration and reports completion.
using UnityEngine;
using UnityEngine.Events;

namespace Coffee.UIEffects
{
    public class UIEffectPreset : ScriptableObject
    {
    }

    public class UIEffect : MonoBehaviour
    {
        public UIEffectPreset Preset { get; private set; }

        public void LoadPreset(UIEffectPreset preset) => Preset = preset;

        public void Clear() => Preset = null;
    }

    public class UIEffectTweener : MonoBehaviour
    {
        [SerializeField] private float duration = 1f;
        public UnityEvent onComplete = new UnityEvent();
        private float time;

        public bool isTweening { get; private set; }

        /// <summary>Plays the effect forward (PlayReverse: backward) for the duration.</summary>
        public void PlayForward() => Play();

        public void PlayReverse() => Play();

        private void Play()
        {
            time = 0f;
            isTweening = true;
        }

        private void Update()
        {
            if (!isTweening) return;
            time += Time.deltaTime;
            if (time < duration) return;
            isTweening = false;
            onComplete.Invoke();
        }
    }
}
