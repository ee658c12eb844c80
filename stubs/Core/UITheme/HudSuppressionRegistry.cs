// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry: mods hide a HUD
// CanvasGroup under a holder name. While any holder holds it, its alpha fades to 0 and is held there each
// frame; when the last holder leaves it fades back to its own value (the hand-back alpha, taken when the first
// holder came, or the referring HUD element's target alpha), and that value lands on the element's target.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public static class HudSuppressionRegistry
    {
        sealed class Hold
        {
            internal CanvasGroup Group;
            internal HUDElement Referrer;
            internal readonly List<string> Holders = new List<string>();
            internal float HandBack, From, To, Start, Seconds;

            internal bool Fading(float now) => Seconds > 0f && now < Start + Seconds;
            internal float Alpha(float now) => Fading(now) ? Mathf.Lerp(From, To, (now - Start) / Seconds) : To;

            internal void FadeTo(float to, float seconds, float now)
            {
                From = Group.alpha;
                To = to;
                Start = now;
                Seconds = float.IsNaN(seconds) ? 0f : Math.Max(0f, seconds);
            }
        }

        static readonly Dictionary<CanvasGroup, Hold> s_holds = new Dictionary<CanvasGroup, Hold>();
        static Driver s_driver;

        static float Now => Time.unscaledTime;

        /// <summary>Holds the group hidden under this holder; a holder already holding it only reasserts.</summary>
        public static void Suppress(CanvasGroup group, string holder, HUDElement hideReferrer = null, float fadeSeconds = 0f)
        {
            if (group == null || holder == null) return;
            Hold hold = Find(group);
            bool fadeOut = hold == null || hold.Holders.Count == 0;
            if (hold == null)
            {
                hold = new Hold { Group = group, Referrer = hideReferrer };
                hold.HandBack = hideReferrer != null ? hideReferrer.targetAlpha : group.alpha;
                s_holds[group] = hold;
            }
            if (hold.Referrer == null) hold.Referrer = hideReferrer;
            if (!hold.Holders.Contains(holder)) hold.Holders.Add(holder);
            if (fadeOut) hold.FadeTo(0f, fadeSeconds, Now);
            Apply(hold);
        }

        /// <summary>Lets go of the group for this holder; after the last holder it fades back to its hand-back alpha.</summary>
        public static void Release(CanvasGroup group, string holder, float fadeSeconds = 0f)
        {
            if (group == null || !s_holds.TryGetValue(group, out Hold hold) || !hold.Holders.Remove(holder)) return;
            if (hold.Holders.Count > 0) return;
            hold.FadeTo(hold.HandBack, fadeSeconds, Now);
            if (hold.Referrer != null) hold.Referrer.targetAlpha = hold.HandBack;
            Apply(hold);
        }

        public static void ReleaseAll(string holder, float fadeSeconds = 0f)
        {
            foreach (Hold hold in s_holds.Values.Where(h => h.Holders.Contains(holder)).ToArray())
                Release(hold.Group, holder, fadeSeconds);
        }

        public static bool IsSuppressed(CanvasGroup group) => HolderCount(group) > 0;

        public static int HolderCount(CanvasGroup group) => Find(group)?.Holders.Count ?? 0;

        public static bool IsHeldBy(CanvasGroup group, string holder) => Find(group)?.Holders.Contains(holder) ?? false;

        /// <summary>Whether the group, given back by its last holder, is still fading in (for this element, when one is named).</summary>
        public static bool IsFadingIn(CanvasGroup group, HUDElement element = null)
        {
            Hold hold = Find(group);
            return hold != null && hold.Holders.Count == 0 && hold.Fading(Now)
                && (element == null || hold.Referrer == null || ReferenceEquals(hold.Referrer, element));
        }

        /// <summary>The alpha the group gets back, while it is held or fading in.</summary>
        public static bool TryGetHandBackAlpha(CanvasGroup group, out float alpha)
        {
            Hold hold = Find(group);
            alpha = hold != null ? hold.HandBack : 0f;
            return hold != null;
        }

        /// <summary>
        /// While the element's group is held or fading in, makes value what lands when it is given back (and
        /// what it fades to) and returns true; otherwise false, and the caller writes the element itself.
        /// </summary>
        public static bool UpdateHeldTarget(HUDElement element, float value)
        {
            if (element == null) return false;
            Hold hold = Find(s_holds.Values.FirstOrDefault(h => ReferenceEquals(h.Referrer, element))?.Group ?? element.canvasGroup);
            if (hold == null) return false;
            SetHandBack(hold, value);
            if (hold.Holders.Count == 0) element.targetAlpha = value;
            return true;
        }

        /// <summary>Scales the hand-back alpha of a held or fading group along with its shown alpha.</summary>
        public static void ScaleHeld(CanvasGroup group, float ratio)
        {
            Hold hold = Find(group);
            if (hold != null) SetHandBack(hold, Mathf.Clamp01(hold.HandBack * ratio));
        }

        static void SetHandBack(Hold hold, float value)
        {
            hold.HandBack = value;
            if (hold.Holders.Count == 0) hold.To = value;
        }

        // Destroyed groups drop out; a group fully handed back is forgotten.
        static Hold Find(CanvasGroup group)
        {
            if (ReferenceEquals(group, null) || !s_holds.TryGetValue(group, out Hold hold)) return null;
            if (group != null && (hold.Holders.Count > 0 || hold.Fading(Now))) return hold;
            s_holds.Remove(group);
            return null;
        }

        static void Apply(Hold hold)
        {
            hold.Group.alpha = hold.Alpha(Now);
            if (hold.Holders.Count == 0 && !hold.Fading(Now)) s_holds.Remove(hold.Group);
            else if (s_driver == null)
            {
                var host = new GameObject("ZENRIRIXCore_HudSuppression") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(host);
                s_driver = host.AddComponent<Driver>();
            }
        }

        /// <summary>Reasserts every hold after the frame's other updates.</summary>
        [DefaultExecutionOrder(10000)]
        sealed class Driver : MonoBehaviour
        {
            void LateUpdate()
            {
                foreach (Hold hold in s_holds.Values.ToArray())
                {
                    if (hold.Group == null) s_holds.Remove(hold.Group);
                    else Apply(hold);
                }
            }
        }
    }
}
