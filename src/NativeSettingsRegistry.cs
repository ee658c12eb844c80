using System;
using System.Collections.Generic;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>Display order for ZENRIRIX's native LethalSettings pages. Unlisted pages rank as -1.</summary>
internal static class NativeSettingsPageOrder
{
    internal const string Theme = "Theme";
    internal const string Elements = "Elements";
    internal const string IdleFade = "Idle Fade";
    internal const string HideHud = "Hide HUD";
    internal const string VisorAndDamage = "Visor and damage";
    internal const string Scan = "Scan";
    internal const string Contracts = "Contracts";

    /// <summary>The owned sections, in display order.</summary>
    private static readonly string[] Sections =
    {
        Theme, Elements, IdleFade, HideHud, VisorAndDamage, Scan, Contracts
    };

    /// <summary>The setting ids of each owned section, in display order.</summary>
    private static readonly string[][] Rows =
    {
        new[] { "zenririx.ui.hud-theme", "zenririx.ui.color-preset", "zenririx.ui.hud-scale", "zenririx.ui.hud-opacity", "zenririx.ui.immersive-light" },
        new[]
        {
            "zenririx.ui.compass",
            "zenririx.ui.clock-outside",
            "zenririx.ui.clock-inside-facility",
            "zenririx.ui.clock-format",
            "zenririx.ui.control-tips",
            "zenririx.ui.tooltip-type",
            "zenririx.ui.planet-information",
            "zenririx.ui.weight-unit",
            "zenririx.ui.pickup-scan-feedback",
            "zenririx.ui.crosshair",
            "zenririx.ui.reticle-style"
        },
        new[]
        {
            "zenririx.ui.fade-hud-when-idle",
            "zenririx.ui.idle-delay",
            "zenririx.ui.resting-opacity",
            "zenririx.ui.vitals-idle",
            "zenririx.ui.hide-hotbar-when-idle",
            "zenririx.ui.compass-idle",
            "zenririx.ui.control-tips-idle",
            "zenririx.ui.chat-idle",
            "zenririx.ui.chat-idle-opacity"
        },
        new[] { "zenririx.ui.hide-hud-at-stations", "zenririx.ui.hide-hud-transit-and-report", "zenririx.takeover.hide-hud", "zenririx.ui.hide-hud-key" },
        new[]
        {
            "zenririx.ui.show-visor",
            "zenririx.ui.helmet-immersion",
            "zenririx.ui.glass-depth",
            "zenririx.ui.visor-fog-strength",
            "zenririx.ui.danger-feedback",
            "zenririx.ui.low-health-threshold",
            "zenririx.ui.insanity-hud-dropout"
        },
        new[] { "zenririx.ui.scan-sweep-reveal", "zenririx.ui.scan-show-distance", "zenririx.ui.scan-threat-tags", "zenririx.ui.scan-pin-on-hold" },
        new[] { "zenririx.contracted.contract-card", "zenririx.contracted.card-style" }
    };

