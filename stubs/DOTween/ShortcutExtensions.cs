// Stand-in for DOTween (DG.Tweening): the DO... shortcuts on Unity objects that src/ calls.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        private static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

        private static Color Lerp(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration) =>
            new Tweener(target, duration, () => { var start = target.position; return t => target.position = Lerp(start, endValue, t); });

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration) =>
            new Tweener(target, duration, () => { var start = target.localPosition; return t => target.localPosition = Lerp(start, endValue, t); });

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            new Tweener(target, duration, () => { var start = target.localScale; return t => target.localScale = Lerp(start, endValue, t); });

        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration) =>
            new Tweener(target, duration, () => { var start = target.rotation; var end = Quaternion.Euler(endValue); return t => target.rotation = Quaternion.Slerp(start, end, t); });

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration) =>
            target.DOLocalRotateQuaternion(Quaternion.Euler(endValue), duration);

        public static Tweener DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration) =>
            new Tweener(target, duration, () => { var start = target.localRotation; return t => target.localRotation = Quaternion.Slerp(start, endValue, t); });

        /// <summary>Turns the transform to face towards; AxisConstraint.Y turns it about the Y axis only.</summary>
        public static Tweener DOLookAt(this Transform target, Vector3 towards, float duration, AxisConstraint axisConstraint = AxisConstraint.None) =>
            new Tweener(target, duration, () =>
            {
                var start = target.rotation;
                var direction = towards - target.position;
                if (axisConstraint == AxisConstraint.Y) direction.y = 0f;
                var end = direction == Vector3.zero ? start : Quaternion.LookRotation(direction);
                return t => target.rotation = Quaternion.Slerp(start, end, t);
            });

        /// <summary>Shakes the scale around its start value (vibrato oscillations, damped, negative swings scaled by elasticity) and returns to it.</summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f) =>
            new Tweener(target, duration, () =>
            {
                var start = target.localScale;
                return t =>
                {
                    // Here vibrato counts whole sine cycles over the whole tween, whatever its
                    // duration: vibrato 10 gives 10 cycles in 0.2 s and in 2 s alike. DOTween
                    // differs: its number of vibrations grows with the duration.
                    var wave = MathF.Sin(t * vibrato * 2f * MathF.PI);
                    if (wave < 0f) wave *= elasticity;
                    target.localScale = start + punch * (wave * (1f - t));
                };
            }).SetEase(Ease.Linear);

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        public static Tweener DOFade(this Graphic target, float endValue, float duration) =>
            new Tweener(target, duration, () =>
            {
                var start = target.color.a;
                return t => { var c = target.color; c.a = start + (endValue - start) * t; target.color = c; };
            });

        public static Tweener DOColor(this Graphic target, Color endValue, float duration) =>
            new Tweener(target, duration, () => { var start = target.color; return t => target.color = Lerp(start, endValue, t); });

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration) =>
            new Tweener(target, duration, () => { var start = target.alpha; return t => target.alpha = start + (endValue - start) * t; });

        /// <summary>Types the text in, character by character.</summary>
        public static Tweener DOText(this TMP_Text target, string endValue, float duration) =>
            new Tweener(target, duration, () => t => target.text = endValue.Substring(0, (int)MathF.Round(endValue.Length * t))).SetEase(Ease.Linear);
    }
}
