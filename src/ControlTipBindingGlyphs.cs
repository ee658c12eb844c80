using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Immersive;

namespace SYVADEX;

/// <summary>Rewrites vanilla control-tip text to the player's actual bindings.</summary>
///
/// <remarks>
/// <para>
/// Resolution is by ACTION, not key. We resolve each tip's token (inside "[]") to an
/// action's current BOUND key, which makes the glyph rebind-aware and input-scheme-aware.
/// </para>
/// </remarks>
internal static class ControlTipBindingGlyphs
{
    // Glyph slots, in this order: Discard, ActivateItem, ItemSecondaryUse, ItemTertiaryUse, PingScan
    private static readonly string[] ActionNames =
    {
        "Discard", "ActivateItem", "ItemSecondaryUse", "ItemTertiaryUse", "PingScan",
    };
    /// <summary>Cached display glyph (e.g. "LMB") for each action, or null if unresolvable.</summary>
    private static readonly string[] Glyphs = new string[ActionNames.Length];
    /// <summary>Cached raw device path (e.g. "&lt;Mouse&gt;/leftButton") for each action.</summary>
    private static readonly string[] Paths = new string[ActionNames.Length];
    /// <summary>
    /// The asset the glyphs were last resolved against. OnActionChange ignores rebinds from any
    /// other asset.
    /// </summary>
    private static InputActionAsset _asset;
    private static bool _usingController;
    private static bool _dirty;

    /// <summary>Size at which each cache is cleared before the next entry.</summary>
    private const int MaxCachedTips = 64;
    /// <summary>Rewritten tips, keyed by the original tip text.</summary>
    private static readonly Dictionary<string, string> PlainCache = new(MaxCachedTips);
    /// <summary>Per-row chip model; StringComparer.Ordinal avoids culture work on every redraw.</summary>
    private static readonly Dictionary<string, ControlTipRow> RowCache = new(MaxCachedTips, StringComparer.Ordinal);
    private static bool _initialized;

    /// <summary>True when the last refresh resolved glyphs against the gamepad scheme.</summary>
    internal static bool UsingController => _usingController;

    /// <summary>
    /// Idempotent, so handlers are never added twice. Setting _dirty makes the first Refresh
    /// resolve even when it is passed a null asset with the keyboard scheme, which otherwise counts
    /// as no change.
    /// </summary>
    internal static void Initialize() {
        if (_initialized) return;
        InputSystem.onActionChange += OnActionChange;
        InputSystem.onDeviceChange += OnDeviceChange;
        _initialized = true;
        _dirty = true;
    }

    /// <summary>
    /// Returns every field and cache to its starting state, so a later Initialize behaves like the
    /// first one.
    /// </summary>
    internal static void Shutdown() {
        if (_initialized) {
            InputSystem.onActionChange -= OnActionChange;
            InputSystem.onDeviceChange -= OnDeviceChange;
        }
        _initialized = false;
        _asset = null;
        _usingController = false;
        _dirty = false;
        for (int i = 0; i < Glyphs.Length; i++) { Glyphs[i] = null; Paths[i] = null; }
        PlainCache.Clear();
        RowCache.Clear();
    }

    /// <summary>
    /// Re-resolves the action -> glyph table against the current bindings. Call once per redraw;
    /// returns true when any glyph changed. A change of bound controls marks the table dirty,
    /// so a settings-menu rebind is picked up with no explicit plumbing.
    /// </summary>
    internal static bool Refresh(InputActionAsset actions, bool usingController) {
        // Switching between keyboard and gamepad counts like a new asset, because each scheme
        // resolves different bindings.
        bool assetChanged = _asset != actions || _usingController != usingController;
        if (!assetChanged && !_dirty) return false;
        _asset = actions;
        _usingController = usingController;
        _dirty = false;
        // A new asset or scheme reports a change and clears the caches even when every glyph
        // resolves the same.
        bool changed = assetChanged;
        for (int i = 0; i < Glyphs.Length; i++) {
            string glyph = Resolve(actions, ActionNames[i], usingController, out string path);
            // The path is compared as well as the glyph. The same display text on a different
            // device path still changes the device that Describe attaches to a row.
            if (!string.Equals(Glyphs[i], glyph, StringComparison.Ordinal)
                || !string.Equals(Paths[i], path, StringComparison.Ordinal)) {
                Glyphs[i] = glyph;
                Paths[i] = path;
                changed = true;
            }
        }
        // Glyph mapping changed: stale bindings in cached strings would persist until eviction.
        if (changed) {
            PlainCache.Clear();
            RowCache.Clear();
        }
        return changed;
    }

