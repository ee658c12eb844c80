using System;

namespace SYVADEX
{
    // Round and teardown iteration shared by the reset entry points. The condensation suppression plan
    // is reset before any stage.
    internal static class VisorStageResets
    {
        // Guarded per stage: a throw in one stage's reset is reported and the rest still run.
        internal static void Round(int stageCount, Action<int> resetStage, Action<int, Exception> onFailed)
        {
            // This call sits outside the per-stage guard, so a throw here stops the whole round.
            VisorCondensationSuppression.ResetPlan();
            for (int stage = 0; stage < stageCount; stage++)
            {
                try { resetStage(stage); }
                catch (Exception exception) { onFailed(stage, exception); }
            }
        }

        // A full round, then the renderer release.
        internal static void Session(int stageCount, Action<int> resetStage,
            Action<int, Exception> onFailed, Action release)
        {
            Round(stageCount, resetStage, onFailed);
            // Release runs only after Round returns, so every stage has been reset before the
            // renderer goes.
            release();
        }
    }
}
