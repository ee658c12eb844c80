/*
 * Keeps, as static tables, which known HUD mods own which HUD surfaces and which stock HUD parts
 * they take over, and answers queries from those tables. RegisterKnownOwners hands each YieldRule
 * row to HudSurfaceOwnership with a lazy callback. That callback yields only when the caller's
 * ownerLoaded reports the row as loaded and the row's OnlyWhen constraint holds. Stock-part
 * queries need InstallStockPartProbe first. The first query after it runs the probe over
 * StockPartRules once and caches the results until the next install clears them. A probe that
 * throws counts as not loaded.
 */
using ZENRIRIXCompany.Experience.UITheme;
using System;

namespace SYVADEX;

/// <summary>
///   The HUD mods this library already knows, kept as data. For each one it
///   records which HUD surfaces the mod owns and which stock HUD parts it takes
///   over.
/// </summary>
internal static class HudKnownOwnerRegistration
{
    internal const string LethalHudGuid = "LethalHUD";
    internal const string NiceChatGuid = "taffyko.NiceChat";
    internal const string EladsHudGuid = "me.eladnlg.customhud";
    internal const string PlayerHudTweaksGuid = "Swaggies.PlayerHUDTweaks";
    internal const string InsanityDisplayGuid = "InsanityDisplay.Confusified.com.GitHub";
    internal const string OxygenGuid = "consequential.Oxygen";

    /// <summary>
    /// Sizes PartForeign, so every StockPart value used in StockPartRules must be below this, since
    /// ResolveStockParts indexes the array by the part's value.
    /// </summary>
    private const int StockPartCount = 8;

    /// <summary>
    /// These four fields are the cache shared by every stock-part query; only InstallStockPartProbe
    /// resets them.
    /// </summary>
    private static Func<string, bool> _pluginLoaded;
    private static bool _partsResolved;
    private static bool _anyPartForeign;
    private static bool _lethalHudLoaded;

    /// <summary>
    ///   The library's open rules, one row per probe -- the owner, and the
    ///   library's own configuration key where the probe has one.
    /// </summary>
    internal static readonly YieldRule[] Rules =
    {
        new YieldRule(HudSurface.Chat, LethalHudGuid, "Chat Coverage"),
        new YieldRule(HudSurface.Compass, LethalHudGuid, "Compass Coverage"),
        new YieldRule(HudSurface.Notifications, LethalHudGuid, "Status Text Coverage"),
        new YieldRule(HudSurface.Vitals, EladsHudGuid, null),
        new YieldRule(HudSurface.Vitals, LethalHudGuid, null),
        new YieldRule(HudSurface.Vitals, OxygenGuid, null, OxygenMeterReader.SharedUnbound),
        new YieldRule(HudSurface.Hotbar, "FlipMods.ReservedItemSlotCore", null),
        new YieldRule(HudSurface.Hotbar, "FlipMods.HotbarPlus", null),
        new YieldRule(HudSurface.Chat, NiceChatGuid, "Chat Coverage"),
    };

    /// <summary>
    ///   The stock HUD parts each known mod takes over, one row per part and owner.
    /// </summary>
    internal static readonly StockPartRule[] StockPartRules =
    {
        new StockPartRule(StockPart.Weight, LethalHudGuid),
        new StockPartRule(StockPart.HandsFull, LethalHudGuid),
        new StockPartRule(StockPart.ScanFade, LethalHudGuid),
        new StockPartRule(StockPart.Weight, PlayerHudTweaksGuid),
        new StockPartRule(StockPart.SprintMeter, PlayerHudTweaksGuid),
        new StockPartRule(StockPart.SelfRed, PlayerHudTweaksGuid),
        new StockPartRule(StockPart.SprintMeter, InsanityDisplayGuid),
        new StockPartRule(StockPart.InsanityMeter, InsanityDisplayGuid),
        new StockPartRule(StockPart.SprintMeter, OxygenGuid),
        new StockPartRule(StockPart.OxygenMeter, OxygenGuid),
        new StockPartRule(StockPart.Chat, NiceChatGuid),
    };

    private static readonly bool[] PartForeign = new bool[StockPartCount];

    internal static void RegisterKnownOwners(Func<int, bool> ownerLoaded, Action<int> yielded = null)
    {
        for (int i = 0; i < Rules.Length; i++)
        {
            // A per-iteration copy is needed because the for variable is shared by every lambda,
            // so capturing i directly would leave each callback reading Rules.Length after the
            // loop.
            int index = i;
            // ownerLoaded is asked by row index rather than GUID, so the caller can answer each
            // row separately even when one owner appears in several rows.
            HudSurfaceOwnership.RegisterKnownOwner(
                Rules[i].Surface, Rules[i].Owner, () => Yields(index, ownerLoaded, yielded));
        }
    }

    private static bool Yields(int index, Func<int, bool> ownerLoaded, Action<int> yielded)
    {
        // Short-circuits, so a row's OnlyWhen is only evaluated once its owner is reported loaded.
        if (!ownerLoaded(index) || !OnlyWhenHolds(Rules[index]))
        {
            return false;
        }

        // Only the yield is reported.
        yielded?.Invoke(index);
        return true;
    }