    /// <summary>The position of the section in the display order, or -1 when it is not an owned section.</summary>
    internal static int SectionRank(string section)
    {
        // The section is trimmed and matched ignoring case, so " theme " ranks 0; a null section
        // matches nothing and ranks -1.
        for (int i = 0; i < Sections.Length; i++)
            if (string.Equals(Sections[i], section?.Trim(), StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>The position of the setting within its section, or -1 when either is unknown.</summary>
    internal static int RowRank(string section, string id)
    {
        int sectionRank = SectionRank(section);
        if (sectionRank < 0 || id == null)
            return -1;
        // Rows is indexed by section rank, so Sections and Rows must keep the same length and
        // order. A new section needs its row array at the same position.
        string[] rows = Rows[sectionRank];
        for (int i = 0; i < rows.Length; i++)
            if (string.Equals(rows[i], id, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>The id's prefix before its last dot, the id itself when it has none, or empty for null.</summary>
    internal static string Owner(string id)
    {
        if (id == null)
            return string.Empty;
        int dot = id.LastIndexOf('.');
        // A dot at position 0 keeps the whole id: "zenririx.ui.compass" gives "zenririx.ui", but
        // ".compass" stays ".compass".
        if (dot <= 0)
            return id;
        return id.Substring(0, dot);
    }

    /// <summary>Case-insensitive comparison, broken by ordinal comparison when the names differ only in case.</summary>
    internal static int CompareNames(string a, string b)
    {
        int result = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        // Names that are equal apart from case are ordered ordinally, so distinct strings never
        // compare as 0. "Scan" sorts before "scan" because 'S' is 83 and 's' is 115.
        if (result == 0)
            return string.CompareOrdinal(a, b);
        return result;
    }
}

/// <summary>
/// One ordered sequence of native HUD settings. Values are staged per entry, previewed while staged, and committed on Save.
/// </summary>
public sealed class NativeSettingsRegistry : IHudSettingsHost
{
    public const string CapabilityId = "zenririx.ui.hud-settings";
    public const string ThemeId = "zenririx.ui.hud-theme";
    public const string PresetId = "zenririx.ui.color-preset";

    /// <summary>
    /// Ids that differ only in case are the same key, so Register treats them as duplicates.
    /// </summary>
    private readonly Dictionary<string, Entry> _byId = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Entry> _entries = new();
    private readonly HashSet<string> _warnedDuplicates = new(StringComparer.OrdinalIgnoreCase);
    private readonly Action<string> _warning;
    private bool _opened;

    /// <summary>The HUD themes offered, as a snapshot taken when ThemeId's row is created. Index N of the row's options is this list's element N.</summary>
    private IReadOnlyList<HudTheme> _themes;

    /// <summary>Builds ThemeId's row from its snapshot; nulled by Shutdown.</summary>
    private Func<IReadOnlyList<HudTheme>, HudSettingsDropdown> _buildThemeRow;

    /// <summary>
    /// This list is built on the first VR read and then shared by every registry. Returning the
    /// same instance lets OnThemePackagesChanged see that the list is unchanged.
    /// </summary>
    private static IReadOnlyList<HudTheme> _vrThemeChoices;

    /// <summary>The themes the row currently offers: every available theme outside VR, and two fixed ones inside it.</summary>
    private static IReadOnlyList<HudTheme> ThemeChoices => !LcvrSession.InVr
        ? HudThemePackages.Available
        : _vrThemeChoices ??= Array.AsReadOnly(new[] { HudTheme.Vanilla, HudTheme.Hairline });

    public NativeSettingsRegistry(Action<string> warning = null)
    {
        _warning = warning;
    }

    public event Action Registered;

    /// <summary>Raised with ThemeId after the theme row was rebuilt for a changed set of themes.</summary>
    internal event Action<string> Replaced;

    public int Count => _entries.Count;

    public string SectionAt(int index) => _entries[index].Section;

    /// <summary>The control of an entry by position.</summary>
    public HudSettingsControl ControlAt(int index) => _entries[index].Control;

    /// <summary>
    /// A top-level row with no gates; the takeover flag comes from the control itself.
    /// </summary>
    public bool Register(string section, HudSettingsControl control) =>
        Register(section, control, null, null, null, ControlYieldsToImmersive(control), null);

    /// <summary>Whether the control carries the takeover flag; false when the member is missing.</summary>
    private static bool ControlYieldsToImmersive(HudSettingsControl control)
    {
        if (control == null)
            return false;
        try
        {
            // For a control type without YieldsToImmersive, the missing-member exception is thrown
            // when the reading method is compiled, so the read lives in its own method.
            return ReadYieldsToImmersive(control);
        }
        catch (MissingMemberException)
        {
            return false;
        }
    }

    /// <summary>
    /// NoInlining keeps that compile failure at this call, inside the caller's try. If the read
    /// were inlined, the caller itself would fail to compile and the catch would never run.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool ReadYieldsToImmersive(HudSettingsControl control) => control.YieldsToImmersive;

    /// <summary>
    /// Registers a setting, optionally controlled by the toggle `parentId`: inactive until that switch is on, at any depth.
    /// `shownOutsideThemes` keeps the row visible where the theme list would hide it.
    /// </summary>
    internal bool Register(string section, HudSettingsControl control, string parentId = null,
        Func<bool> available = null, Func<bool> shownOutsideThemes = null, bool yieldsToImmersive = false,
        Func<bool> editable = null)
    {
        // A blank section or a null control is refused without a warning.
        if (string.IsNullOrWhiteSpace(section) || control == null) return false;

        // The first registration wins. The warning is issued once per id, however many repeats
        // follow.
        if (_byId.ContainsKey(control.Id))
        {
            if (_warnedDuplicates.Add(control.Id))
                _warning?.Invoke($"HUD setting '{control.Id}' was registered more than once; keeping the first registration.");
            return false;
        }

        Entry parent = null;
        if (parentId != null)
        {
            // A master must already be registered and must be a toggle. Because parents always
            // exist first, chains cannot loop, and Depth is the master's depth plus one.
            if (!_byId.TryGetValue(parentId, out parent) || parent.Control.Kind != HudSettingsControlKind.Toggle)
            {
                _warning?.Invoke($"HUD setting '{control.Id}' names '{parentId}' as its master, which is not a registered toggle; the row was not added.");
                return false;
            }
        }

        var entry = new Entry
        {
            Section = section.Trim(),
            Control = control,
            Parent = parent,
            Depth = parent == null ? 0 : parent.Depth + 1,
            Available = available,
            ShownOutsideThemes = shownOutsideThemes,
            YieldsToImmersive = yieldsToImmersive,
            Editable = editable
        };
        _entries.Add(entry);
        _byId.Add(control.Id, entry);
        // Once the menu has been opened, a late row reads its committed value now; otherwise it
        // would show zero or false until the next Open.
        if (_opened)
            Read(entry);
        Registered?.Invoke();
        return true;
    }

    /// <summary>
    /// Installs ThemeId's row from a snapshot of the current theme choices. The snapshot is restored if registration is refused.
    /// </summary>
    internal bool RegisterThemeRow(string section, Func<IReadOnlyList<HudTheme>, HudSettingsDropdown> build)
    {
        // A second call returns false while a builder is installed.
        if (_buildThemeRow != null || build == null) return false;

        // The snapshot is set before registering so reading the new row indexes into it.
        var priorThemes = _themes;
        var themes      = ThemeChoices;
        _themes = themes;
        if (!Register(section, build(themes)))
        {
            // On refusal the prior snapshot comes back, so an already registered theme row keeps
            // indexing the list it was built over.
            _themes = priorThemes;
            return false;
        }
        _buildThemeRow = build;
        // The subscription is added only after success, so a refused row never receives package
        // changes.
        HudThemePackages.Changed += OnThemePackagesChanged;
        return true;
    }

    /// <summary>Detaches the package subscription.</summary>
    internal void Shutdown()
    {
        // Does nothing when no theme row was installed, or after an earlier Shutdown.
        if (_buildThemeRow == null)
            return;
        HudThemePackages.Changed -= OnThemePackagesChanged;
        _buildThemeRow = null;
    }

    /// <summary>
    /// Where `theme` stands in the snapshot, or -1.
    /// </summary>
    internal static int IndexOfTheme(IReadOnlyList<HudTheme> themes, HudTheme theme)
    {
        // Matches by equality against the list as given; -1 when the theme is absent.
        for (int i = 0; i < themes.Count; i++)
            if (themes[i] == theme) return i;
        return -1;
    }

    public void Open()
    {
        // Previews are reverted before Read, because Read clears Previewed and the revert would
        // otherwise be skipped.
        foreach (Entry entry in _entries)
        {
            RestorePreview(entry);
            Read(entry);
        }
        // This is set after the loop, so Register reads late rows only once the menu has been
        // opened at least once.
        _opened = true;
    }

    public bool SetDropdown(string id, int value)
    {
        // Rows that are hidden, gated or under an off master refuse the change and return false
        // without staging.
        if (!TryGet(id, HudSettingsControlKind.Dropdown, out Entry entry) || !IsActive(id)) return false;
        var dropdown = (HudSettingsDropdown)entry.Control;
        // The index must address an option; -1 and Options.Count are refused.
        if (value < 0 || value >= dropdown.Options.Count) return false;

        entry.Dropdown = value;
        entry.Changed = true;
        if (dropdown.Preview != null)
        {
            dropdown.Preview(value);
            entry.Previewed = true;
        }
        return true;
    }

    public bool SetToggle(string id, bool value)
    {
        if (!TryGet(id, HudSettingsControlKind.Toggle, out Entry entry) || !IsActive(id)) return false;

        entry.Toggle = value;
        entry.Changed = true;
        var toggle = (HudSettingsToggle)entry.Control;
        if (toggle.Preview != null)
        {
            toggle.Preview(value);
            entry.Previewed = true;
        }
        return true;
    }

    public bool SetSlider(string id, float value)
    {
        if (!TryGet(id, HudSettingsControlKind.Slider, out Entry entry) || !IsActive(id)) return false;
        // NaN is rejected here because every comparison with it is false, so it would pass the
        // range check below.
        if (float.IsNaN(value) || float.IsInfinity(value)) return false;

        var slider = (HudSettingsSlider)entry.Control;
        if (value < slider.Min || value > slider.Max) return false;
        // Values snap to Min plus a whole number of steps, rounding half to even, and are clamped
        // to Max. With Min 0, Max 1 and Step 0.6, 0.95 becomes round(1.58) = 2 steps, 1.2, clamped
        // to 1. A Step of 0 or below keeps the value as given.
        if (slider.Step > 0f)
            value = Math.Min(slider.Max, slider.Min + (float)Math.Round((value - slider.Min) / slider.Step) * slider.Step);

        entry.Slider = value;
        entry.Changed = true;
        if (slider.Preview != null)
        {
            slider.Preview(value);
            entry.Previewed = true;
        }
        return true;
    }

    /// <summary>
    /// Unlike the setters, the getters throw ArgumentException for an unknown id or the wrong kind.
    /// </summary>
    public int GetDropdown(string id) => Required(id, HudSettingsControlKind.Dropdown).Dropdown;

    public bool GetToggle(string id) => Required(id, HudSettingsControlKind.Toggle).Toggle;

    public float GetSlider(string id) => Required(id, HudSettingsControlKind.Slider).Slider;

    public bool IsVisible(string id) => id != null && _byId.TryGetValue(id, out Entry entry) && IsVisible(entry, StagedTheme());

    /// <summary>Visible, its own gate passes, and every master above it is on: what the page enables.</summary>
    internal bool IsActive(string id)
    {
        if (id == null || !_byId.TryGetValue(id, out Entry entry) || !IsVisible(entry, StagedTheme())) return false;
        // Masters are judged by their staged value, so switching a master off disables its rows
        // before Save.
        for (Entry above = entry.Parent; above != null; above = above.Parent)
            if (!above.Toggle)
                return false;
        return entry.Editable == null || entry.Editable();
    }

    /// <summary>How many masters stand above the setting, or -1 for an unknown id.</summary>
    internal int Depth(string id) => id != null && _byId.TryGetValue(id, out Entry entry) ? entry.Depth : -1;

    /// <summary>The id of the switch governing this setting, or null for a top-level row or an unknown id.</summary>
    internal string ParentId(string id) => id != null && _byId.TryGetValue(id, out Entry entry) && entry.Parent != null ? entry.Parent.Control.Id : null;

    /// <summary>
    /// Every condition a row needs to appear: for it and each master above it, shown for the staged theme (or shown outside the themes)
    /// and available.
    /// </summary>
    private static bool IsVisible(Entry entry, HudTheme stagedTheme)
    {
        // A row is hidden when its theme list rejects the staged theme or the immersive frame
        // takes over, unless ShownOutsideThemes returns true. It is always hidden when Available
        // returns false. Walking up the parents makes a hidden master hide every row under it.
        for (Entry above = entry; above != null; above = above.Parent)
            if ((!ShowsFor(above.Control.VisibleForThemes, stagedTheme) || FrameTakesOver(above, stagedTheme)) &&
                (above.ShownOutsideThemes == null || !above.ShownOutsideThemes()) || above.Available != null && !above.Available())
                return false;
        return true;
    }

    /// <summary>
    /// Whether the allow-list admits the staged theme; a null list admits every theme. The external bridge is also admitted by a Terminal entry.
    /// </summary>
    private static bool ShowsFor(IReadOnlyList<HudTheme> themes, HudTheme stagedTheme)
    {
        if (themes == null) return true;
        for (int i = 0; i < themes.Count; i++)
            if (themes[i] == stagedTheme
                || stagedTheme == HudTheme.Immersive && themes[i] == HudTheme.Vanilla)
                return true;
        return false;
    }

    /// <summary>
    /// Whether the row steps aside because the immersive frame takes over for the staged theme.
    /// </summary>
    private static bool FrameTakesOver(Entry row, HudTheme stagedTheme)
        => row.YieldsToImmersive && stagedTheme == HudTheme.Immersive && NativeSettingsAvailability.ImmersiveOffReason() == null;

    public void Save()
    {
        // The visor toggles are staged before the commit loop so they are saved in the same pass.
        // This happens only when the staged theme is the external bridge, the committed one is
        // not, and a visor toggle would stay off.
        if (ConfirmTurnsOnVisor())
        {
            StageOn("zenririx.ui.show-visor");
            StageOn("zenririx.ui.helmet-immersion");
        }

        foreach (Entry entry in _entries)
        {
            // Untouched rows are not committed, so their configuration is left as it is.
            if (!entry.Changed)
                continue;
            switch (entry.Control)
            {
                case HudSettingsDropdown dropdown:
                    dropdown.Commit(entry.Dropdown);
                    break;
                case HudSettingsToggle toggle:
                    toggle.Commit(entry.Toggle);
                    break;
                case HudSettingsSlider slider:
                    slider.Commit(entry.Slider);
                    break;
            }
        }

        // Rebind the staged values from the committed configuration.
        Open();
    }

    /// <summary>
    /// Reverts every preview to its committed value and drops all staged changes.
    /// </summary>
    public void Discard() => Open();

    /// <summary>Whether confirming this menu switches to the immersive theme while the visor settings are still off.</summary>
    internal bool ConfirmTurnsOnVisor()
        => _byId.TryGetValue(ThemeId, out Entry theme) && theme.Changed
           && StagedTheme() == HudTheme.Immersive && _themes[((HudSettingsDropdown)theme.Control).Read()] != HudTheme.Immersive
           && NativeSettingsAvailability.VisorStagesAllowed()
           && !NativeSettingsAvailability.VisorStackDown()
           && (StaysOff("zenririx.ui.show-visor") || StaysOff("zenririx.ui.helmet-immersion"));

    /// <summary>Whether the toggle is off once staged, else committed; false for an unknown id.</summary>
    private bool StaysOff(string id)
    {
        if (!(TryGet(id, HudSettingsControlKind.Toggle, out Entry entry)))
            return false;
        // A staged value wins over the committed one.
        return !(entry.Changed ? entry.Toggle : ((HudSettingsToggle)entry.Control).Read());
    }

    /// <summary>Stages a toggle on; a no-op when the toggle is not registered.</summary>
    private void StageOn(string id)
    {
        // Ignores IsActive and runs no preview.
        if (!TryGet(id, HudSettingsControlKind.Toggle, out var entry))
            return;
        entry.Toggle = true;
        entry.Changed = true;
    }

    public void Reset()
    {
        foreach (Entry entry in _entries)
        {
            // Every row is marked changed, so the next Save commits all defaults, even where they
            // equal the committed value. Nothing is committed here, and active gating does not
            // apply.
            entry.Changed = true;
            switch (entry.Control)
            {
                case HudSettingsDropdown dropdown:
                    entry.Dropdown = dropdown.DefaultIndex;
                    if (dropdown.Preview != null)
                    {
                        dropdown.Preview(entry.Dropdown);
                        entry.Previewed = true;
                    }
                    break;
                case HudSettingsToggle toggle:
                    entry.Toggle = toggle.DefaultValue;
                    if (toggle.Preview != null)
                    {
                        toggle.Preview(entry.Toggle);
                        entry.Previewed = true;
                    }
                    break;
                case HudSettingsSlider slider:
                    entry.Slider = slider.DefaultValue;
                    if (slider.Preview != null)
                    {
                        slider.Preview(entry.Slider);
                        entry.Previewed = true;
                    }
                    break;
            }
        }
    }

    public void ResetToDefaultsAndSave()
    {
        // Reset must come first so that Save commits the defaults. Save may then also stage the
        // visor toggles when the default theme is the external bridge.
        Reset();
        Save();
    }

    private bool TryGet(string id, HudSettingsControlKind kind, out Entry entry)
    {
        entry = null;
        return id != null && _byId.TryGetValue(id, out entry) && entry.Control.Kind == kind;
    }

    private Entry Required(string id, HudSettingsControlKind kind)
    {
        if (!TryGet(id, kind, out Entry entry))
            throw new ArgumentException("Unknown HUD setting or incorrect control kind.", nameof(id));
        return entry;
    }

    /// <summary>The theme in the snapshot at the staged index, else Terminal.</summary>
    internal HudTheme StagedTheme()
    {
        // The uint cast folds the negative and too-large checks into one: -1 becomes 4294967295.
        // Without a snapshot or a theme row, the theme reads as Terminal.
        if (_themes == null || !_byId.TryGetValue(ThemeId, out Entry entry) || (uint)entry.Dropdown >= (uint)_themes.Count)
            return HudTheme.Vanilla;
        return _themes[entry.Dropdown];
    }

    /// <summary>The set of available themes changed: rebuild the theme row over the new snapshot and keep a staged choice where it still exists.</summary>
    private void OnThemePackagesChanged()
    {
        var choices = ThemeChoices;
        // An identical list instance means nothing changed; a registry without a theme row ignores
        // the event.
        if (ReferenceEquals(choices, _themes) || !_byId.TryGetValue(ThemeId, out Entry theme))
            return;

        // The staged index is resolved against the old snapshot before it is replaced.
        int staged = theme.Changed ? IndexOfTheme(choices, StagedTheme()) : -1;

        // The new row is built before any state changes, so a throwing builder leaves the old row
        // and snapshot in place.
        var replacement = _buildThemeRow(choices);
        _themes = choices;
        theme.Control = replacement;
        // A staged theme that is still offered keeps its new index. Otherwise an opened menu
        // re-reads the committed value, and a never-opened one falls back to the default index
        // with nothing staged.
        if (staged >= 0)
            theme.Dropdown = staged;
        else if (_opened)
            Read(theme);
        else
        {
            theme.Dropdown = replacement.DefaultIndex;
            theme.Changed  = false;
        }
        // Listeners rebuild the visible row for the replaced control.
        Replaced?.Invoke(ThemeId);
    }

    private static void Read(Entry entry)
    {
        switch (entry.Control)
        {
            case HudSettingsDropdown dropdown:
                entry.Dropdown = dropdown.Read();
                break;
            case HudSettingsToggle toggle:
                entry.Toggle = toggle.Read();
                break;
            case HudSettingsSlider slider:
                entry.Slider = slider.Read();
                break;
        }
        // After a read the row matches its configuration, with nothing to commit and no preview to
        // revert.
        entry.Changed = false;
        entry.Previewed = false;
    }

    private static void RestorePreview(Entry entry)
    {
        // Only rows whose preview ran are reverted to their committed value.
        if (!entry.Previewed)
            return;
        switch (entry.Control)
        {
            case HudSettingsDropdown dropdown:
                dropdown.Preview?.Invoke(dropdown.Read()); break;
            case HudSettingsToggle toggle:
                toggle.Preview?.Invoke(toggle.Read()); break;
            case HudSettingsSlider slider:
                slider.Preview?.Invoke(slider.Read()); break;
        }
    }

    private sealed class Entry
    {
        internal string Section;
        internal HudSettingsControl Control;
        internal Entry Parent;
        internal int Depth;
        internal Func<bool> Available;
        internal Func<bool> ShownOutsideThemes;
        internal Func<bool> Editable;
        internal bool YieldsToImmersive;
        /// <summary>
        /// The staged option index; for the theme row it also indexes _themes.
        /// </summary>
        internal int Dropdown;
        internal bool Toggle;
        internal float Slider;
        internal bool Changed;
        internal bool Previewed;
    }
}
