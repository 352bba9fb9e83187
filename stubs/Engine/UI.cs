// Stand-in for Unity's events, event system and uGUI widgets. Widgets keep their settings; events are real
// listener lists the host can fire; the event system tracks the selected object and tells selectables when
// they gain or lose it. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        public abstract int GetListenerCount();
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke() { foreach (UnityAction call in m_calls.ToArray()) call(); }
        public override int GetListenerCount() => m_calls.Count;
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in m_calls.ToArray()) call(arg0); }
        public override int GetListenerCount() => m_calls.Count;
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>Selects an object (null for none); the old and new selectables hear of it.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            GameObject old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            // Only the first Selectable on each object hears of the change; Unity sends the
            // deselect and select events to every handler for them on the two objects.
            if (old != null) old.GetComponent<UI.Selectable>()?.OnDeselect(new BaseEventData());
            if (selected != null) selected.GetComponent<UI.Selectable>()?.OnSelect(new BaseEventData());
        }

        /// <summary>Host side: what a pointer does on a click: it enters the object, presses, selects what is
        /// selectable there (or nothing) and clicks. Each event goes to the nearest object up the hierarchy
        /// that handles it; entering reaches every handler up the hierarchy.</summary>
        public static void Click(GameObject target, PointerEventData.InputButton button)
        {
            var data = new PointerEventData { button = button };
            for (Transform t = target.transform; t != null; t = t.parent)
                foreach (IPointerEnterHandler h in t.gameObject.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(data);
            foreach (IPointerDownHandler h in Nearest<IPointerDownHandler>(target)) h.OnPointerDown(data);
            current?.SetSelectedGameObject(target.GetComponentInParent<UI.Selectable>()?.gameObject);
            foreach (IPointerClickHandler h in Nearest<IPointerClickHandler>(target)) h.OnPointerClick(data);
        }

        private static T[] Nearest<T>(GameObject target)
        {
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                T[] found = t.gameObject.GetComponents<T>();
                if (found.Length > 0) return found;
            }
            return new T[0];
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        /// <summary>
        /// Here every colour but the disabled one is white; Unity's default block has greyer
        /// highlighted, pressed, selected and disabled colours and also sets a colour multiplier
        /// and a fade duration.
        /// </summary>
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.grey };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable && isActiveAndEnabled) onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        private float m_value, m_min, m_max = 1f;
        // As in Unity, a new bound clamps the value and reports the change.
        public float minValue { get => m_min; set { m_min = value; this.value = m_value; } }
        public float maxValue { get => m_max; set { m_max = value; this.value = m_value; } }
        /// <summary>
        /// A plain setting here: turning it on does not round the current value until the value is
        /// next set, whereas Unity applies the value again, rounding it, as soon as this changes.
        /// </summary>
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get => m_value;
            set
            {
                float before = m_value;
                SetValueWithoutNotify(value);
                if (m_value != before) onValueChanged.Invoke(m_value);
            }
        }

        public void SetValueWithoutNotify(float input)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            m_value = wholeNumbers ? Mathf.Round(v) : v;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        public Direction direction { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public bool inertia { get; set; } = true;
        /// <summary>
        /// Starts at Unrestricted, the enum's first value; a new ScrollRect in Unity starts as
        /// Elastic.
        /// </summary>
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    }

    public class InputField : Selectable
    {
        /// <summary>
        /// Focus follows the selection at once here; Unity's InputField counts as focused only
        /// after the selected field has been activated for typing.
        /// </summary>
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }

    public class RectMask2D : UIBehaviour { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit { get; set; }
    }

    public class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
    }

    public class Outline : Shadow { }

    public static class DefaultControls
    {
        public struct Resources { }

        /// <summary>A slider with its Background, Fill and Handle images.</summary>
        public static GameObject CreateSlider(Resources resources)
        {
            // Unity's version also sizes and anchors these parts, gives the images sprites from
            // the resources and links the fill and handle rectangles to the slider; here only the
            // tree of objects and the handle as target graphic are set up.
            var root = new GameObject("Slider", typeof(RectTransform));
            var background = new GameObject("Background", typeof(RectTransform));
            background.transform.SetParent(root.transform, false);
            background.AddComponent<Image>();
            var area = new GameObject("Fill Area", typeof(RectTransform));
            area.transform.SetParent(root.transform, false);
            var fill = new GameObject("Fill", typeof(RectTransform));
            fill.transform.SetParent(area.transform, false);
            fill.AddComponent<Image>();
            var slideArea = new GameObject("Handle Slide Area", typeof(RectTransform));
            slideArea.transform.SetParent(root.transform, false);
            var handle = new GameObject("Handle", typeof(RectTransform));
            handle.transform.SetParent(slideArea.transform, false);
            Image handleImage = handle.AddComponent<Image>();
            Slider slider = root.AddComponent<Slider>();
            slider.targetGraphic = handleImage;
            return root;
        }
    }
}
