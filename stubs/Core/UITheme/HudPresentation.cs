// Stand-in for the core mod's small ZENRIRIXCompany.Experience.UITheme presentation helpers: the HUD's
// transition fade time (HudTransitionFade), the easing curves (HudEase, HudEasing) and the critical-prompt
// claims that keep control tips on screen (HudCriticalPrompt).
using System;
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCore;

namespace ZENRIRIXCompany.Experience.UITheme
{
    /// <summary>Seconds the HUD takes to fade out and back for the terminal, a competing menu or the round-end report.</summary>
    public static class HudTransitionFade
    {
        public static float Seconds { get; set; } = 0.35f;
    }

    public enum HudEase
    {
        OutCubic,
        /// <summary>Eases in and out, like a conveyor taking a step.</summary>
        StepConveyor,
    }

    public static class HudEasing
    {
        /// <summary>The eased value of progress t, clamped to 0..1.</summary>
        public static float Evaluate(HudEase ease, float t)
        {
            t = float.IsNaN(t) ? 1f : Mathf.Clamp01(t);
            switch (ease)
            {
                case HudEase.StepConveyor: return t * t * (3f - 2f * t);
                default: return 1f - (1f - t) * (1f - t) * (1f - t);
            }
        }
    }

    /// <summary>Owners claim a critical prompt; it is active while any claim stands. Changed fires when that flips.</summary>
    public static class HudCriticalPrompt
    {
        static readonly HashSet<string> s_owners = new HashSet<string>();

        public static event Action Changed;

        public static bool Active => s_owners.Count > 0;

        public static void Begin(string owner) => Update(() => s_owners.Add(owner ?? string.Empty));

        public static void End(string owner) => Update(() => s_owners.Remove(owner ?? string.Empty));

        public static void Clear() => Update(s_owners.Clear);

        static void Update(Action change)
        {
            bool was = Active;
            change();
            if (Active != was) CoreEvents.Raise(Changed, "HudCriticalPrompt.Changed");
        }
    }
}
