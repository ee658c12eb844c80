/*
 * Hides parts of the game HUD while the player uses the terminal, focuses on a turret, or rides
 * the ship through landing and takeoff. Harmony patches on StartOfRound pass the moments a landing
 * is committed, a landing step runs, the ship leaves, reaches orbit or is ready to land to
 * LoadingScreenHud and HudHideHolds. Each hold wraps one HudElementHold, which gathers up to seven
 * stock HUD element canvas groups and suppresses them in HudSuppressionRegistry under its holder
 * name. It spares an excepted element, any group that contains a kept transform, and any group
 * under a dimmed root. HudHideKeyChoices maps a Key config entry to and from indices of a
 * pick-list menu.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// Prefix and postfix on the same method share one bool through __state, so the postfix acts on
    /// a condition read before StartGame ran.
    /// </summary>
    [HarmonyPatch]
    internal static class HudShipTransitPatches
    {
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
        [HarmonyPrefix]
        private static void PreStartGame(StartOfRound __instance, out bool __state)
        {
            // Read before the original runs, so it reflects whether the server was still in the
            // ship phase when StartGame was called, not the state StartGame leaves.
            __state = __instance != null && __instance.IsServer && __instance.inShipPhase;
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
        [HarmonyPostfix]
        private static void PostStartGame(bool __state)
        {
            // Only a server start from the ship phase commits a landing here; clients learn of it
            // through the client RPC patch below.
            if (!__state)
            {
                return;
            }

            LoadingScreenHud.Arm();
            HudHideHolds.OnLandingCommitted();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetPlayersLoadedValueClientRpc))]
        [HarmonyPrefix]
        private static void PreResetPlayersLoadedValue(StartOfRound __instance, bool landingShip)
        {
            // The server, and so a host, already armed in the StartGame postfix; this path is for
            // clients only, and only while HudHideHolds.IsRpcExecuting reports true for this
            // instance.
            if (!landingShip || __instance == null || __instance.IsServer
                || !HudHideHolds.IsRpcExecuting(__instance))
            {
                return;
            }

            LoadingScreenHud.Arm();
            HudHideHolds.OnLandingCommitted();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
        [HarmonyPostfix]
        private static void PostShipLeave()
        {
            LoadingScreenHud.Reset();
            HudHideHolds.OnTakeoff();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGame))]
        [HarmonyPostfix]
        private static void PostEndOfGame()
        {
            LoadingScreenHud.Reset();
            HudHideHolds.OnOrbit();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
        [HarmonyPostfix]
        private static void PostShipReadyToLand()
        {
            // Ready-to-land clears any transit state and the loading screen without going through
            // the takeoff or orbit path.
            LoadingScreenHud.Reset();
            HudHideHolds.ResetTransit();
        }
    }

    [HarmonyPatch]
    internal static class HudLandingSequencePatch
    {
        /// <summary>
        /// The door-opening coroutine's steps run inside its enumerator's MoveNext, so that is the
        /// method patched; a missing method yields null.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            var method = AccessTools.Method(typeof(StartOfRound), "openingDoorsSequence");
            return method != null ? AccessTools.EnumeratorMoveNext(method) : null;
        }

        [HarmonyFinalizer]
        private static void Finalizer(bool __result, Exception __exception)
        {
            // A finalizer runs after every MoveNext step, even one that throws; a false __result
            // means the enumerator has finished.
            LoadingScreenHud.LoadEnded();
            // The flag is true when the sequence ended, either by finishing or by throwing.
            HudHideHolds.OnLandingSequenceStep(__exception != null || !__result);
        }
    }

    internal sealed class HudHideKeyChoices
    {
        /// <summary>
        /// Listed and ListedNames are index-aligned: menu index i shows ListedNames[i] and commits
        /// Listed[i], with 21 entries and None at index 0.
        /// </summary>
        private static readonly Key[] Listed =
        {
            Key.None, Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6,
            Key.F7, Key.F8, Key.F9, Key.F10, Key.F11, Key.F12,
            Key.Insert, Key.Delete, Key.Home, Key.End,
            Key.PageUp, Key.PageDown, Key.Pause, Key.ScrollLock
        };

        private static readonly string[] ListedNames =
        {
            "None", "F1", "F2", "F3", "F4", "F5", "F6",
            "F7", "F8", "F9", "F10", "F11", "F12",
            "Insert", "Delete", "Home", "End",
            "Page Up", "Page Down", "Pause", "Scroll Lock"
        };

        private readonly ConfigEntry<Key> _entry;
        /// <summary>
        /// One spare slot for an unlisted key, kept at index Listed.Length (21).
        /// </summary>
        private readonly List<string> _names = new List<string>(ListedNames.Length + 1);

        /// <summary>
        /// Meaningful only while _hasExtra is true.
        /// </summary>
        private Key _extra;
        private bool _hasExtra;

        internal HudHideKeyChoices(ConfigEntry<Key> entry)
        {
            _entry = entry;
            _names.AddRange(ListedNames);
            Follow(entry.Value);
            // Computed after Follow, so a default that is neither listed nor the current extra key
            // falls back to index 0 (None).
            DefaultIndex = IndexOf((Key)entry.DefaultValue);
        }

        // The key the local toggle follows, named for the menu that picks it.
        internal IReadOnlyList<string> Names => _names;

        internal int DefaultIndex { get; }

        /// <summary>
        /// Re-reads the config each call, so a value changed elsewhere is picked up; for example a
        /// saved Key.A adds "A" as the 22nd name and returns 21.
        /// </summary>
        internal int Read()
        {
            Key key = _entry.Value;
            Follow(key);
            return IndexOf(key);
        }

        /// <summary>
        /// Indices outside the listed range and the extra slot are ignored, leaving the config
        /// unchanged.
        /// </summary>
        internal void Commit(int index)
        {
            if (index >= 0 && index < Listed.Length)
            {
                _entry.Value = Listed[index];
                return;
            }

            if (_hasExtra && index == Listed.Length)
            {
                _entry.Value = _extra;
            }
        }

        // We can receive a key we never list — a value written to the config by hand
        // today, or a Key member a later InputSystem adds. It is selected, and held
        // aside whatever else arrives. A menu returning the exact value it read
        // writes it back untouched, so merely opening a menu cannot rewrite a choice.
        private void Follow(Key saved)
        {
            if (Find(saved) >= 0)
            {
                // A listed key needs no extra slot, so its name is dropped to keep Names the same
                // length as the selectable choices.
                if (_hasExtra)
                {
                    _names.RemoveAt(Listed.Length);
                }

                _hasExtra = false;
                return;
            }

            // Same unlisted key as before: names already match.
            if (_hasExtra && _extra == saved)
            {
                return;
            }

            string name = saved.ToString();
            if (_hasExtra)
            {
                // A new unlisted key replaces the old extra name rather than adding a second one.
                _names[Listed.Length] = name;
            }
            else
            {
                _names.Add(name);
            }

            _extra = saved;
            _hasExtra = true;
        }

        /// <summary>
        /// Falls back to 0 (None) when the key is neither listed nor the current extra.
        /// </summary>
        private int IndexOf(Key key)
        {
            int listed = Find(key);
            if (listed >= 0)
            {
                return listed;
            }

            return _hasExtra && _extra == key ? Listed.Length : 0;
        }

        private static int Find(Key key)
        {
            for (int i = 0; i < Listed.Length; i++)
            {
                if (Listed[i] == key)
                {
                    return i;
                }
            }

            return -1;
        }
    }

    // Clears UI elements until the last holder returns them.
    // A holder names itself and takes the children to spare.
    internal sealed class HudElementHold
    {
        /// <summary>
        /// Matches the seven HUD elements that Take and Follow try to add, which bounds _count.
        /// </summary>
        internal const int StockElementCount = 7;

        private readonly CanvasGroup[] _groups = new CanvasGroup[StockElementCount];
        private readonly HUDElement[] _elements = new HUDElement[StockElementCount];
        /// <summary>
        /// Groups and elements are packed in [0, _count) with parallel indices.
        /// </summary>
        private int _count;
        private HUDManager _hud;
        private Transform[] _keepVisible;
        private HUDElement _except;

        internal HudElementHold(string holder)
        {
            Holder = holder;
        }

        internal string Holder { get; }

        internal bool Held { get; private set; }

        internal void Take(HUDManager hud, HUDElement except, Transform[] keepVisible,
            float fadeSeconds, Transform dimmedRoot = null)
        {
            // A hold on a different HUDManager is released at once, with no fade, before taking
            // the new one.
            if (Held && !ReferenceEquals(_hud, hud))
            {
                Release(0f);
            }

            Held = true;
            _hud = hud;
            _except = except;
            _keepVisible = keepVisible;
            // Resets the count only; the arrays are overwritten by the Add calls that follow.
            _count = 0;

            if (hud != null)
            {
                Add(hud.Inventory, dimmedRoot);
                Add(hud.Chat, dimmedRoot);
                Add(hud.PlayerInfo, dimmedRoot);
                Add(hud.Tooltips, dimmedRoot);
                Add(hud.InstabilityCounter, dimmedRoot);
                Add(hud.Clock, dimmedRoot);
                Add(hud.Compass, dimmedRoot);
            }

            // Take ends by suppressing what it gathered.
            Reassert(fadeSeconds);
        }

        internal void Reassert(float fadeSeconds)
        {
            // Backward, so RemoveAt shifting later entries down never skips one; a group that now
            // contains a kept transform is handed back.
            for (int i = _count - 1; i >= 0; i--)
            {
                CanvasGroup group = _groups[i];
                if (group != null && ContainsKept(group.transform))
                {
                    HudSuppressionRegistry.Release(group, Holder, fadeSeconds);
                    RemoveAt(i);
                }
            }

            for (int i = 0; i < _count; i++)
            {
                HudSuppressionRegistry.Suppress(_groups[i], Holder, _elements[i], fadeSeconds);
            }
        }

        /// <summary>
        /// Only adjusts membership: newly added groups are not suppressed until the next Reassert.
        /// </summary>
        internal void Follow(Transform dimmedRoot)
        {
            if (!Held)
            {
                return;
            }

            for (int i = _count - 1; i >= 0; i--)
            {
                CanvasGroup group = _groups[i];
                HUDElement element = _elements[i];
                // Drops entries whose element is gone, whose element now uses a different canvas
                // group, or whose group has moved under the dimmed root.
                if (element == null || !ReferenceEquals(element.canvasGroup, group) || UnderRoot(group, dimmedRoot))
                {
                    HudSuppressionRegistry.Release(group, Holder);
                    RemoveAt(i);
                }
            }

            if (_hud == null)
            {
                return;
            }

            Follow(_hud.Inventory, dimmedRoot);
            Follow(_hud.Chat, dimmedRoot);
            Follow(_hud.PlayerInfo, dimmedRoot);
            Follow(_hud.Tooltips, dimmedRoot);
            Follow(_hud.InstabilityCounter, dimmedRoot);
            Follow(_hud.Clock, dimmedRoot);
            Follow(_hud.Compass, dimmedRoot);
        }

        /// <summary>
        /// The caller's array must hold at least _count entries; StockElementCount is enough. Call
        /// before Release, which clears the source.
        /// </summary>
        internal int CopyGroups(CanvasGroup[] into)
        {
            for (int i = 0; i < _count; i++)
            {
                into[i] = _groups[i];
            }

            return _count;
        }

        // Every reference is dropped with the count, not only at the next claiming
        // pass: the hold parks at zero between terminal visits, and nothing else
        // clears what a held element points to.
        internal void Release(float fadeSeconds)
        {
            HudSuppressionRegistry.ReleaseAll(Holder, fadeSeconds);
            for (int i = 0; i < _count; i++)
            {
                _groups[i] = null;
                _elements[i] = null;
            }

            _count = 0;
            _hud = null;
            _except = null;
            _keepVisible = null;
            Held = false;
        }

        /// <summary>
        /// Shifts later entries down one place and nulls the freed tail slot so no stale reference
        /// stays past _count.
        /// </summary>
        private void RemoveAt(int index)
        {
            _count--;
            for (int i = index; i < _count; i++)
            {
                _groups[i] = _groups[i + 1];
                _elements[i] = _elements[i + 1];
            }

            _groups[_count] = null;
            _elements[_count] = null;
        }

        /// <summary>
        /// No bounds check: capacity rests on at most seven distinct elements being offered.
        /// </summary>
        private void Add(HUDElement element, Transform dimmedRoot)
        {
            CanvasGroup group = element != null ? element.canvasGroup : null;
            if (!Takes(element, group, dimmedRoot))
            {
                return;
            }

            _groups[_count] = group;
            _elements[_count] = element;
            _count++;
        }

        /// <summary>
        /// An element already tracked is skipped, so repeated Follow calls do not duplicate
        /// entries.
        /// </summary>
        private void Follow(HUDElement element, Transform dimmedRoot)
        {
            for (int i = 0; i < _count; i++)
            {
                if (_elements[i] == element)
                {
                    return;
                }
            }

            Add(element, dimmedRoot);
        }

        private bool Takes(HUDElement element, CanvasGroup group, Transform dimmedRoot)
        {
            return element != null && element != _except && group != null
                && !ContainsKept(group.transform)
                && !UnderRoot(group, dimmedRoot);
        }

        // Groups under a dimmed root are left to that root.
        private static bool UnderRoot(CanvasGroup group, Transform dimmedRoot)
        {
            return dimmedRoot != null && group != null && group.transform.IsChildOf(dimmedRoot);
        }

        /// <summary>
        /// Unity's IsChildOf is also true for the same transform; a group is spared if any kept
        /// transform is it or beneath it, since suppressing a canvas group would also hide that
        /// transform.
        /// </summary>
        private bool ContainsKept(Transform group)
        {
            if (_keepVisible == null)
            {
                return false;
            }

            for (int i = 0; i < _keepVisible.Length; i++)
            {
                Transform keep = _keepVisible[i];
                if (keep != null && keep.IsChildOf(group))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Holds the HUD for as long as repeated Observe calls report the player in the terminal.
    /// </summary>
    internal sealed class HudTerminalHold
    {
        internal const string Holder = "SYVADEX.Terminal";

        private readonly HudElementHold _hold = new HudElementHold(Holder);

        internal bool Held => _hold.Held;

        /// <summary>
        /// Meant to be called repeatedly: the first qualifying call takes the hold, later ones
        /// reassert it, and the first non-qualifying call releases it with a fade.
        /// </summary>
        internal void Observe(HUDManager hud, bool inTerminal, bool enabled, float fadeSeconds)
        {
            if (enabled && inTerminal && hud != null)
            {
                if (_hold.Held)
                {
                    _hold.Reassert(fadeSeconds);
                    return;
                }

                // Tooltips stay visible in the terminal.
                _hold.Take(hud, hud.Tooltips, null, fadeSeconds);
                return;
            }

            if (_hold.Held)
            {
                _hold.Release(fadeSeconds);
            }
        }

        internal void Reset()
        {
            _hold.Release(0f);
        }
    }

    // Empties the overlay while the player is focused on a turret.
    internal sealed class HudTurretFocusHold
    {
        internal const string Holder = "SYVADEX.TurretFocus";

        private readonly HudElementHold _hold = new HudElementHold(Holder);
        /// <summary>
        /// Groups this hold released that may still be fading back in; sized to the most a hold can
        /// carry.
        /// </summary>
        private readonly CanvasGroup[] _fadingIn = new CanvasGroup[HudElementHold.StockElementCount];

        // Oldest first, packed to Count.
        private int _fadingInCount;

        internal bool Held => _hold.Held;

        // Whether groups released by the last visit are still fading in.
        internal bool FadingIn => _fadingInCount > 0;

        internal void Observe(HUDManager hud, bool focused, bool enabled, float fadeSeconds,
            Transform dimmedRoot = null)
        {
            // Stale entries are dropped before any decision that reads them.
            PruneFadingIn();

            if (enabled && focused && hud != null)
            {
                if (_hold.Held)
                {
                    // Follow first, so groups it adds are suppressed by the Reassert that comes
                    // after.
                    _hold.Follow(dimmedRoot);
                    _hold.Reassert(fadeSeconds);
                    return;
                }

                // A new visit may not inherit a stranger's departure.
                ClearFadingIn();
                _hold.Take(hud, hud.Tooltips, null, fadeSeconds, dimmedRoot);
                return;
            }

            if (_hold.Held)
            {
                // Copied before Release, which clears the hold's own arrays.
                _fadingInCount = _hold.CopyGroups(_fadingIn);
                _hold.Release(fadeSeconds);
                // Keeps only groups that are really fading in and that no other holder has taken.
                PruneFadingIn();
            }
        }

        internal void Reset()
        {
            _hold.Release(0f);
            ClearFadingIn();
        }

        // Whether this hold alone drives a group: held by it alone, or still
        // fading in from its release with no other holder.
        internal bool Drives(CanvasGroup group)
        {
            if (group == null)
            {
                return false;
            }

            int holders = HudSuppressionRegistry.HolderCount(group);
            if (holders > 0)
            {
                // With any holder present, this hold drives the group only as its single holder.
                return holders == 1 && HudSuppressionRegistry.IsHeldBy(group, Holder);
            }

            // No holders: it drives the group only if it released that group and the fade-in is
            // still running.
            for (int i = 0; i < _fadingInCount; i++)
            {
                if (_fadingIn[i] == group)
                {
                    return HudSuppressionRegistry.IsFadingIn(group);
                }
            }

            return false;
        }

        /// <summary>
        /// Compacts in place and keeps order, so the oldest entries stay first.
        /// </summary>
        private void PruneFadingIn()
        {
            int write = 0;
            for (int i = 0; i < _fadingInCount; i++)
            {
                CanvasGroup group = _fadingIn[i];
                if (group != null && HudSuppressionRegistry.IsFadingIn(group)
                    && HudSuppressionRegistry.HolderCount(group) == 0)
                {
                    _fadingIn[write++] = group;
                }
            }

            for (int i = write; i < _fadingInCount; i++)
            {
                _fadingIn[i] = null;
            }

            _fadingInCount = write;
        }

        private void ClearFadingIn()
        {
            for (int i = 0; i < _fadingInCount; i++)
            {
                _fadingIn[i] = null;
            }

            _fadingInCount = 0;
        }
    }

    // Hides the overlay, all but the planet card, while the ship lands or takes
    // off, until the landing ends or the ship reaches orbit.
    internal sealed class HudShipTransitWindow
    {
        internal const string Holder = "SYVADEX.HideHudDuringTransitAndReport";

        private readonly HudElementHold _hold = new HudElementHold(Holder);
        /// <summary>
        /// One array refilled on each Begin; the hold keeps a reference to it as its kept
        /// transforms, so Reassert sees the current contents.
        /// </summary>
        private readonly Transform[] _planetCard = new Transform[4];

        internal HudShipTransitPhase Phase { get; private set; }

        internal bool HidesGameplayLayers => Phase != HudShipTransitPhase.None;

        /// <summary>
        /// True only when this starts a transit from none; a landing begun during takeoff, or the
        /// reverse, switches the phase and retakes but returns false.
        /// </summary>
        internal bool BeginLanding(HUDManager hud, bool enabled, float fadeSeconds)
        {
            return Begin(HudShipTransitPhase.Landing, hud, enabled, fadeSeconds);
        }

        internal bool BeginTakeoff(HUDManager hud, bool enabled, float fadeSeconds)
        {
            return Begin(HudShipTransitPhase.Takeoff, hud, enabled, fadeSeconds);
        }

        /// <summary>
        /// Only a visible quota report ends a landing; takeoff is left running.
        /// </summary>
        internal bool QuotaVisibleSet(bool visible, float fadeSeconds)
        {
            return visible && Phase == HudShipTransitPhase.Landing && End(fadeSeconds);
        }

        /// <summary>
        /// Ends a landing once the ship has landed or the door sequence has ended.
        /// </summary>
        internal bool LandingStep(bool shipHasLanded, bool sequenceEnded, float fadeSeconds)
        {
            return Phase == HudShipTransitPhase.Landing && (shipHasLanded || sequenceEnded)
                && End(fadeSeconds);
        }

        /// <summary>
        /// Orbit and Disable end either phase; each returns true only when a phase was active.
        /// </summary>
        internal bool Orbit(float fadeSeconds)
        {
            return Phase != HudShipTransitPhase.None && End(fadeSeconds);
        }

        internal void Reassert(float fadeSeconds)
        {
            if (Phase != HudShipTransitPhase.None)
            {
                _hold.Reassert(fadeSeconds);
            }
        }

        internal bool Disable(float fadeSeconds)
        {
            return Phase != HudShipTransitPhase.None && End(fadeSeconds);
        }

        /// <summary>
        /// Drops everything at once, with no fade.
        /// </summary>
        internal void Reset()
        {
            Phase = HudShipTransitPhase.None;
            _hold.Release(0f);
        }

        private bool Begin(HudShipTransitPhase phase, HUDManager hud, bool enabled, float fadeSeconds)
        {
            // Disabled: the phase is left as it was.
            if (!enabled)
            {
                return false;
            }

            bool already = HidesGameplayLayers;
            Phase = phase;

            CollectPlanetCard(hud);
            // No excepted element, so tooltips are hidden too; only groups holding the planet card
            // stay.
            _hold.Take(hud, null, _planetCard, fadeSeconds);
            return !already;
        }

        private bool End(float fadeSeconds)
        {
            // Always true, so the callers' conditions decide the result.
            Phase = HudShipTransitPhase.None;
            _hold.Release(fadeSeconds);
            return true;
        }

        private void CollectPlanetCard(HUDManager hud)
        {
            // A missing HUD or card part leaves a null entry, which ContainsKept skips.
            _planetCard[0] = hud != null && hud.planetIntroAnimator != null
                ? hud.planetIntroAnimator.transform : null;
            _planetCard[1] = hud != null && hud.planetInfoHeaderText != null
                ? hud.planetInfoHeaderText.transform : null;
            _planetCard[2] = hud != null && hud.planetInfoSummaryText != null
                ? hud.planetInfoSummaryText.transform : null;
            _planetCard[3] = hud != null && hud.planetRiskLevelText != null
                ? hud.planetRiskLevelText.transform : null;
        }
    }
}
