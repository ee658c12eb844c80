/*
 * Drives one hotbar cell's gauge: either a row of ticks or a row of fill blocks, plus an optional
 * low mark and the gauge number. For pull readings it shows a PULL word, a pull count and a key
 * cap instead. VisorFrameHotbarBars supplies every reading, level and placement. This class
 * creates its mesh pairs and prompt labels lazily, and rebuilds the block mesh only when capacity
 * or hollowness changes. It marks vertices dirty only when a shape, ink or level actually moved.
 * SetNumber or SetPrompt sets the content, Draw places and lights it, and Light can refresh levels
 * alone.
 */
using System;
using UnityEngine;
using SYVADEX.Themes.Shared;
using TMPro;

namespace SYVADEX.Themes.Immersive {
    /// <summary>
    /// THE GAUGE MESHES (VisorFrameHotbarBars): one cell's ticks or fill
    /// blocks, a low-charge mark, the gauge number, and the pull prompt -
    /// placed on the cell's shear, scaled and lit by the writer.
    /// </summary>
    internal sealed class VisorFrameHotbarBar {
        /// <summary>
        /// Indices into the parts array: entries 0 to 9 are the tick meshes, 10 is the filled
        /// block, 11 the open block and 12 the mark.
        /// </summary>
        private const int FilledPart = 10;
        private const int OpenPart = 11;
        internal const int MarkPart = 12;
        private const string PullWord = "PULL";

        private readonly Transform _root;
        private readonly VisorMeshPart[] _parts;
        private readonly TMP_FontAsset _font;
        private readonly Sprite _sheet;
        private readonly VisorFrameLabel _number;
        private VisorFrameMeshPair _ticks, _blocks, _mark;
        private VisorFrameLabel _word;
        private VisorFrameLabel _pulls;
        private VisorFrameKeyCap _key;
        private float _wordWidth;
        private float _pullsWidth;
        private VisorHudLight _light;
        private int _capacity;
        private bool _hollow;
        /// <summary>
        /// Measured number widths cached by digit count minus one. A value of 0 means not yet
        /// measured.
        /// </summary>
        private readonly float[] _digitWidths = new float[3];
        /// <summary>
        /// -1 matches no shown number, so the first SetNumber always sets the text.
        /// </summary>
        private int _shownNumber = -1;

        internal VisorFrameHotbarBar(Transform root, VisorMeshPart[] parts,
            TMP_FontAsset font, Sprite sheet, VisorHudLight light) {
            _root = root;
            _parts = parts;
            _font = font;
            _sheet = sheet;
            _light = light;
            _number = new VisorFrameLabel(root, "BarNumber", font,
                12.7f, 0f, TextAlignmentOptions.BaselineLeft,
                ImmersiveStyle.Frame, false, 0f, false);
            _number.UseLight(light);
        }

        internal static VisorMeshPart[] CopyParts() {
            // Returns null when the theme draws no bars or any named part is missing, so callers
            // must handle a null array. The array has one slot beyond the named parts. The mark
            // slot stays null when the small triangle is not drawn.
            if (!ImmersiveThemePackage.DrawsHotbarBars(ThemeBundlePrefabAssets.Instance)) return null;
            string[] names = ImmersiveThemePackage.HotbarBarParts;
            var parts = new VisorMeshPart[names.Length + 1];
            for (int i = 0; i < names.Length; i++) {
                parts[i] = ImmersiveThemePackage.Part(names[i]);
                if (parts[i] == null) return null;
            }
            if (ImmersiveThemePackage.DrawsWarningTriangleSmall(ThemeBundlePrefabAssets.Instance)) {
                parts[MarkPart] = ImmersiveThemePackage.Part("warning-small-triangle");
            }
            return parts;
        }

