/*
 * Holds everything needed to compose prompts in one frame, and the cursor state enum.
 */
using System;
using System.Collections.Generic;
using TMPro;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

internal struct PromptCompositionInput
{
    internal HudSurfaceOwner Owner;
    internal string Cursor;
    /// <summary>
    /// External labels are read-only, while Raw is a plain array of the stock prompt labels.
    /// </summary>
    internal IReadOnlyList<TextMeshProUGUI> External;
    internal TextMeshProUGUI[] Raw;
    internal ControlTipProvenance Provenance;
    internal int Frame;
    internal Dictionary<string, string> Persistent;
    /// <summary>
    /// The player menu text comes from a callback, so it is only built when the callback is
    /// invoked.
    /// </summary>
    internal Func<string> PlayerMenu;
    internal IReadOnlyList<string> PostKeys;
    /// <summary>
    /// PostKeys is a list of keys, and PostBlocks maps each key to its lines.
    /// </summary>
    internal Dictionary<string, string[]> PostBlocks;
    internal bool SuppressWeaponPrompts;
    internal bool HideRawControlTips;
}

/// <summary>
/// The cursor is hidden, active or disabled.
/// </summary>
internal enum PromptCursorState
{
    Hidden,
    Active,
    Disabled
}
