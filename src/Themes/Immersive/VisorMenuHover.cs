/*
 * Keeps Hovered in step with pointer enter and exit and raises Changed only when the value flips;
 * Remove drops the listener, disables and destroys the component.
 */
using UnityEngine;
using UnityEngine.EventSystems;
namespace SYVADEX.Themes.Immersive
{
    /* Tracks whether the pointer is over a row and reports each change. */
    internal sealed class VisorMenuHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IVisorMenuChrome
    {
        internal bool Hovered { get; private set; }
        internal System.Action Changed;
        public void OnPointerEnter(PointerEventData eventData) { Set(true); }

        public void OnPointerExit(PointerEventData eventData) { Set(false); }

        /// <summary>
        /// Clears the flag without raising Changed, so a re-enabled row starts unhovered.
        /// </summary>
        private void OnDisable() { Hovered = false; }

        private void Set(bool hovered)
        {
            if (Hovered == hovered) return;
            Hovered = hovered;
            Changed?.Invoke();
        }

        void IVisorMenuChrome.Remove()
        {
            Changed = null;
            enabled = false;
            Object.Destroy(this);
        }
    }
}
