/*
 * Contracts between the scan and visor code and their views: notification entries, tip rows, the
 * scan overlay, meter readers, and scan wave values. ScanChanges flags mark which parts of the
 * scan changed, and the other enums name scan edges, label classes and surface roles.
 */
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

internal interface IVisorNotificationEntries
{
    void SetEntry(HudNotificationLane lane, int index, NotificationEntry entry);
}

internal interface IVisorTipRows
{
    /// <summary>
    /// The count tells how many entries of rows to use. The timing values and the cursor state are
    /// passed in the same call.
    /// </summary>
    void SetRows(ControlTipRow[] rows, int count, float entrance, float idle, float quiet, PromptCursorState cursor);
}

internal interface IScanOverlay
{
    /// <summary>
    /// Show takes the HUD manager and returns a bool result.
    /// </summary>
    bool Show(HUDManager hud);
    void Present(ScanViewModel model);
    void Hide();
    void PlayWave();
    int DrawnSlotCount { get; }
    void Destroy();
}

internal interface IHudMeterReader
{
    /// <summary>
    /// TryRead fills the meter's fill value when it succeeds.
    /// </summary>
    bool Available { get; }
    bool TryRead(out float fill);
}

/// <summary>
/// Alive reports whether the wrapped value still exists. Read and Write move the float value in or
/// out.
/// </summary>
internal interface IScanWaveValue
{
    bool Alive { get; }
    float Read();
    void Write(float value);
}

/// <summary>
/// Colour counterpart of IScanWaveValue, which also exposes the bloom intensity and dirt values as
/// child IScanWaveValues.
/// </summary>
internal interface IScanWaveColor
{
    bool Alive { get; }
    IScanWaveValue BloomIntensity { get; }
    IScanWaveValue BloomDirt { get; }
    Color Read();
    void Write(Color color);
}

internal interface IScanModelView
{
    void Present(ScanViewModel model);
}

/// <summary>
/// All equals 15, which is Visibility | Text | Style | Position (1 + 2 + 4 + 8).
/// </summary>
[System.Flags]
internal enum ScanChanges
{
    None = 0,
    Visibility = 1,
    Text = 2,
    Style = 4,
    Position = 8,
    All = 15
}

internal enum ScanEdge
{
    None,
    Left,
    Right,
    Bottom,
    Top
}

internal enum ScanLabelClass
{
    Location,
    Enemy,
    Scrap
}

/// <summary>
/// The scan surface is stock, rendered, or yielded.
/// </summary>
internal enum ScanSurfaceRole
{
    Stock,
    Rendered,
    Yielded
}
