// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme surface contract: what a theme package draws a
// surface with (HudSurfaceRenderer), what it leaves attached to the surface's root (HudSurfaceAttachment), the
// motion cues an element asks an attachment to play (HudMotionCue) and the data source a slot hands its
// attachment (IHudSurfaceSource).
using UnityEngine;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public abstract class HudSurfaceRenderer
    {
        /// <summary>Draws the surface over this root; null declines it, and the stock HUD keeps it.</summary>
        public abstract HudSurfaceAttachment Attach(Transform root);
    }

    /// <summary>A renderer's hold on one surface root, until Dispose hands the root back to the stock HUD.</summary>
    public abstract class HudSurfaceAttachment
    {
        /// <summary>Re-reads the root and re-applies the theme's hold over it.</summary>
        public virtual void Refresh() { }

        public virtual void Dispose() { }

        /// <summary>Gives the attachment the data source of its slot (null: none).</summary>
        public virtual void BindSource(IHudSurfaceSource source) { }

        /// <summary>Plays a motion cue; returns its duration in seconds, 0 when it plays none.</summary>
        public virtual float Play(HudMotionCue cue) => 0f;

        /// <summary>True once the attachment can draw no more (its instance is gone); the slot then hands the surface back.</summary>
        internal virtual bool Dead => false;
    }

    /// <summary>A slot's data source, narrowed by the attachment to the kind it reads.</summary>
    public interface IHudSurfaceSource { }

    public enum HudMotionCue
    {
        Alert,
        AlertCleared,
        Arrived,
        CardAppear,
        Close,
        DayChange,
        DeskSaleHide,
        DeskSaleShown,
        ExitRoundEnd,
        Hide,
        HintComplete,
        HotbarFull,
        HotbarSelect,
        HotbarShow,
        Intro,
        Introduced,
        NotificationShow,
        Open,
        Opening,
        PlanetBlink,
        PlanetIntro,
        Return,
        Reveal,
        Running,
        ScanWave,
        Scene,
        Show,
        SurfaceAppear,
        SurfaceEnter,
        SurfaceExit,
        Target,
        Untarget,
        VitalsDamageCritical,
        VitalsDamageSmall,
        VitalsGetItem,
        VitalsHealCritical,
        VitalsInjuryCutInReset,
        VitalsInjuryFrameCutIn,
    }
}
