using System;
using UnityEngine;

namespace SYVADEX.Themes.Immersive;

/// <summary>Holds the scrap count seen when a scan total is first shown.</summary>
internal struct VisorScanCount
{
        private string _text;
        private int _count;
        private bool _held;

        /// <summary>Latch the first live count per total and release it when the total hides.</summary>
        internal int Latch(string text, bool shown, int live)
        {
            if (!shown)
            {
                _held = false;
                _text = null;
                return live;
            }

            if (!_held || !string.Equals(text, _text, StringComparison.Ordinal))
            {
                _held = true;
                _text = text;
                _count = live;
            }

            return _count;
        }
}

/// <summary>Feeds the Visor scan model from the scanner's live slots.</summary>
internal static class VisorScanFeed
{
        /// <summary>Feed one tick of slots; returns the visible count and the latched scrap count.</summary>
        internal static int Feed(ScanViewModel model, VisorScanModel scan, ref VisorScanCount count, out int scrap)
        {
            int lit = 0;
            int live = 0;
            for (int i = 0; i < scan.Count; i++)
            {
                ScanSlot slot = model.Slot(i);
                ScanNodeProperties node = slot.Node;
                bool present = node != null;
                bool visible = present && slot.Visible;
                // Invisible or empty slots are fed id 0.
                scan.Feed(i, visible ? node.GetInstanceID() : 0, slot.Class,
                    VisorScanTable.TwoLines(slot.Class, slot.Subtext));
                if (visible) lit++;
                // Counts present nodes of type 2 whether they are visible or not.
                if (present && node.nodeType == 2) live++;
            }

            ScanTotal total = model.Total;
            // A null total counts as hidden, so the live count passes through.
            scrap = count.Latch(total?.Text, total != null && total.Visible, live);
            return lit;
        }

        /// <summary>Live view pose (centre and gain) from the frame and screen corners.</summary>
        internal static bool View(VisorScanModel scan, Vector2[] frame, Vector2[] screen,
            out float centreX, out float centreY, out float gainX, out float gainY)
        {
            VisorPictureView view;
            bool live = VisorPictureView.Of(frame, screen, out view);
            // The outputs are copied even when the view is not live; only the scan model is left
            // untouched then.
            centreX = view.CentreX;
            centreY = view.CentreY;
            gainX = view.GainX;
            gainY = view.GainY;
            if (!live) return false;

            scan.View(centreX, centreY, gainX, gainY, view.Aspect);
            return true;
        }
}
