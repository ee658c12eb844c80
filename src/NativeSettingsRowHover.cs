using UnityEngine;
using UnityEngine.EventSystems;

namespace SYVADEX
{
    // Tracks pointer hover over a HUD settings row: entering sets the panel's hovered row,
    // exiting clears it when it is still this row.
    internal sealed class NativeSettingsRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        NativeHudSettingsPanel _panel;
        NativeHudSettingsRow _row;

        /// <summary>
        /// Each call adds another component, so one target should be attached once.
        /// </summary>
        internal static void Attach(GameObject target, NativeHudSettingsPanel panel, NativeHudSettingsRow row)
        {
            NativeSettingsRowHover hover = target.AddComponent<NativeSettingsRowHover>();
            hover._panel = panel;
            hover._row = row;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_panel != null)
            {
                _panel.HoveredRow = _row;
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Clears only its own hover, so entering a neighbour before this exit fires keeps the
            // neighbour hovered.
            if (_panel != null && _panel.HoveredRow == _row)
            {
                _panel.HoveredRow = null;
            }
        }
    }
}
