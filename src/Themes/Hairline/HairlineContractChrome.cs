using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Contract-card chrome helpers: the theme font and sprite lookup, node
/// lookup and removal, and the ledger-tracked stock properties.
/// </summary>
internal static class HairlineContractChrome
{
    /// <summary>
    /// The theme font.
    /// </summary>
    internal static TMP_FontAsset ThemeFont()
    {
        return HairlineStyle.Font(null);
    }

    /// <summary>
    /// A theme sprite by name; null when not shipped.
    /// </summary>
    internal static Sprite ThemeSprite(string name)
    {
        return HairlineStyle.Sprite(name);
    }

    /// <summary>
    /// Transform.Find plus GetComponent, null when either is missing.
    /// </summary>
    internal static T Find<T>(Transform root, string path) where T : Component
    {
        // root must be non-null. Only a missing node or a missing component yields null.
        Transform node = root.Find(path);
        return node != null ? node.GetComponent<T>() : null;
    }

    /// <summary>
    /// Deactivates and detaches a component's node, then destroys it.
    /// SetActive(false) covers the rest of this frame while Destroy takes
    /// effect at its end.
    /// </summary>
    internal static void DestroyDetached(Component component)
    {
        // Unity's == also treats a destroyed component as null, so a second call does nothing.
        if (component == null)
        {
            return;
        }

        GameObject node = component.gameObject;
        node.SetActive(false);
        // Destroy waits until the end of the frame. Detaching now keeps Transform.Find by name
        // from reaching the dying node for the rest of this frame.
        component.transform.SetParent(null, false);
        UnityEngine.Object.Destroy(node);
    }

    /// <summary>
    /// Records an enabled flag turned off, restorable.
    /// </summary>
    internal static void TrackDisabled(HudStockRestoreLedger ledger, Behaviour behaviour)
    {
        // The themed value is always false. The alive check uses Unity's null comparison, so a
        // destroyed behaviour reads as gone.
        ledger.Apply(
            behaviour,
            EnabledKey,
            () => behaviour.enabled,
            value => behaviour.enabled = value,
            _ => false,
            () => behaviour != null);
    }

    /// <summary>
    /// Records a stock font/material pair replaced by the theme, restorable.
    /// Without an explicit material the font's own material is used.
    /// </summary>
    internal static void TrackFont(
        HudStockRestoreLedger ledger,
        TMP_Text text,
        TMP_FontAsset font,
        Material material = null)
    {
        if (font == null)
        {
            return;
        }

        // The themed pair is fixed here, so a later change to font.material is not picked up.
        HairlineFontPair themed = new HairlineFontPair(
            font,
            material != null ? material : font.material);
        ledger.Apply(
            text,
            FontKey,
            () => HairlineFontPair.Read(text),
            pair => pair.WriteTo(text),
            _ => themed,
            () => text != null);
    }

    /// <summary>
    /// Records a graphic recoloured ink, restorable.
    /// </summary>
    internal static void TrackTint(HudStockRestoreLedger ledger, Graphic graphic)
    {
        // The palette is read each time the mapping runs, not when tracking begins. AdoptTint
        // decides what a restore keeps once the live colour has changed.
        ledger.Apply(
            graphic,
            ColorKey,
            () => graphic.color,
            value => graphic.color = value,
            stock => HairlineContractLook.MapTint(
                stock,
                UiThemeState.Palette,
                Inks),
            () => graphic != null,
            HairlineContractLook.AdoptTint);
    }

    /// <summary>
    /// Records OverrideColorTags turned on, restorable.
    /// </summary>
    internal static void TrackOverrideColorTags(
        HudStockRestoreLedger ledger,
        TMP_Text text)
    {
        ledger.Apply(
            text,
            OverrideColorTagsKey,
            () => text.overrideColorTags,
            value => text.overrideColorTags = value,
            _ => true,
            () => text != null);
    }

    /// <summary>
    /// Warns once per ledger, the first time a failure is recorded.
    /// </summary>
    internal static void WarnLedgerFailures(
        HudStockRestoreLedger ledger, ref int reported, string site)
    {
        int failures = ledger.Failures;
        if (failures == reported)
        {
            return;
        }

        // Warns only when the count moves off zero. For example, reported 0 and failures 2 warns;
        // a later 5 stays quiet. If failures drops back to 0, reported resets and the next failure
        // warns again.
        bool first = reported == 0;
        reported = failures;
        if (first)
        {
            UiPlugin.Log?.LogWarning(
                "[SYVADEX] Hairline " + site + " could not apply or restore a stock "
                + "property; further failures are not logged.");
        }
    }

    /// <summary>
    /// The inks the card's tints map onto.
    /// </summary>
    internal static readonly HairlineContractInks Inks = HairlineContractLook.WhiteInks(Color.white);

    /// <summary>
    /// Keys separate the properties of one target in the ledger, so each must be distinct.
    /// </summary>
    private const string FontKey = "font";
    private const string ColorKey = "color";
    private const string EnabledKey = "enabled";
    private const string OverrideColorTagsKey = "overrideColorTags";
}