        internal void SetNumber(VisorFrameHotbarBars bars, int slot) {
            // Leaving prompt mode first hides any PULL word, count and key cap.
            HidePrompt();
            _number.Show(true);
            int shown = bars.Number(slot);
            // Text and width refresh only when the number changes. Going from 9 to 12 measures the
            // two-digit width once, and later two-digit numbers reuse it.
            if (shown != _shownNumber) {
                _shownNumber = shown;
                _number.SetText(bars.Text(slot));
                int digits = VisorFrameHotbarBars.Digits(shown) - 1;
                // A cached width that is not above zero, NaN included, is measured again.
                if (!(_digitWidths[digits] > 0f)) _digitWidths[digits] = _number.Measure();
                bars.SetNumberWidth(slot, _digitWidths[digits]);
            }
        }

        internal void SetPrompt(VisorFrameHotbarBars bars, int slot, string reload) {
            _number.Show(false);
            Enable(_ticks, false);
            Enable(_blocks, false);
            Enable(_mark, false);
            // The prompt labels and key cap are built on first use and then kept. The fixed PULL
            // word is measured only at that point.
            if (_word == null) {
                _word = PromptLabel("PullWord");
                _word.SetSpacing(1.626898f);
                _word.SetText(PullWord);
                _wordWidth = _word.Measure();
                _pulls = PromptLabel("Pulls");
                _key = new VisorFrameKeyCap(_root, "PullKey", _font, _sheet, _light);
                _key.SetInk(ImmersiveStyle.Warning, 1f);
            }
            // The count's width is measured again only when SetText reports that the text changed.
            if (_pulls.SetText(bars.PullText(slot))) _pullsWidth = _pulls.Measure();
            _key.SetLabel(reload);
            // A hidden key cap counts as zero width, so the layout leaves no room for it.
            bars.SetPromptWidths(slot, _wordWidth, _key.Shown ? _key.Width : 0f,
                _key.Shown ? _key.MinWidth : 0f, _pullsWidth);
        }

        internal bool SetKey(string reload) {
            // False when no prompt has been built yet. Otherwise, whatever the key cap's SetLabel
            // reports.
            return _key != null && _key.SetLabel(reload);
        }

        internal void Draw(VisorFrameHotbarBars bars, int slot, in VisorHotbarBarPlace place,
            float lit, float scale) {
            // Pull readings show only the prompt. The number, meshes and lighting are skipped.
            if (bars.Kind(slot) == VisorHotbarGaugeKind.Pull) {
                DrawPrompt(in place);
                return;
            }
            _number.SetColour(bars.NumberWarns(slot) ? ImmersiveStyle.Warning : ImmersiveStyle.Frame);
            _number.Place(place.NumberX, place.Baseline, 0f, 0f, 0f);
            bool ticked = bars.Ticked(slot);
            if (ticked) PlaceTicks(bars, slot, in place, scale);
            else PlaceBlocks(bars, slot, in place, scale);
            // Everything is placed before lighting and enabling, so a pair created on this call is
            // shaped before it shows. The row not in use is switched off.
            bool marked = PlaceMark(in place);
            Light(bars, slot, lit);
            Enable(_ticks, ticked);
            Enable(_blocks, !ticked);
            Enable(_mark, marked);
        }

