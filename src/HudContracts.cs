/*
 * Shared contracts for the HUD: enums for pulse colour steps, stock HUD parts, weight units and
 * tooltip styles, and interfaces for posing tooltips, hosting the scrap-collected theme, loading
 * theme assets and finding the vitals root. The generic parameters keep the asset and tooltip
 * contracts free of concrete engine types.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Steps for a pulse colour: do nothing, write the pulse colour, or go back to the base colour.
/// </summary>
internal enum PulseColorStep
{
    None,
    Write,
    RetireToBase
}

internal enum StockPart
{
    Chat,
    Weight,
    SprintMeter,
    SelfRed,
    InsanityMeter,
    OxygenMeter,
    HandsFull,
    ScanFade
}

/// <summary>
/// Public, with Auto placed beside the two fixed units.
/// </summary>
public enum WeightUnit
{
    Auto,
    Pounds,
    Kilograms
}

internal enum VanillaTooltipType
{
    Vanilla,
    Straightened,
    Minimal
}

/// <summary>
/// Capture returns a state that Restore can put back on the same line later. Pose applies one of
/// the tooltip styles.
/// </summary>
internal interface IVanillaTooltipPoser<TLine, TState> where TLine : class
{
    TState Capture(TLine line);
    void Restore(TLine line, TState state);
    void Pose(TLine line, VanillaTooltipType type);
    bool BuildLabels(int count);
    void DestroyLabels();
}

internal interface IScrapCollectedThemeHost
{
    int CardCount { get; }
    RectTransform GetCardRect(int index);
    TextMeshProUGUI GetCardHeader(int index);
    TextMeshProUGUI GetCardValue(int index);
    /// <summary>
    /// The nullable return lets a card have no item.
    /// </summary>
    ScrapCollectedCardItem? GetCardItem(int index);
    Transform GetCardItemAnchor(int index);
    int CueCard { get; }
}

/// <summary>
/// Every asset type is a reference type, so loads can return null. Font loads also report a failure
/// string through an out parameter.
/// </summary>
internal interface IUiThemeAssetSource<TFont, TSprite, TPrefab, TMesh>
    where TFont : class
    where TSprite : class
    where TPrefab : class
    where TMesh : class
{
    string ReadManifest(string address);
    bool Contains(string address);
    TFont LoadStaticFont(string address, out string failure);
    /// <summary>
    /// Builds a font at run time from a source address. ReleaseBuiltFont is its counterpart for
    /// disposing of it.
    /// </summary>
    TFont BuildDynamicFont(string sourceAddress, out string failure);
    TSprite LoadSprite(string address);
    TPrefab LoadPrefab(string address);
    HudPrefabSnapshot CapturePrefab(TPrefab prefab);
    TMesh LoadMesh(string address);
    /// <summary>
    /// Returns a failure description for a mesh that was loaded.
    /// </summary>
    string MeshFailure(TMesh mesh);
    void AttachFallbacks(TFont font, IReadOnlyList<TFont> fallbacks);
    void ReleaseBuiltFont(TFont font);
    void Close();
}

internal interface IVitalsLookSink
{
    Transform OutsideRoot(HudSurfaceRenderer renderer);
}
