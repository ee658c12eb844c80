/*
 * Wraps HudStockRestoreLedger.Apply for each themed property of a surface. Each helper passes a
 * fixed key, a getter and setter for the live value, a function from the stock value to the themed
 * value, and a liveness check. InkColor turns an ink enum into a colour. The shadow and
 * corner-mark helpers build chrome objects. HairlineTextInk hooks a text's pre-render event and
 * rewrites vertex colours each time the text meshes are rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;
using Object = UnityEngine.Object;

namespace SYVADEX.Themes.Hairline
{
    #region Shared restore mechanics

    /// <summary>
    /// The hairline surface's ledger helpers: each repaint records the live stock value under
    /// its key, applies the themed value and gives the stock value back on restore.
    /// </summary>
    internal static class HairlineUpgradesHudChrome
    {
        /// <summary>
        /// Each key names the property its helper touches; both TrackColor overloads share
        /// ColorKey.
        /// </summary>
        private const string ColorKey = "color";
        private const string SpacingKey = "characterSpacing";
        private const string FontStyleKey = "fontStyle";
        private const string FontKey = "font";
        private const string FontSizeKey = "fontSize";
        private const string AutoSizeKey = "enableAutoSizing";

        /// <summary>
        /// Ink and any value not named here fall through to plain Ink; Grid is ink at 30% alpha,
        /// Plate is black at 45%, MenuDim is ink at MenuDimAlpha.
        /// </summary>
        internal static Color InkColor(HairlineUpgradesInk ink) =>
            ink == HairlineUpgradesInk.InkDim ? HairlineStyle.InkDim
            : ink == HairlineUpgradesInk.Accent ? HairlineStyle.Accent
            : ink == HairlineUpgradesInk.Danger ? HairlineStyle.Danger
            : ink == HairlineUpgradesInk.Grid ? UiPalette.WithAlpha(HairlineStyle.Ink, 0.3f)
            : ink == HairlineUpgradesInk.Plate ? new Color(0f, 0f, 0f, 0.45f)
            : ink == HairlineUpgradesInk.MenuDim ? UiPalette.WithAlpha(HairlineStyle.Ink, HairlinePlayerMenuLook.MenuDimAlpha)
            : HairlineStyle.Ink;

        /// <summary>
        /// A null parent or a missing child yields null; a plain name makes Transform.Find search
        /// only direct children.
        /// </summary>
        internal static T Child<T>(Transform parent, string name) where T : Component =>
            parent != null && parent.Find(name) is Transform child ? child.GetComponent<T>() : null;

        /// <summary>
        /// The themed colour ignores the stock value, and the liveness check stops the ledger
        /// touching a destroyed graphic.
        /// </summary>
        internal static void TrackColor(HudStockRestoreLedger ledger, Graphic graphic, Color color)
            => ledger.Apply(graphic, ColorKey,
                () => graphic.color,
                value => graphic.color = value,
                _ => color,
                () => graphic != null);

        /// <summary>
        /// Derives the themed colour from the recorded stock colour, for example to keep its alpha.
        /// </summary>
        internal static void TrackColor(HudStockRestoreLedger ledger, Graphic graphic,
            System.Func<Color, Color> fromStock)
            => ledger.Apply(graphic, ColorKey,
                () => graphic.color,
                value => graphic.color = value,
                fromStock,
                () => graphic != null);

        internal static void TrackSpacing(HudStockRestoreLedger ledger, TMP_Text text, float spacing)
            => ledger.Apply(text, SpacingKey,
                () => text.characterSpacing,
                value => text.characterSpacing = value,
                _ => spacing,
                () => text != null);

        /// <summary>Adds the UPPERCASE bit to the line's stock style mask; the other stock styles survive.</summary>
        internal static void TrackUpperCase(HudStockRestoreLedger ledger, TMP_Text text)
            => ledger.Apply(text, FontStyleKey,
                () => text.fontStyle,
                value => text.fontStyle = value,
                stock => stock | FontStyles.UpperCase,
                () => text != null);

        internal static void TrackFont(HudStockRestoreLedger ledger, TMP_Text text, TMP_FontAsset font, Material material)
        {
            // A null font records nothing, so the text keeps its stock font.
            if (font == null) return;
            var themed = new HairlineFontPair(font, material != null ? material : font.material);
            // Font and material are recorded and written as one pair; mesh padding is refreshed
            // after every write, restore included.
            ledger.Apply(text, FontKey,
                () => HairlineFontPair.Read(text),
                pair => { pair.WriteTo(text); text.UpdateMeshPadding(); },
                _ => themed,
                () => text != null);
        }

        /// <summary>
        /// Turns auto sizing off regardless of stock, so a fixed size set through TrackFontSize
        /// holds.
        /// </summary>
        internal static void TrackAutoSizeOff(HudStockRestoreLedger ledger, TMP_Text text)
            => ledger.Apply(text, AutoSizeKey,
                () => text.enableAutoSizing,
                value => text.enableAutoSizing = value,
                _ => false,
                () => text != null);

        internal static void TrackFontSize(HudStockRestoreLedger ledger, TMP_Text text, float size)
            => ledger.Apply(text, FontSizeKey,
                () => text.fontSize,
                value => text.fontSize = value,
                _ => size,
                () => text != null);

        /// <summary>The hairline family's glyph shadow: an 80% drop, one pixel down and right.</summary>
        internal static Shadow AddShadow(Graphic graphic)
        {
            // A one-unit offset right and down with 80% black, scaled by the graphic's own alpha.
            Shadow shadow = graphic.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            shadow.effectDistance = new Vector2(1f, -1f);
            shadow.useGraphicAlpha = true;
            return shadow;
        }

        internal static void RemoveShadow(Shadow shadow)
        {
            if (shadow == null) return;
            // Object.Destroy takes effect later in the frame, so the shadow is disabled at once to
            // stop it drawing meanwhile.
            shadow.enabled = false;
            Object.Destroy(shadow);
        }

        /// <summary>One corner mark: two thin lines meeting at the corner.</summary>
        internal static RectTransform CreateCornerMark(RectTransform parent, string name,
            Vector2 corner, float arm, float stroke, Color color)
        {
            RectTransform root = HairlineChrome.CreateRect(parent, name);
            // Anchor and pivot share the corner, so the arm × arm box sits inside the parent at
            // that corner.
            root.anchorMin = root.anchorMax = corner;
            root.pivot = corner;
            root.anchoredPosition = Vector2.zero;
            root.sizeDelta = new Vector2(arm, arm);
            Image horizontal = HairlineChrome.CreateLine(root, name + "H", color,
                corner, corner, Vector2.zero, new Vector2(arm, stroke));
            horizontal.rectTransform.pivot = corner;
            // The vertical arm starts one stroke away from the corner, inward on the y axis, and
            // is arm − stroke tall. At a top corner with arm 10 and stroke 1.5, it is offset −1.5
            // and 8.5 tall, so the arms do not double up at the corner. Max keeps the height
            // non-negative when the stroke exceeds the arm.
            float sign = corner.y > 0.5f ? -stroke : stroke;
            Image vertical = HairlineChrome.CreateLine(root, name + "V", color,
                corner, corner, new Vector2(0f, sign),
                new Vector2(stroke, Mathf.Max(0f, arm - stroke)));
            vertical.rectTransform.pivot = corner;
            AddShadow(horizontal);
            AddShadow(vertical);
            return root;
        }
    }

    /// <summary>
    /// Live-bound text ink: recolors every vertex of a text to one ink before it renders,
    /// keeping each vertex's alpha scaled by the ink's alpha.
    /// </summary>
    internal sealed class HairlineTextInk
    {
        private readonly TMP_Text _text;
        private readonly Color32 _ink;
        /// <summary>
        /// Kept so Detach unsubscribes the same delegate that Attach subscribed.
        /// </summary>
        private readonly System.Action<TMP_TextInfo> _recolor;

        private HairlineTextInk(TMP_Text text, Color ink)
        {
            _text = text;
            _ink = ink;
            _recolor = Recolor;
        }

        internal TMP_Text Text => _text;

        internal static HairlineTextInk Attach(TMP_Text text, Color ink)
        {
            HairlineTextInk attachment = new HairlineTextInk(text, ink);
            text.OnPreRenderText += attachment._recolor;
            // Flags the text as changed so it rebuilds and the recolour shows without waiting for
            // another edit.
            text.havePropertiesChanged = true;
            return attachment;
        }

        internal void Detach()
        {
            // A destroyed text compares equal to null, in which case nothing is unsubscribed.
            if (_text == null) return;
            _text.OnPreRenderText -= _recolor;
            _text.havePropertiesChanged = true;
        }

        private void Recolor(TMP_TextInfo info)
        {
            TMP_MeshInfo[] meshes = info != null ? info.meshInfo : null;
            if (meshes == null) return;
            for (int i = 0; i < meshes.Length; i++)
            {
                Color32[] colors = meshes[i].colors32;
                if (colors == null) continue;
                // Only vertices in use are rewritten, capped by the array length. Alpha scales as
                // a × inkA / 255 in int arithmetic: 200 with ink alpha 128 gives 100, and the
                // result never exceeds 255.
                for (int j = 0, n = Mathf.Min(meshes[i].vertexCount, colors.Length); j < n; j++)
                    colors[j] = new Color32(_ink.r, _ink.g, _ink.b,
                        (byte)(colors[j].a * _ink.a / 255));
            }
        }
    }

    #endregion
}
