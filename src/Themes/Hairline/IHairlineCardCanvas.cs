using System;
using UnityEngine;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The contract card's surface that HairlineContractPaint writes to.
/// </summary>
internal interface IHairlineCardCanvas
{
    /// <summary>Sets the beat the paint advances on; call before ListenToBeat.</summary>
    void Bind(Action beat);

    void WriteHeader(Color tag, Color glyph);

    /// <summary>Rows 0 to 3 are objectives and row 4 is the side row.</summary>
    void WriteRow(int row, Color tint, float alpha);

    void ListenToBeat(bool on);
}
