/*
 * Each LateUpdate, writes a description line for the settings page from the pointer-hovered row,
 * or else from the row whose control the EventSystem has selected. Hover comes from the panel's
 * HoveredRow, which OnDisable clears. A selected object is mapped to its row by scanning
 * Panel.Rows for a matching control object. NativeSettingsHelpGate skips rewrites while the same
 * row stays shown, and ownership changes mark the gate dirty so the next frame writes again.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SYVADEX
{
    // Per-setting description line under the HUD settings page list: shows the hovered row's
    // description, else the keyboard/gamepad-selected row's.
    internal sealed class NativeSettingsHelpLine : MonoBehaviour
    {
        internal NativeHudSettingsPanel Panel;
        internal TMP_Text Text;
        readonly NativeSettingsHelpGate _gate = new NativeSettingsHelpGate();
        GameObject _selected;
        NativeHudSettingsRow _selectedRow;
        Action _onOwnershipChanged;

        void OnEnable()
        {
            // Ownership changes refresh the line; the subscription lives as long as the object is enabled.
            if (_onOwnershipChanged == null)
            {
                // Created once and reused for both subscribing and unsubscribing across enable
                // cycles.
                _onOwnershipChanged = _gate.MarkDirty;
            }
            ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnership.OwnershipChanged += _onOwnershipChanged;
            // Forces a write on the first frame after enabling. This matters even when no row is
            // shown, because the reset gate already holds null and would otherwise skip it.
            _gate.MarkDirty();
        }

        void OnDisable()
        {
            if (_onOwnershipChanged != null)
            {
                ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnership.OwnershipChanged -= _onOwnershipChanged;
            }

            if (Panel != null)
            {
                Panel.HoveredRow = null;
            }

            _selected = null;
            _selectedRow = null;
            // Reset so the next open writes the line again.
            _gate.Reset();
            if (Text != null)
            {
                Text.text = string.Empty;
            }
        }

        void LateUpdate()
        {
            if (Panel == null || Text == null)
            {
                return;
            }

            EventSystem current = EventSystem.current;
            GameObject selectedObj = current != null ? current.currentSelectedGameObject : null;
            // The row lookup runs only when the selected object changes, not every frame.
            bool selectionChanged = !ReferenceEquals(selectedObj, _selected);
            if (selectionChanged)
            {
                _selected = selectedObj;
                _selectedRow = RowOf(selectedObj);
            }

            NativeHudSettingsRow row = Panel.HoveredRow;
            if (row == null || !row.Shown)
            {
                row = _selectedRow;
            }

            // A hidden selected row becomes null, so the line clears instead of describing a row
            // that cannot be seen.
            if (row != null && !row.Shown)
            {
                row = null;
            }

            if (!_gate.ShouldWrite(row))
            {
                return;
            }

            // A shown row with a null Description writes an empty string.
            Text.text = row != null ? row.Description ?? string.Empty : string.Empty;
        }

        NativeHudSettingsRow RowOf(GameObject selected)
        {
            if (selected == null)
            {
                return null;
            }

            foreach (NativeHudSettingsRow row in Panel.Rows)
            {
                // Only the row's control object counts as a match. Selecting any other child of
                // the row finds no row.
                if (row.Control != null && ReferenceEquals(row.Control.gameObject, selected))
                {
                    return row;
                }
            }

            return null;
        }
    }
}
