/*
 * Apply captures an element root once. It records each direct child Image that contains neither
 * the log nor the field, along with that Image's enabled state, and takes the field's CanvasGroup,
 * adding one if the field has none. Hiding disables those Images and sets the group's alpha to 0.
 * Showing restores the recorded enabled states and the original alpha, or 1 for an added group. A
 * different root or field releases the old capture first, and Release shows everything again and
 * destroys only a group it added.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SYVADEX;

/// <summary>
/// The plateless Chat treatment over stock's own renderer: the plate Images are disabled and
/// restored, and the input field's CanvasGroup hides or shows the field.
/// </summary>
internal sealed class ChatStockMinimal
{
    private Transform _root;
    private TMP_InputField _field;
    private CanvasGroup _fieldGroup;
    private bool _fieldGroupAdded;
    private float _fieldAlpha;
    private bool _captured;

    private readonly List<Image> _plates = new(2);
    private readonly List<bool> _platesEnabled = new(2);

    // -1 until the first Hide or Show for this capture.
    private int _hidden = -1;

    internal bool Captured => _captured;

    internal void Apply(Transform elementRoot, TMP_Text log, TMP_InputField field, bool hidden)
    {
        // A new root or field gets its plates restored and is recaptured from scratch.
        if (_captured && (!ReferenceEquals(_root, elementRoot) || !ReferenceEquals(_field, field)))
            Release();

        if (!_captured)
        {
            // With no root, nothing is captured and neither Hide nor Show runs.
            if (elementRoot == null) return;
            Capture(elementRoot, log, field);
        }

        // Show runs on the first call after a capture (_hidden is -1) and after a Hide, but is
        // skipped while already shown.
        if (hidden) Hide();
        else if (_hidden != 0) Show();
    }

    internal void Release()
    {
        if (!_captured) return;
        // Show must run before the lists are cleared, so the Images and the alpha get their
        // recorded values back.
        Show();
        var group = _fieldGroup;
        if (_fieldGroupAdded && group != null) Object.DestroyImmediate(group);
        _plates.Clear();
        _platesEnabled.Clear();
        _root = null;
        _field = null;
        _fieldGroup = null;
        _fieldGroupAdded = false;
        _captured = false;
        _hidden = -1;
    }

    private void Capture(Transform root, TMP_Text log, TMP_InputField field)
    {
        _captured = true;
        _root = root;
        _field = field;

        // Children holding the log or the field keep their Images.
        var logTransform = log != null ? log.transform : null;
        var fieldTransform = field != null ? field.transform : null;
        for (int i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            var image = child.GetComponent<Image>();
            if (image == null) continue;
            // IsChildOf is also true for the child itself, so an Image on the log's or field's own
            // transform is kept too.
            if (logTransform != null && logTransform.IsChildOf(child)) continue;
            if (fieldTransform != null && fieldTransform.IsChildOf(child)) continue;
            _plates.Add(image);
            _platesEnabled.Add(image.enabled);
        }

        if (field == null) return;
        _fieldGroup = field.GetComponent<CanvasGroup>();
        // _fieldAlpha is read only from an existing group; an added group is shown at alpha 1
        // instead.
        _fieldGroupAdded = _fieldGroup == null;
        if (_fieldGroupAdded)
        {
            _fieldGroup = field.gameObject.AddComponent<CanvasGroup>();
        }
        else
        {
            _fieldAlpha = _fieldGroup.alpha;
        }
    }

    private void Hide()
    {
        _hidden = 1;
        for (int i = 0; i < _plates.Count; i++)
        {
            var image = _plates[i];
            if (image != null && image.enabled) image.enabled = false;
        }
        if (_fieldGroup != null && _fieldGroup.alpha != 0f) _fieldGroup.alpha = 0f;
    }

    private void Show()
    {
        _hidden = 0;
        for (int i = 0; i < _plates.Count; i++)
        {
            var image = _plates[i];
            bool enabled = _platesEnabled[i];
            if (image != null && image.enabled != enabled) image.enabled = enabled;
        }
        float alpha = _fieldGroupAdded ? 1f : _fieldAlpha;
        if (_fieldGroup != null && _fieldGroup.alpha != alpha) _fieldGroup.alpha = alpha;
    }
}
