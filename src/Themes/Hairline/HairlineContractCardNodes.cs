/*
 * Looks up the contract card's header graphics and five row slots, four objectives and one side
 * row, by path under the instance root, and hands them to a HairlineContractPaint with an unscaled
 * clock. WriteHeader and WriteRow push colors and row alpha, skipping any node not found, and Bind
 * plus ListenToBeat hook a callback onto Canvas.willRenderCanvases.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Resolves the real contract card's surface for the paint.
/// </summary>
internal sealed class HairlineContractCardNodes : IHairlineCardCanvas
{
    private const int Rows = 5;
    private const int ObjectiveRows = 4;
    private const string SidePath = "Rows/Side";

    private readonly Graphic? _tag;
    private readonly Graphic? _title;
    private readonly Graphic? _icon;

    private readonly CanvasGroup?[] _groups = new CanvasGroup?[Rows];
    private readonly Graphic?[] _boxes = new Graphic?[Rows];
    private readonly Graphic?[] _dones = new Graphic?[Rows];
    private readonly Graphic?[] _texts = new Graphic?[Rows];

    private Canvas.WillRenderCanvases? _beat;

    private HairlineContractCardNodes(Transform root)
    {
        _tag = HairlineContractChrome.Find<Image>(root, "HeaderDock/Header");
        _title = HairlineContractChrome.Find<TMPro.TextMeshProUGUI>(root, "HeaderDock/Header/Title");
        _icon = HairlineContractChrome.Find<Image>(root, "HeaderDock/Header/Icon");

        for (int i = 0; i < _groups.Length; i++)
        {
            // Rows 0 to 3 take the objective paths and row 4 the side row; each row's box, done
            // mark and text sit under that path.
            string path = i < ObjectiveRows
                ? ZENRIRIXCompany.Experience.UITheme.HudPrefabContract.ContractCardPath.Objective(i)
                : SidePath;
            _groups[i] = HairlineContractChrome.Find<CanvasGroup>(root, path);
            _boxes[i] = HairlineContractChrome.Find<Image>(root, path + "/Box");
            _dones[i] = HairlineContractChrome.Find<Image>(root, path + "/Done");
            _texts[i] = HairlineContractChrome.Find<TMPro.TextMeshProUGUI>(root, path + "/Text");
        }
    }

    /// <summary>
    /// Resolves the paint seam's surface, or null where there is no card.
    /// </summary>
    internal static IHairlineCardPaint? Attach(Transform? instanceRoot)
    {
        if (instanceRoot == null) return null;

        HairlineContractCardNodes nodes = new(instanceRoot);

        return new HairlineContractPaint(nodes, UnscaledClock);
    }

    /// <summary>
    /// Stored once so ListenToBeat adds and removes the same delegate; before Bind it is null, and
    /// subscribing null changes nothing.
    /// </summary>
    public void Bind(Action beat) => _beat = new Canvas.WillRenderCanvases(beat);

    public void WriteHeader(Color tag, Color glyph)
    {
        Write(_tag, tag);
        Write(_title, glyph);
        Write(_icon, glyph);
    }

    public void WriteRow(int row, Color tint, float alpha)
    {
        // The row must be 0 to 4; any other index throws from the arrays.
        Write(_boxes[row], tint);
        Write(_dones[row], tint);
        Write(_texts[row], tint);
        if (_groups[row] != null) _groups[row]!.alpha = alpha;
    }

    public void ListenToBeat(bool on)
    {
        // Each true call adds another subscription, so on and off calls need to pair up.
        if (on) Canvas.willRenderCanvases += _beat;
        else Canvas.willRenderCanvases -= _beat;
    }

    private static void Write(Graphic? graphic, Color color)
    {
        if (graphic != null) graphic.color = color;
    }

    /// <summary>
    /// Unscaled time keeps advancing when Time.timeScale is zero, so this clock keeps running while
    /// the game is paused.
    /// </summary>
    private static readonly Func<float> UnscaledClock = () => Time.unscaledTime;
}
