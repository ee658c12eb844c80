// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme surface ownership: who draws each HUD surface.
// The UI mod's theme owns a surface while a theme package is drawn, unless the surface's mode (ModeProvider)
// suppresses it, or, in Auto, a known third-party owner of it yields; Forced keeps it against such an owner.
// A known owner registered without a probe counts while its plug-in is loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using ZENRIRIXCore;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public enum HudSurfaceOwnerKind
    {
        /// <summary>Nobody but the game draws the surface.</summary>
        None,
        /// <summary>The drawn theme package draws it.</summary>
        ExperienceTheme,
        /// <summary>A third-party mod draws it; OwnerId is its GUID.</summary>
        Mod,
    }

    public enum HudSurfaceMode
    {
        Auto,
        Forced,
        Suppressed,
    }

    public readonly struct HudSurfaceOwner : IEquatable<HudSurfaceOwner>
    {
        public HudSurfaceOwner(HudSurfaceOwnerKind kind, string ownerId)
        {
            Kind = kind;
            OwnerId = ownerId;
        }

        public HudSurfaceOwnerKind Kind { get; }
        public string OwnerId { get; }

        public bool Equals(HudSurfaceOwner other) => Kind == other.Kind && OwnerId == other.OwnerId;
        public override bool Equals(object obj) => obj is HudSurfaceOwner other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Kind, OwnerId);
    }

    public static class HudSurfaceOwnership
    {
        static readonly List<(HudSurface Surface, string Guid, Func<bool> Yields)> s_known =
            new List<(HudSurface, string, Func<bool>)>();
        static readonly HudSurface[] s_surfaces = (HudSurface[])Enum.GetValues(typeof(HudSurface));
        static HudSurfaceOwner[] s_resolved = new HudSurfaceOwner[s_surfaces.Length];

        /// <summary>The mode of each surface; unset, or throwing, reads as Auto.</summary>
        public static Func<HudSurface, HudSurfaceMode> ModeProvider { get; set; }

        /// <summary>Raised by Resolve when any surface's owner moved since the last Resolve.</summary>
        public static event Action OwnershipChanged;

        /// <summary>Records a mod that may take the surface over; yields says when it does (null: while it is loaded).</summary>
        public static void RegisterKnownOwner(HudSurface surface, string ownerGuid, Func<bool> yields)
        {
            s_known.RemoveAll(k => k.Surface == surface && k.Guid == ownerGuid);
            s_known.Add((surface, ownerGuid, yields));
        }

        /// <summary>The first known owner of the surface that takes it now, or no owner.</summary>
        public static HudSurfaceOwner ThirdPartyOwnerOf(HudSurface surface)
        {
            foreach (var known in s_known.Where(k => k.Surface == surface).ToArray())
                if (Takes(known.Guid, known.Yields)) return new HudSurfaceOwner(HudSurfaceOwnerKind.Mod, known.Guid);
            return default;
        }

        public static HudSurfaceOwner OwnerOf(HudSurface surface)
        {
            HudThemePackage active = HudThemePackages.Active;
            HudSurfaceMode mode = Mode(surface);
            HudSurfaceOwner third = ThirdPartyOwnerOf(surface);
            if (active != null && mode != HudSurfaceMode.Suppressed && (mode == HudSurfaceMode.Forced || third.Kind == HudSurfaceOwnerKind.None))
                return new HudSurfaceOwner(HudSurfaceOwnerKind.ExperienceTheme, active.DisplayName);
            return third;
        }

        public static bool IsOwnedBySyvaDex(HudSurface surface) => OwnerOf(surface).Kind == HudSurfaceOwnerKind.ExperienceTheme;

        /// <summary>Works every surface's owner out again and raises OwnershipChanged if any moved.</summary>
        public static void Resolve()
        {
            HudSurfaceOwner[] now = s_surfaces.Select(OwnerOf).ToArray();
            if (now.SequenceEqual(s_resolved)) return;
            s_resolved = now;
            CoreEvents.Raise(OwnershipChanged, "HudSurfaceOwnership.OwnershipChanged");
        }

        static HudSurfaceMode Mode(HudSurface surface)
        {
            try { return ModeProvider?.Invoke(surface) ?? HudSurfaceMode.Auto; }
            catch (Exception) { return HudSurfaceMode.Auto; }
        }

        // A probe that throws counts as not taking the surface.
        static bool Takes(string guid, Func<bool> yields)
        {
            try { return yields != null ? yields() : guid != null && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(guid); }
            catch (Exception) { return false; }
        }
    }
}