    /// <summary>Swaps the [token] for the bound glyph, memoised per tip string.</summary>
    internal static string Rewrite(string tip) {
        // Null and empty tips pass through uncached, because a Dictionary cannot take a null key.
        if (string.IsNullOrEmpty(tip)) return tip;
        if (PlainCache.TryGetValue(tip, out string cached)) return cached;
        string rewritten = ControlTipBindingPolicy.Rewrite(
            tip, Glyphs[0], Glyphs[1], Glyphs[2], Glyphs[3], Glyphs[4]);
        // At capacity the whole cache is dropped rather than evicting one entry, so it never holds
        // more than 64 tips.
        if (PlainCache.Count == MaxCachedTips) PlainCache.Clear();
        PlainCache[tip] = rewritten;
        return rewritten;
    }

    internal static ControlTipRow Describe(string line) {
        // Empty lines get a fresh row and are never cached, because null cannot be a key.
        if (string.IsNullOrEmpty(line)) return new ControlTipRow(line, null, null, false, _usingController, false);
        if (RowCache.TryGetValue(line, out ControlTipRow cached)) return cached;
        // Tags are stripped so the same tip in different markup shares one row.
        string plain = VisorContractText.StripTags(line);
        if (!RowCache.TryGetValue(plain, out ControlTipRow row)) {
            // The result is ignored. With no token the verb is the whole text and the token is
            // null.
            ControlTipBindingPolicy.TrySplit(plain, out string verb, out string token, out bool hold);
            string device = null;
            // The device is the path of the first slot whose glyph equals the token. A token that
            // is no current glyph gets a null device.
            for (int i = 0; token != null && device == null && i < Glyphs.Length; i++) {
                if (string.Equals(Glyphs[i], token, StringComparison.Ordinal)) device = Paths[i];
            }
            row = new ControlTipRow(verb, token, device, hold, _usingController, false);
            CacheRow(plain, row);
        }
        // The tagged form is cached too, so the next lookup hits at the first TryGetValue without
        // stripping again.
        if (!ReferenceEquals(plain, line)) CacheRow(line, row);
        return row;
    }

    private static void CacheRow(string text, ControlTipRow row) {
        // The cache is cleared before the insert, so the count never exceeds MaxCachedTips.
        if (RowCache.Count == MaxCachedTips) RowCache.Clear();
        RowCache[text] = row;
    }

    private static void OnActionChange(object source, InputActionChange change) {
        // Only a change of bound controls matters. Before the first Refresh there is no asset to
        // compare, and _dirty is already set by Initialize.
        if (change != InputActionChange.BoundControlsChanged || _asset == null) return;
        // An action with no map passes this check and marks the table dirty.
        if (source is InputAction a && a.actionMap != null && a.actionMap.asset != _asset) return;
        if (source is InputActionMap m && m.asset != _asset) return;
        if (source is InputActionAsset other && other != _asset) return;
        _dirty = true;
    }

    /// <summary>
    /// Any device event, of any kind, forces re-resolution on the next Refresh.
    /// </summary>
    private static void OnDeviceChange(InputDevice device, InputDeviceChange change) => _dirty = true;