        /// <summary>
        /// Surface-light levels for the number, the ticks or blocks, and the
        /// low mark; only the levels that moved dirty their meshes.
        /// </summary>
        internal void Light(VisorFrameHotbarBars bars, int slot, float lit) {
            if (bars.Kind(slot) == VisorHotbarGaugeKind.Pull) {
                return;
            }
            float level = bars.NumberLevel(lit, slot);
            _number.SetLevel(level);
            bool ticked = bars.Ticked(slot);
            // Precondition: Draw must already have created the pair for the current mode, or
            // meshes is null here.
            VisorFrameMeshPair meshes = ticked ? _ticks : _blocks;
            long bar = VisorFrameCost.Begin();
            VisorMeshGroup group = meshes.Group;
            bool dirty = false;
            // Ticks always light all ten parts. Blocks light the capacity filled parts and, when
            // hollow, the open parts stored after them at capacity + i.
            if (ticked) {
                for (int i = 0; i < FilledPart; i++) dirty |= group.SetLevel(i, bars.TickLevel(lit, slot, i));
            } else {
                for (int i = 0; i < _capacity; i++) {
                    dirty |= group.SetLevel(i, bars.FilledLevel(lit, slot, i, _hollow));
                    if (_hollow) dirty |= group.SetLevel(_capacity + i, bars.OpenLevel(lit, slot, i));
                }
            }
            // Each SetLevel reports whether it changed anything. OR-ing the results lets a single
            // dirty call cover the whole row.
            if (dirty) Dirty(meshes);
            // The low mark is lit only while the cell's charge is low.
            if (_mark != null && bars.ChargeLow(slot) && _mark.Group.SetLevel(0, level)) {
                Dirty(_mark);
            }
            VisorFrameCost.End(4, bar);
        }

        internal void Hide() {
            _number.Show(false);
            Enable(_ticks, false);
            Enable(_blocks, false);
            Enable(_mark, false);
            HidePrompt();
        }

        internal void UseLight(VisorHudLight light) {
            _light = light;
            _ticks?.UseLight(light);
            _blocks?.UseLight(light);
            _mark?.UseLight(light);
            _number.UseLight(light);
            _word?.UseLight(light);
            _pulls?.UseLight(light);
            _key?.UseLight(light);
        }

        private void DrawPrompt(in VisorHotbarBarPlace place) {
            // A Whole fit shows the PULL word at the left edge. Any other fit drops it.
            bool whole = place.Fit == VisorPullFit.Whole;
            _word.Show(whole);
            if (whole) {
                // The word's height follows the shear line through the origin: origin (100, 20),
                // shear 0.2 and left 90 give y = 20 + 0.2 * -10 = 18.
                _word.Place(place.Left, place.OriginY + place.Shear * (place.Left - place.OriginX),
                    place.Shear, 0f, 0f);
            }
            _pulls.Place(place.NumberX, place.Baseline, place.Shear, 0f, 0f);
            _pulls.Show(true);
            // The key cap shows only when ink reaches right of the origin. A Cut fit clips it to
            // that span; otherwise it keeps its full width.
            if (place.InkRight > place.OriginX) {
                _key.Draw(place.OriginX,
                    place.Fit == VisorPullFit.Cut ? place.InkRight - place.OriginX : _key.Width,
                    place.OriginX, place.OriginY, place.Shear);
            } else {
                _key.Hide();
            }
        }

        private void HidePrompt() {
            // All three prompt parts are created together, so a null word means there is nothing
            // to hide.
            if (_word == null) return;
            _word.Show(false);
            _pulls.Show(false);
            _key.Hide();
        }

        private VisorFrameLabel PromptLabel(string name) {
            var label = new VisorFrameLabel(_root, name, _font, 12.7f, 1f,
                TextAlignmentOptions.BaselineLeft, ImmersiveStyle.Warning, false, 0f, false);
            label.UseLight(_light);
            return label;
        }

        private void PlaceTicks(VisorFrameHotbarBars bars, int slot, in VisorHotbarBarPlace place,
            float scale) {
            if (_ticks == null) {
                var parts = new VisorMeshPart[FilledPart];
                // The first ten parts are the tick meshes, one per tick.
                Array.Copy(_parts, parts, parts.Length);
                _ticks = Create("TickBar", new VisorMeshGroup(parts));
            }
            _ticks.Place(place.OriginX, place.OriginY, place.Shear, 1f);
            long began = VisorFrameCost.Begin();
            VisorMeshGroup group = _ticks.Group;
            bool dirty = false;
            for (int i = 0; i < FilledPart; i++) {
                // Only the X shift for the current scale is reshaped per tick.
                dirty |= group.Reshape(i, VisorFrameHotbarBars.TickShift(i, scale), 0f,
                    VisorMeshAxis.X, float.NaN, float.NaN);
                dirty |= group.SetInk(i, bars.TickWarns(slot, i)
                    ? (Color32?)ImmersiveStyle.Warning : null);
            }
            if (dirty) Dirty(_ticks);
            VisorFrameCost.End(4, began);
        }

