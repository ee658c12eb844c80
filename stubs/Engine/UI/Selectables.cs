// Stand-in for Unity's UnityEngine.UI selectables and scroll views: Selectable (interactable, target graphic,
// state colours), Button, Toggle, Slider, Scrollbar, InputField and ScrollRect, holding their state; pointer input
// is not simulated, so their drag and pointer handlers only end what they hold.
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        /// <summary>
        /// Nothing here tints targetGraphic with these colours; Unity's Selectable cross-fades it
        /// to the current state's colour.
        /// </summary>
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f),
            fadeDuration = 0.1f,
        };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool _isOn;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set { if (_isOn == value) return; SetIsOnWithoutNotify(value); onValueChanged.Invoke(value); }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            _isOn = value;
            // The alpha is set at once; Unity's Toggle fades it over 0.1 s unless its transition
            // is None.
            if (graphic != null) graphic.canvasRenderer.SetAlpha(value ? 1f : 0f);
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        float _value;
        /// <summary>
        /// Changing either bound does not re-clamp value or move the fill and handle, as Unity's
        /// Slider does.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get => _value;
            set { float old = _value; SetValueWithoutNotify(value); if (_value != old) onValueChanged.Invoke(_value); }
        }

        /// <summary>Clamps the value and moves the fill's right edge and the handle to it.</summary>
        public void SetValueWithoutNotify(float input)
        {
            _value = Mathf.Clamp(input, minValue, maxValue);
            float t = maxValue > minValue ? (_value - minValue) / (maxValue - minValue) : 0f;
            if (fillRect != null) fillRect.anchorMax = new Vector2(t, fillRect.anchorMax.y);
            if (handleRect != null)
            {
                handleRect.anchorMin = new Vector2(t, handleRect.anchorMin.y);
                handleRect.anchorMax = new Vector2(t, handleRect.anchorMax.y);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnDrag(PointerEventData eventData) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPointerUp(PointerEventData eventData) { }
    }

    public class InputField : Selectable { }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnBeginDrag(PointerEventData eventData) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnDrag(PointerEventData eventData) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEndDrag(PointerEventData eventData) { }

        /// <summary>
        /// Does nothing; Unity's ScrollRect zeroes its scroll velocity.
        /// </summary>
        public void StopMovement() { }
    }
}