    /// <summary>
    /// Returns the display name for the first direct binding on <paramref name="actionName" />'s
    /// action whose effective path lives on the right device class, falling back to a composite
    /// whose parts all live there.
    /// </summary>
    private static string Resolve(InputActionAsset actions, string actionName, bool usingController, out string path) {
        path = null;
        if (actions == null) return null;
        InputAction action = actions.FindAction(actionName, throwIfNotFound: false);
        if (action == null) return null;

        // Direct bindings are the common case.
        var bindings = action.bindings;
        for (int i = 0; i < bindings.Count; i++) {
            var binding = bindings[i];
            // Composites are skipped on this pass, so a direct binding wins even when a composite
            // is listed before it.
            if (binding.isComposite || binding.isPartOfComposite) continue;
            if (!IsDevicePath(binding.effectivePath, usingController)) continue;
            string display = action.GetBindingDisplayString(i);
            // A blank display string does not end the search; the next binding is tried.
            if (string.IsNullOrWhiteSpace(display)) continue;
            // Only direct bindings report a path. A composite result leaves the path null, so
            // Describe attaches no device to it.
            path = binding.effectivePath;
            return display;
        }

        // Otherwise take a composite whose parts all sit on the device class.
        for (int i = 0; i < bindings.Count; i++) {
            if (!bindings[i].isComposite) continue;
            // The parts follow their composite in the bindings list, up to the next entry that is
            // not a part.
            int end = i + 1;
            bool any = false, allDevice = true;
            while (end < bindings.Count && bindings[end].isPartOfComposite) {
                string part = bindings[end].effectivePath;
                // A part with an empty path disqualifies the whole composite.
                if (string.IsNullOrEmpty(part) || !IsDevicePath(part, usingController)) allDevice = false;
                any = true;
                end++;
            }
            // A composite with no parts is never chosen.
            if (any && allDevice) {
                string comp = action.GetBindingDisplayString(i);
                if (!string.IsNullOrWhiteSpace(comp)) return comp;
            }
            // Jumps past the parts; the loop's increment lands on the first binding after them.
            i = end - 1;
        }
        return null;
    }

