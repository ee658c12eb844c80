// Stand-in for the core mod's ZENRIRIXCore.Modules.Hud.UiPresentationSeams: hooks one mod sets for the others
// to call or read (the performance report restyle and applicator, the round-end presentation probe, the
// protected hotbar-slot resolver source). They hold what was set; null means nobody set one.
using System;

namespace ZENRIRIXCore.Modules.Hud
{
    public static class UiPresentationSeams
    {
        public static Action<HUDManager> PerformanceReportRestyle { get; set; }
        public static Action<HUDManager> PerformanceReportApplicator { get; set; }
        public static Func<bool> RoundEndPresentationActiveProbe { get; set; }
        public static Func<Func<int, bool>> ProtectedSlotResolverSource { get; set; }
    }
}