        private bool PlaceMark(in VisorHotbarBarPlace place) {
            // False when the place has no mark or the theme has no small triangle, which also
            // keeps the mark mesh from ever being made.
            if (!place.Marked || _parts[MarkPart] == null) return false;
            if (_mark == null) {
                _mark = Create("LowMark", new VisorMeshGroup(new[] { _parts[MarkPart] }));
            }
            _mark.Place(place.MarkX, place.MarkY, place.Shear, 1f);
            return true;
        }

        private void PlaceBlocks(VisorFrameHotbarBars bars, int slot, in VisorHotbarBarPlace place,
            float scale) {
            int capacity = bars.Capacity(slot);
            // Hollowness depends on block width at this scale, so a scale change alone can switch
            // between solid and outlined blocks.
            bool hollow = VisorFrameHotbarBars.Hollow(VisorFrameHotbarBars.BlockWidth(capacity, scale));
            // The block mesh is rebuilt only when capacity or hollowness differs. Capacity 6 with
            // hollow blocks gives 12 parts: 6 filled, then 6 open.
            if (_blocks == null || capacity != _capacity || hollow != _hollow) {
                var parts = new VisorMeshPart[hollow ? 2 * capacity : capacity];
                for (int i = 0; i < capacity; i++) {
                    parts[i] = _parts[FilledPart];
                    if (hollow) parts[capacity + i] = _parts[OpenPart];
                }
                VisorFrameMeshPair old = _blocks;
                _blocks = Create("BlockBar", new VisorMeshGroup(parts));
                _capacity = capacity;
                _hollow = hollow;
                // The replaced pair is switched off and both of its objects destroyed, so rebuilds
                // do not pile up objects under the root.
                if (old != null) {
                    VisorFrameUtility.Enable(old, false);
                    UnityEngine.Object.Destroy(old.Under.gameObject);
                    UnityEngine.Object.Destroy(old.Light.gameObject);
                }
            }
            _blocks.Place(place.OriginX, place.OriginY, place.Shear, 1f);
            long began = VisorFrameCost.Begin();
            VisorMeshGroup group = _blocks.Group;
            bool dirty = false;
            for (int i = 0; i < capacity; i++) {
                float shift, size;
                // Block yields each block's shift and size. A hollow block's open part takes the
                // same shape, so the outline sits on the fill.
                VisorFrameHotbarBars.Block(i, capacity, scale, out shift, out size);
                dirty |= group.Reshape(i, shift, size, VisorMeshAxis.X, float.NaN, float.NaN);
                if (hollow) {
                    dirty |= group.Reshape(capacity + i, shift, size, VisorMeshAxis.X, float.NaN, float.NaN);
                }
            }
            if (dirty) Dirty(_blocks);
            VisorFrameCost.End(4, began);
        }

        private VisorFrameMeshPair Create(string name, VisorMeshGroup group) {
            VisorFrameMeshPair pair = VisorFrameMeshPair.Create(_root, name, group);
            // Each pair takes the current light when made, so pairs created after UseLight still
            // match.
            pair.UseLight(_light);
            return pair;
        }

        private static void Dirty(VisorFrameMeshPair pair) {
            // The under and light graphics both draw this group, so both must rebuild.
            pair.Under.SetVerticesDirty();
            pair.Light.SetVerticesDirty();
        }

        private static void Enable(VisorFrameMeshPair pair, bool on) {
            if (pair != null) VisorFrameUtility.Enable(pair, on);
        }
    }
}
