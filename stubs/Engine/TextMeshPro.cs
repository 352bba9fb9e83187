// Stand-in for TextMeshPro: text components that keep their text and settings, and an input field whose
// focus follows the event system's selection.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public float lineSpacing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SelectionEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        private string m_text = "";
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        /// <summary>
        /// Focus follows the event system's selection at once here; in TextMeshPro, isFocused turns
        /// true only after the selected field has been activated for typing.
        /// </summary>
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        public string text
        {
            get => m_text;
            set
            {
                string before = m_text;
                SetTextWithoutNotify(value);
                if (m_text != before) onValueChanged.Invoke(m_text);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            m_text = input ?? "";
            if (characterLimit > 0 && m_text.Length > characterLimit) m_text = m_text.Substring(0, characterLimit);
            if (textComponent != null) textComponent.text = m_text;
        }

        public override void OnSelect(BaseEventData eventData) => onSelect.Invoke(m_text);

        public override void OnDeselect(BaseEventData eventData)
        {
            onEndEdit.Invoke(m_text);
            onDeselect.Invoke(m_text);
        }
    }
}