    internal static bool OnlyWhenHolds(YieldRule rule)
    {
        Func<bool> only = rule.OnlyWhen;
        if (only is null)
        {
            return true;
        }

        try
        {
            return only();
        }
        catch (Exception)
        {
            // A constraint that can decide nothing yields to nobody.
            return false;
        }
    }

    /// <summary>
    ///   Install the loaded-plugin probe the stock-part answers are resolved
    ///   with, and forget every earlier answer.
    /// </summary>
    internal static void InstallStockPartProbe(Func<string, bool> pluginLoaded)
    {
        _pluginLoaded = pluginLoaded;
        _partsResolved = false;
        _anyPartForeign = false;
        _lethalHudLoaded = false;
        // Clears the per-part flags so answers from an earlier probe cannot leak into the next
        // resolution.
        Array.Clear(PartForeign, 0, PartForeign.Length);
    }

    internal static Func<string, bool> StockPartProbe => _pluginLoaded;

    /// <summary>Whether a loaded mod takes over this stock part.</summary>
    internal static bool IsStockPartForeign(StockPart part)
    {
        // The uint cast rejects negative and too-large values in one comparison, e.g.
        // (StockPart)(-1) becomes 4294967295. The result is also false while no probe is
        // installed.
        return (uint)part < (uint)StockPartCount && ResolveStockParts() && PartForeign[(int)part];
    }

    internal static bool AnyStockPartForeign => ResolveStockParts() && _anyPartForeign;

    /// <summary>The first loaded mod that takes over this stock part, or null.</summary>
    internal static string StockPartOwnerOf(StockPart part)
    {
        // Bypasses the cache and probes afresh on each call, returning the first loaded owner in
        // table order. For Weight, with both LethalHUD and PlayerHUDTweaks loaded, this gives
        // LethalHUD because its row comes first.
        Func<string, bool> pluginLoaded = _pluginLoaded;
        if (pluginLoaded is null)
        {
            return null;
        }

        for (int i = 0; i < StockPartRules.Length; i++)
        {
            if (StockPartRules[i].Part == part && IsLoaded(pluginLoaded, StockPartRules[i].Owner))
            {
                return StockPartRules[i].Owner;
            }
        }

        return null;
    }

    /// <summary>
    /// Suspends preset tinting for every part whenever LethalHUD is loaded, whichever parts it
    /// takes over.
    /// </summary>
    internal static bool PresetTintSuspendedByLethalHud => ResolveStockParts() && _lethalHudLoaded;

    internal static bool MayPresetTint(StockPart part)
    {
        return !PresetTintSuspendedByLethalHud && !IsStockPartForeign(part);
    }

    internal static HudSurfaceOwner PresetTintOwnerOf(HudSurface surface)
    {
        // A registered owner wins; the third-party lookup is consulted only when that owner's kind
        // is None.
        HudSurfaceOwner owner = HudSurfaceOwnership.OwnerOf(surface);
        if (owner.Kind != HudSurfaceOwnerKind.None)
        {
            return owner;
        }

        return HudSurfaceOwnership.ThirdPartyOwnerOf(surface);
    }

    private static bool ResolveStockParts()
    {
        if (_partsResolved)
        {
            return true;
        }

        Func<string, bool> pluginLoaded = _pluginLoaded;
        if (pluginLoaded is null)
        {
            // Nothing is cached here, so a later call retries once a probe is installed.
            return false;
        }

        // Flags are only ever set to true, so a part stays foreign until InstallStockPartProbe
        // clears the array.
        for (int i = 0; i < StockPartRules.Length; i++)
        {
            if (IsLoaded(pluginLoaded, StockPartRules[i].Owner))
            {
                PartForeign[(int)StockPartRules[i].Part] = true;
                _anyPartForeign = true;
            }
        }

        _lethalHudLoaded = IsLoaded(pluginLoaded, LethalHudGuid);
        // Marked resolved only after the full pass, so later queries reuse these answers without
        // probing again.
        _partsResolved = true;
        return true;
    }

    private static bool IsLoaded(Func<string, bool> pluginLoaded, string guid)
    {
        try
        {
            return pluginLoaded(guid);
        }
        catch (Exception)
        {
            // Any probe failure is treated as the plugin not being loaded.
            return false;
        }
    }

    internal readonly struct YieldRule
    {
        internal YieldRule(HudSurface surface, string owner, string configKey, Func<bool> onlyWhen = null)
        {
            Surface = surface;
            Owner = owner;
            ConfigKey = configKey;
            OnlyWhen = onlyWhen;
        }

        internal HudSurface Surface { get; }
        internal string Owner { get; }
        internal string ConfigKey { get; }

        /// <summary>
        ///   Evaluated lazily. Null where there is no constraint at all.
        /// </summary>
        internal Func<bool> OnlyWhen { get; }
    }

    internal readonly struct StockPartRule
    {
        internal StockPartRule(StockPart part, string owner)
        {
            Part = part;
            Owner = owner;
        }

        internal StockPart Part { get; }
        internal string Owner { get; }
    }
}
