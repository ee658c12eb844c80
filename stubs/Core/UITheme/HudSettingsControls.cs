// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme HUD settings controls: the rows a mod offers
// the core's HUD settings page (a toggle, a slider, a dropdown, each reading and committing its own value and
// optionally previewing a staged one) and the host that collects them (IHudSettingsHost, published as the
// "zenririx.ui.hud-settings" capability).
using System;
using System.Collections.Generic;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public enum HudSettingsControlKind
    {
        Toggle,
        Slider,
        Dropdown,
    }

    public abstract class HudSettingsControl
    {
        readonly string _description;

        private protected HudSettingsControl(string id, string label, string description)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Label = label;
            _description = description;
        }

        public string Id { get; }
        public string Label { get; }
        public abstract HudSettingsControlKind Kind { get; }
        /// <summary>The help text: DescriptionSource's when set, else the one given.</summary>
        public string Description => DescriptionSource != null ? DescriptionSource() : _description;
        public Func<string> DescriptionSource { get; set; }
        /// <summary>The themes the row shows under; null: all.</summary>
        public IReadOnlyList<HudTheme> VisibleForThemes { get; set; }
        /// <summary>Whether the row steps aside while the Immersive frame takes its setting over.</summary>
        public bool YieldsToImmersive { get; set; }
    }

    public sealed class HudSettingsToggle : HudSettingsControl
    {
        public HudSettingsToggle(string id, string label, string description, bool defaultValue, Func<bool> read, Action<bool> commit)
            : base(id, label, description)
        {
            DefaultValue = defaultValue;
            Read = read;
            Commit = commit;
        }

        public override HudSettingsControlKind Kind => HudSettingsControlKind.Toggle;
        public bool DefaultValue { get; }
        public Func<bool> Read { get; }
        public Action<bool> Commit { get; }
        /// <summary>Shows a staged value before it is committed; null: none.</summary>
        public Action<bool> Preview { get; set; }
    }

    public sealed class HudSettingsSlider : HudSettingsControl
    {
        public HudSettingsSlider(string id, string label, string description, float min, float max, float step, float defaultValue,
            Func<float> read, Action<float> commit)
            : base(id, label, description)
        {
            Min = min;
            Max = max;
            Step = step;
            DefaultValue = defaultValue;
            Read = read;
            Commit = commit;
        }

        public override HudSettingsControlKind Kind => HudSettingsControlKind.Slider;
        public float Min { get; }
        public float Max { get; }
        /// <summary>The snap step; 0 or less: none.</summary>
        public float Step { get; }
        public float DefaultValue { get; }
        public Func<float> Read { get; }
        public Action<float> Commit { get; }
        public Action<float> Preview { get; set; }
    }

    public sealed class HudSettingsDropdown : HudSettingsControl
    {
        public HudSettingsDropdown(string id, string label, string description, IReadOnlyList<string> options, int defaultIndex, Func<int> read,
            Action<int> commit)
            : base(id, label, description)
        {
            Options = options ?? Array.Empty<string>();
            DefaultIndex = defaultIndex;
            Read = read;
            Commit = commit;
        }

        public override HudSettingsControlKind Kind => HudSettingsControlKind.Dropdown;
        public IReadOnlyList<string> Options { get; }
        public int DefaultIndex { get; }
        public Func<int> Read { get; }
        public Action<int> Commit { get; }
        public Action<int> Preview { get; set; }
    }

    /// <summary>Where mods add rows to the HUD settings page.</summary>
    public interface IHudSettingsHost
    {
        /// <summary>Adds a row under a section; false when it was refused (a repeated id, a blank section).</summary>
        bool Register(string section, HudSettingsControl control);
    }
}