    /// <summary>
    /// The device class is matched by a case-insensitive layout prefix. For example,
    /// "&lt;Keyboard&gt;/g" is keyboard and "&lt;Gamepad&gt;/buttonSouth" is gamepad. The prefixes
    /// without a closing "&gt;" also match layouts whose names start with them.
    /// </summary>
    private static bool IsDevicePath(string path, bool usingController) {
        if (string.IsNullOrEmpty(path)) return false;
        return usingController
            ? path.StartsWith("<Gamepad>", StringComparison.OrdinalIgnoreCase)
              || path.StartsWith("<XInputController", StringComparison.OrdinalIgnoreCase)
              || path.StartsWith("<DualShock", StringComparison.OrdinalIgnoreCase)
              || path.StartsWith("<DualSense", StringComparison.OrdinalIgnoreCase)
              || path.StartsWith("<SwitchProController", StringComparison.OrdinalIgnoreCase)
            : path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase)
              || path.StartsWith("<Mouse>", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Finds and rewrites vanilla control-tip tokens.</summary>
internal static class ControlTipBindingPolicy
{
    /// <summary>
    /// For example, "Drop : [G] (Hold)" gives label "Drop", token "G" and hold true. On failure the
    /// label is the whole tip, the token is null and hold is false.
    /// </summary>
    internal static bool TrySplit(string tip,
                                  out string label, out string token, out bool hold) {
        if (!TryFindToken(tip, out int start, out int end, out hold)) {
            label = tip;
            token = null;
            return false;
        }
        label = tip.Substring(0, LabelEnd(tip, start));
        token = tip.Substring(start + 1, end - start - 1);
        return true;
    }

    /// <summary>Swaps the [token] for the bound glyph, but only for a token the vanilla
    /// tips use; the token's slot decides which action's glyph replaces it.</summary>
    internal static string Rewrite(string tip,
                                   string discard, string activate, string secondary,
                                   string tertiary, string scan) {
        // A tip without a well-formed token is returned unchanged.
        if (!TryFindToken(tip, out int start, out int end, out _)) return tip;

        string glyph = null;
        // Scan's button is RMB, like item use, so the label is the only thing telling them
        // apart: otherwise the scan prompt would get the item-use glyph.
        if (Matches(tip, start, end, "RMB") && IsScanLabel(tip, start)) glyph = scan;
        else if (Matches(tip, start, end, "G") || Matches(tip, start, end, "B")) glyph = discard;
        else if (Matches(tip, start, end, "E") || Matches(tip, start, end, "D-pad up")) glyph = tertiary;
        else if (Matches(tip, start, end, "Q") || Matches(tip, start, end, "D-pad down")) glyph = secondary;
        else if (Matches(tip, start, end, "LMB") || Matches(tip, start, end, "RMB")
            || Matches(tip, start, end, "Y") || Matches(tip, start, end, "R-Trigger")) {
            glyph = activate;
        }

        // An unresolved glyph leaves the vanilla token in place.
        if (string.IsNullOrEmpty(glyph)) return tip;
        // When the bound glyph already fills the brackets, the original instance is returned
        // without allocating.
        if (glyph.Length == end - start - 1
            && string.Compare(tip, start + 1, glyph, 0, glyph.Length, StringComparison.Ordinal) == 0) {
            return tip;
        }
        // Only the bracket contents change; the label and any "(Hold)" suffix are kept.
        return tip.Substring(0, start) + "[" + glyph + "]" + tip.Substring(end + 1);
    }

    private static bool IsScanLabel(string tip, int tokenStart) {
        int labelEnd = LabelEnd(tip, tokenStart);
        const string scan = "Scan";
        // The label must be exactly "Scan", case-sensitive, after the trailing spaces and colons
        // are trimmed. For example, "Scan : [RMB]" qualifies.
        return labelEnd == scan.Length && string.Compare(tip, 0, scan, 0, scan.Length, StringComparison.Ordinal) == 0;
    }

    private static bool TryFindToken(string tip,
                                     out int tokenStart, out int tokenEnd, out bool hold) {
        tokenEnd = -1;
        hold = false;
        tokenStart = string.IsNullOrEmpty(tip) ? -1 : tip.LastIndexOf('[');
        if (tokenStart < 0) return false;
        // A token that is itself "[]" reads as "[[]]": widen to its outer brackets.
        if (tokenStart > 0 && tip[tokenStart - 1] == '[' && tokenStart + 1 < tip.Length && tip[tokenStart + 1] == ']') {
            tokenStart--;
        }
        // The token must follow a space or colon and hold the tip's only opening bracket.
        if ((tokenStart > 0 && tip[tokenStart - 1] != ' ' && tip[tokenStart - 1] != ':')
            || tip.IndexOf('[', 0, tokenStart) >= 0) {
            return false;
        }
        tokenEnd = tip.IndexOf(']', tokenStart + 1);
        if (tokenEnd == tokenStart + 1 && tokenEnd + 1 < tip.Length && tip[tokenEnd + 1] == ']') {
            tokenEnd++;
        }
        // Only spaces or "(Hold)" may follow the closing bracket; any other trailing text rejects
        // the tip.
        return tokenEnd >= 0 && HasOnlyHoldSuffix(tip, tokenEnd + 1, out hold);
    }

    private static int LabelEnd(string tip, int tokenStart) {
        int labelEnd = tokenStart;
        while (labelEnd > 0 && (tip[labelEnd - 1] == ' ' || tip[labelEnd - 1] == ':')) labelEnd--;
        return labelEnd;
    }

    private static bool HasOnlyHoldSuffix(string tip, int start, out bool hold) {
        while (start < tip.Length && tip[start] == ' ') start++;
        hold = false;
        if (start == tip.Length) return true;
        const string holdSuffix = "(Hold)";
        // "(Hold)" is matched case-insensitively and must end the tip exactly, so trailing spaces
        // after it reject the tip.
        hold = tip.Length - start == holdSuffix.Length
            && string.Compare(tip, start, holdSuffix, 0, holdSuffix.Length,
                StringComparison.OrdinalIgnoreCase) == 0;
        return hold;
    }

    private static bool Matches(string tip, int start, int end, string token) {
        // Tokens are matched case-sensitively and by exact length, so "rmb" or "RMB2" match
        // nothing.
        return end - start - 1 == token.Length
            && string.Compare(tip, start + 1, token, 0, token.Length,
                StringComparison.Ordinal) == 0;
    }
}
