using System;

namespace SYVADEX
{
    // Ordering and buffer routing for the visible stage chain.
    internal static class VisorStageChain
    {
        internal const int Glass = 0;
        internal const int Rain = 1;
        internal const int Crack = 2;
        internal const int Blood = 3;
        internal const int Fog = 4;
        internal const int Debug = 5;
        /// <summary>
        /// StageCount follows Debug, so a new last stage must change this line and StageNames.
        /// </summary>
        internal const int StageCount = Debug + 1;

        /// <summary>
        /// Indexed by the stage constants above; the order must match them.
        /// </summary>
        internal static readonly string[] StageNames = { "Glass", "Rain", "Crack", "Blood", "Fog", "Debug" };

        // Writes the active stages into order in stage order; returns how many were written.
        internal static int Collect(bool[] active, int[] order)
        {
            if (active == null || order == null) return 0;
            // Stages past the end of active count as inactive, and an order array that is too
            // short truncates the chain.
            int stages = Math.Min(StageCount, active.Length);
            int count = 0;
            for (int stage = 0; stage < stages && count < order.Length; stage++)
            {
                if (active[stage]) order[count++] = stage;
            }

            return count;
        }

        // A non-empty chain pays one extra copy on top of one blit per stage.
        internal static int BlitCount(int activeCount)
        {
            // For example, 3 active stages cost 4 blits.
            return activeCount <= 0 ? 0 : 1 + activeCount;
        }

        internal static bool NeedsSecondFrame(int activeCount)
        {
            // With one stage, Step reads the frame copy and writes the camera, so a second buffer
            // is needed only from two stages on.
            return activeCount >= 2;
        }

        // Source and destination buffers for step i of a count-step chain. Even steps read the frame
        // copy and odd steps the second frame; the last step always writes the camera.
        internal static void Step(int step, int activeCount, out VisorChainBuffer source, out VisorChainBuffer destination)
        {
            if (step < 0 || step >= activeCount)
                throw new ArgumentOutOfRangeException(nameof(step), step,
                    "step must be in [0, " + activeCount + ").");

            // Example with 3 steps: 0 Frame→FrameB, 1 FrameB→Frame, 2 Frame→Camera. With 2
            // steps: 0 Frame→FrameB, 1 FrameB→Camera.
            bool firstStep = (step & 1) == 0;
            source = firstStep ? VisorChainBuffer.Frame : VisorChainBuffer.FrameB;
            destination = step == activeCount - 1
                ? VisorChainBuffer.Camera
                : (firstStep ? VisorChainBuffer.FrameB : VisorChainBuffer.Frame);
        }
    }
}
