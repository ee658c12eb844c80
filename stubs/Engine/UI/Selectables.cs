// Stand-in for Unity's UnityEngine.UI selectables and scroll views: Selectable (interactable, target graphic,
// state colours), Button, Toggle, Slider, Scrollbar, InputField and ScrollRect, holding their state; pointer input
// is not simulated, so their drag and pointer handlers only end what they hold.
using System.Runtime.CompilerServices;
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

    public class Button : Selectable { }

    public class Toggle : Selectable { }

    public class Slider : Selectable { }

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

        public void StopMovement() { }
    }
}
