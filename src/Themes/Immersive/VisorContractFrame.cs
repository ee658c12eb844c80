using System;

namespace SYVADEX.Themes.Immersive
{
    // <summary>
    // One moment of the contract card's print-in: how far the line has drawn, how many title and line glyphs
    // stand, whether the end tick and the timer show, and where the two carets sit.  Settled is the resting frame.
    // </summary>
    internal struct VisorContractFrame
    {
        internal Single LineShare;
        internal Boolean EndTick;
        internal Int32 TitleChars;
        internal Boolean TitleCaret;
        internal Single TitleCaretX, TitleCaretY;
        internal Boolean Timer;
        internal Int32 Printed;
        internal Boolean LineCaret;
        internal Single LineCaretX, LineCaretY;
        internal Boolean Settled;
    }
}
