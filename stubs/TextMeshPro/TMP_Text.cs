// Stand-in for TextMeshPro (TMPro): text components holding their text and font settings; preferred height estimated from the text, font size and rectangle width.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private float m_lineSpacing;
        [SerializeField] private bool m_enableAutoSizing;

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == value) return;
                m_text = value;
                TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
            }
        }

        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        /// <summary>Extra space between lines, in hundredths of the font size.</summary>
        public float lineSpacing { get => m_lineSpacing; set => m_lineSpacing = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }

        /// <summary>Height the text needs at the current font size, wrapped in the rectangle's width (a glyph is taken as half the font size wide).</summary>
        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int charsPerLine = width > 0f ? Math.Max(1, (int)(width / (m_fontSize * 0.5f))) : int.MaxValue;
                int lines = 0;
                foreach (var line in (m_text ?? "").Split('\n'))
                    lines += Math.Max(1, (line.Length + charsPerLine - 1) / charsPerLine);
                return lines * m_fontSize * (1.2f + m_lineSpacing / 100f);
            }
        }

        /// <summary>Unity regenerates the text mesh here; the stand-in's measures are computed on demand.</summary>
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>Events raised by text components; TEXT_CHANGED_EVENT receives the text component whose text changed.</summary>
    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }

    public class FastAction<A>
    {
        private readonly List<Action<A>> delegates = new List<Action<A>>();

        public void Add(Action<A> rhs) { if (!delegates.Contains(rhs)) delegates.Add(rhs); }
        public void Remove(Action<A> rhs) => delegates.Remove(rhs);
        public void Call(A a) { foreach (var d in delegates.ToArray()) d(a); }
    }
}
