/*
 * Lays out the control tip column and the key pictures drawn from a shared sprite sheet. Set
 * copies up to twelve non-blank tip rows into a spare buffer and compares them with the last
 * input; only on a change does it swap the buffers, lay every row again and bump Version. Each row
 * gets a right-aligned label on its sloped baseline. In sheet mode a row also gets a key picture
 * to the label's right, whose quads VisorTipSheet.Picture appends to the column's shared quad
 * array. VisorTipKey turns a token and control path into a sheet cell and caption, and
 * VisorKeyPicture lays one such key on any line. VisorTipSheetGraphic holds a quad source and the
 * sheet sprite for drawing.
 */
using System;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// A textured strip between vertical edges at X0 and X1, with its own top and bottom Y at each
    /// edge so it can follow a sloped line; U0..U1 and V0..V1 give its sheet rectangle.
    /// </summary>
    internal struct VisorTipQuad
    {
        internal float X0, X1;
        internal float TopY0, BottomY0, TopY1, BottomY1;
        internal float U0, V0, U1, V1;

        /// <summary>
        /// Interpolates linearly between the edges, giving TopY0 at X0 and TopY1 at X1; X1 must
        /// differ from X0, and Picture only adds quads of positive width.
        /// </summary>
        internal float TopAt(float x) => TopY0 + (TopY1 - TopY0) * (x - X0) / (X1 - X0);
        internal float BottomAt(float x) => BottomY0 + (BottomY1 - BottomY0) * (x - X0) / (X1 - X0);
    }

    /// <summary>
    /// A laid key picture: its ink box as four corner Ys, its caption, and its quads as the range
    /// FirstQuad to FirstQuad + QuadCount in the quad array it was laid into.
    /// </summary>
    internal struct VisorTipPicture
    {
        internal VisorTipCell Cell;
        internal float InkLeft, InkRight;
        internal float InkTopLeft, InkBottomLeft, InkTopRight, InkBottomRight;
        internal VisorTipText Text;
        internal int FirstQuad, QuadCount;

        /// <summary>
        /// Interpolates along the ink's top edge between InkLeft and InkRight, which must differ.
        /// </summary>
        internal float InkTop(float x) => InkTopLeft
            + (InkTopRight - InkTopLeft) * (x - InkLeft) / (InkRight - InkLeft);

        internal float InkBottom(float x) => InkBottomLeft
            + (InkBottomRight - InkBottomLeft) * (x - InkLeft) / (InkRight - InkLeft);
    }

    /// <summary>
    /// The control tip column: at most twelve rows, stacked upward from the bottom row on
    /// sloped baselines. Set lays the rows out again only when the ordered input changes,
    /// and the column keeps the ink bounds of every label and picture it placed.
    /// </summary>
    internal sealed partial class VisorTipColumn : IVisorTipQuads
    {
        /// <summary>
        /// Twelve rows times the at most three quads Picture adds for one picture.
        /// </summary>
        internal const int MaxQuads = 36;

        private readonly VisorTipRow[] _rows = new VisorTipRow[12];
        private readonly VisorTipQuad[] _quads = new VisorTipQuad[MaxQuads];
        /// <summary>
        /// _current holds the laid input and _pending is filled by each Set. The two are swapped on
        /// a change, so Set never allocates.
        /// </summary>
        private Input[] _current = new Input[12];
        private Input[] _pending = new Input[12];
        private int _count;
        private VisorTextWidth _measure;
        private string _ellipsis;
        private bool _sheet;
        private int _quadCount;
        /// <summary>
        /// Union of the ink of every label and picture laid, reset at the start of Layout.
        /// </summary>
        private float _left, _top, _right, _bottom;

        /// <summary>
        /// Incremented each time Set lays the rows again, so readers can detect a new layout.
        /// </summary>
        internal int Version { get; private set; }
        internal int Count => _count;
        public int QuadCount => _quadCount;

        /// <summary>
        /// Falls linearly with the row's index from the bottom; fromBottom 0 gives 0.142695 and
        /// fromBottom 2 gives 0.119592.
        /// </summary>
        internal static float Slope(int fromBottom) => 0.142695f - 0.0115515f * fromBottom;
        /// <summary>
        /// Equals BaselineY(k, x) minus BaselineY(k + 1, x) for any k, since the per-row slope drop
        /// matches this x rate; it is 49.438 at x 2592 and widens to the right.
        /// </summary>
        internal static float Pitch(float x) => 49.438f + 0.0115515f * (x - 2592f);
        /// <summary>
        /// Y grows downward. At x 2592 the bottom row sits at 1329.271 and each higher row is
        /// 49.438 above it, so fromBottom 1 gives 1279.833.
        /// </summary>
        internal static float BaselineY(int fromBottom, float x) => 1329.271f
            - 49.438f * fromBottom + Slope(fromBottom) * (x - 2592f);

        /// <summary>
        /// Lifts a design height above the baseline, scaled by the local row pitch against a fixed
        /// reference, so text grows with the rows' spacing toward the right.
        /// </summary>
        private static float Above(int fromBottom, float x, float design) =>
            BaselineY(fromBottom, x)
            - design * 1.4538461f
                * (Pitch(x) / 49.439156f);

        internal static float Alpha(float entrance, float idle)
            => Alpha(entrance, idle, VisorTipsTable.FollowsEntranceFade,
                VisorTipsTable.FollowsIdleFade);

        /// <summary>
        /// Each fade applies only when its flag is set. With entrance 0.5 and idle 0.8, both flags
        /// give 0.4 and only the idle flag gives 0.8.
        /// </summary>
        internal static float Alpha(
            float entrance,
            float idle,
            bool followsEntrance,
            bool followsIdle)
            => (followsEntrance ? entrance : 1f) * (followsIdle ? idle : 1f);

        /// <summary>
        /// Combines the layer alpha with the tip alpha as the idle row lets it through,
        /// then with the HUD opacity.
        /// </summary>
        internal static float GroupAlpha(float layer, float entrance, float idle,
            ControlTipIdle idleRow) => layer * HudOpacity.Apply(
                idleRow.Effective(Alpha(entrance, idle)));

        internal static Color PictureTint => VisorFrameSpriteInk.Tint(1f);

        /// <summary>
        /// Clearing the measure makes the next Set compare as changed and lay out again, even with
        /// identical rows.
        /// </summary>
        internal void Reset() => _measure = null;

        /// <summary>
        /// Returns true only when the rows were laid again. The window start..start + count is
        /// clipped to the array, and a negative start begins at 0. Rows whose label and token are
        /// both blank are skipped without using a slot, and rows past the twelfth kept one are
        /// dropped.
        /// </summary>
        internal bool Set(ControlTipRow[] rows, int start, int count, VisorTextWidth measure,
            string ellipsis, bool sheet)
        {
            if (measure == null) throw new ArgumentNullException(nameof(measure));
            int pending = 0;
            int end = rows == null ? 0 : Math.Min(start + count, rows.Length);
            for (int i = Math.Max(start, 0); i < end && pending < 12; i++)
            {
                ref ControlTipRow row = ref rows[i];
                if (string.IsNullOrWhiteSpace(row.Label) && string.IsNullOrWhiteSpace(row.Token))
                    continue;
                // Only _pending is written here; _current stays as laid until the comparison
                // decides.
                ref Input input = ref _pending[pending++];
                input.Label = row.Label;
                input.Token = row.Token;
                input.Path = row.Path;
                input.Hold = row.Hold;
                input.Pad = row.Pad;
            }
            // A null ellipsis is treated as empty, so null and an empty string compare equal.
            ellipsis = ellipsis ?? string.Empty;
            // When nothing changed, the copy in _pending is simply overwritten by the next Set,
            // and Version stays.
            if (Same(pending, measure, ellipsis, sheet)) return false;
            Input[] swap = _current;
            _current = _pending;
            _pending = swap;
            _count = pending;
            _measure = measure;
            _ellipsis = ellipsis;
            _sheet = sheet;
            Layout();
            Version++;
            return true;
        }

        private bool Same(int pending, VisorTextWidth measure, string ellipsis, bool sheet)
        {
            // The measure delegates are compared by delegate equality; every string compares
            // ordinally and case-sensitively.
            if (pending != _count || measure != _measure || sheet != _sheet
                || !string.Equals(ellipsis, _ellipsis, StringComparison.Ordinal)) return false;
            for (int i = 0; i < _count; i++)
            {
                ref Input a = ref _current[i];
                ref Input b = ref _pending[i];
                if (a.Pad != b.Pad || a.Hold != b.Hold
                    || !string.Equals(a.Label, b.Label, StringComparison.Ordinal)
                    || !string.Equals(a.Token, b.Token, StringComparison.Ordinal)
                    || !string.Equals(a.Path, b.Path, StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Input row i is placed at fromBottom = count - 1 - i, so the first input row is on top.
        /// With three rows, input 0 has fromBottom 2 and input 2 lies on the bottom baseline.
        /// </summary>
        private void Layout()
        {
            _quadCount = 0;
            _left = _top = float.MaxValue;
            _right = _bottom = float.MinValue;
            for (int i = 0; i < _count; i++)
            {
                int fromBottom = _count - 1 - i;
                ref Input input = ref _current[i];
                ref VisorTipRow row = ref _rows[i];
                // The row slot is cleared so a picture from an earlier layout cannot survive on a
                // row that no longer has one.
                row = default(VisorTipRow);
                row.FromBottom = fromBottom;
                // Pictures appear only in sheet mode; otherwise the key is written into the label
                // text by Line.
                VisorTipKey key = _sheet
                    ? VisorTipKey.Of(input.Token, input.Path, input.Pad) : VisorTipKey.None;
                // Without a picture the label's right edge sits at 2592.1; with one it ends 15.18
                // left of the picture's ink.
                float rightInk = 2592.1f;
                if (key.Shown)
                {
                    row.HasPicture = true;
                    row.Picture = Place(fromBottom, in key);
                    rightInk = row.Picture.InkLeft - 15.18f;
                }
                string label = Line(in input).ToUpperInvariant();
                // In sheet mode a hold row cuts only the label and keeps the suffix whole. Every
                // other line is cut as a whole to a width of 314.
                string cut = _sheet && input.Hold ? HoldLabel(label)
                    : VisorTopRightModel.Cut(label, 314f,
                        VisorTipsTable.Label, _measure, _ellipsis);
                // The label is right-aligned, so its anchor sits at the right edge on that point's
                // baseline, and Slope carries the text leftward along the row.
                row.Label = new VisorTipText
                {
                    Text = cut,
                    X = rightInk, Y = BaselineY(fromBottom, rightInk),
                    Slope = Slope(fromBottom),
                    Cap = VisorTipsTable.Label.Cap, Spacing = VisorTipsTable.Label.Spacing,
                    Level = VisorTipsTable.Label.Level,
                    Align = VisorAlign.Right,
                };
                // An empty label gets zero width without measuring, which also keeps Cover from
                // counting it.
                row.LabelWidth = cut.Length == 0 ? 0f : _measure(cut, VisorTipsTable.Label);
                Cover(in row);
            }
        }

        /// <summary>
        /// In sheet mode, or with no token, only the label is returned, because the picture shows
        /// the key. Otherwise label Jump with token Space gives "Jump : [Space]", with hold "Jump :
        /// [Space] (HOLD)", and with no label "[Space]".
        /// </summary>
        private string Line(in Input input)
        {
            bool hasToken = !string.IsNullOrWhiteSpace(input.Token);
            string label = string.IsNullOrWhiteSpace(input.Label) ? string.Empty : input.Label;
            if (_sheet || !hasToken) return label;
            string bracket = input.Hold ? "] (HOLD)" : "]";
            return label.Length == 0 ? "[" + input.Token + bracket
                : label + " : [" + input.Token + bracket;
        }

        /// <summary>
        /// The suffix width is the difference of two measurements, so the spacing between label and
        /// suffix is included; the label is cut to 314 minus that. An empty label yields "(HOLD)"
        /// with no leading space.
        /// </summary>
        private string HoldLabel(string label)
        {
            if (label.Length == 0) return "(HOLD)";
            float suffixWidth = _measure(label + " (HOLD)", VisorTipsTable.Label)
                - _measure(label, VisorTipsTable.Label);
            float width = 314f - suffixWidth;
            return VisorTopRightModel.Cut(label, width, VisorTipsTable.Label, _measure, _ellipsis)
                + " (HOLD)";
        }

        /// <summary>
        /// The picture's right ink edge is fixed at 2592.1 and it extends left by its width. Its
        /// quads are appended at _quadCount, and its caption may be cut by WidthOf.
        /// </summary>
        private VisorTipPicture Place(int k, in VisorTipKey key)
        {
            string text = key.Text;
            float textWidth = WidthOf(key.Cell, ref text);
            float rightInk = 2592.1f;
            return VisorTipSheet.Picture(new RowLine(k), key.Cell,
                rightInk - textWidth, rightInk, text, _quads, ref _quadCount);
        }

        /// <summary>
        /// The picture's ink width. Only measured cells size to their text, which TextWidth may
        /// cut; the others keep their fixed width.
        /// </summary>
        private float WidthOf(VisorTipCell cell, ref string text)
            => VisorTipSheet.PictureWidth(cell, VisorTipSheet.Measured(cell) && !string.IsNullOrEmpty(text)
                ? TextWidth(ref text, VisorTipSheet.Style(cell)) : 0f);

        /// <summary>
        /// A laid row; index must be below Count.
        /// </summary>
        internal ref readonly VisorTipRow Row(int index) => ref _rows[index];

        /// <summary>
        /// Text wider than 148.44 is cut with the ellipsis, and 148.44 itself is returned rather
        /// than the cut text's own width.
        /// </summary>
        private float TextWidth(ref string text, in VisorText style)
        {
            float width = _measure(text, style);
            if (width <= 148.44f) return width;
            text = VisorTopRightModel.Cut(text, 148.44f, style,
                _measure, _ellipsis);
            return 148.44f;
        }

        /// <summary>
        /// The label box runs from its left edge to X. Because the baseline slopes, the top takes
        /// the higher of the two end points minus Cap and the bottom the lower, so the slanted text
        /// stays inside.
        /// </summary>
        private void Cover(in VisorTipRow row)
        {
            if (row.LabelWidth > 0f)
            {
                float left = row.Label.X - row.LabelWidth;
                float edge = BaselineY(row.FromBottom, left);
                float right = BaselineY(row.FromBottom, row.Label.X);
                Grow(left, Math.Min(edge, right) - row.Label.Cap, row.Label.X,
                    Math.Max(edge, right));
            }
            if (row.HasPicture)
            {
                ref readonly VisorTipPicture p = ref row.Picture;
                Grow(p.InkLeft, Math.Min(p.InkTopLeft, p.InkTopRight), p.InkRight,
                    Math.Max(p.InkBottomLeft, p.InkBottomRight));
            }
        }

        private void Grow(float left, float top, float right, float bottom)
        {
            _left = Math.Min(_left, left);
            _top = Math.Min(_top, top);
            _right = Math.Max(_right, right);
            _bottom = Math.Max(_bottom, bottom);
        }

        /// <summary>
        /// The ink box padded by 3 on every side; false with zeros when there are no rows.
        /// </summary>
        internal bool Bounds(out float left, out float top, out float right, out float bottom)
        {
            if (!Ink(out left, out top, out right, out bottom)) return false;
            left -= 3f;
            top -= 3f;
            right += 3f;
            bottom += 3f;
            return true;
        }

        /// <summary>
        /// False with all zeros when no row is laid, since the stored extremes then still hold
        /// their reset sentinels.
        /// </summary>
        internal bool Ink(out float left, out float top, out float right, out float bottom)
        {
            if (_count == 0)
            {
                left = top = right = bottom = 0f;
                return false;
            }
            left = _left;
            top = _top;
            right = _right;
            bottom = _bottom;
            return true;
        }

        /// <summary>
        /// Adapts one column row to IVisorTipLine; sprite Y is one unit above text Y for the same
        /// design height.
        /// </summary>
        private readonly struct RowLine : IVisorTipLine
        {
            private readonly int _fromBottom;
            internal RowLine(int fromBottom) => _fromBottom = fromBottom;
            public float Slope => VisorTipColumn.Slope(_fromBottom);
            public float TextY(float x, float design)
                => VisorTipColumn.Above(_fromBottom, x, design);
            public float SpriteY(float x, float design)
                => VisorTipColumn.Above(_fromBottom, x, design)
                    - 1f;
        }

        /// <summary>
        /// The fields of a ControlTipRow that affect layout, copied so later changes to the
        /// caller's array are caught by Same.
        /// </summary>
        private struct Input
        {
            internal string Label;
            internal string Token;
            internal string Path;
            internal bool Hold;
            internal bool Pad;
        }
    }

    /// <summary>
    /// The cell and caption for one binding. None, with Shown false, comes back only for a blank
    /// token; every other path through Of returns a shown key.
    /// </summary>
    internal readonly struct VisorTipKey
    {
        /// <summary>
        /// Device names are matched as case-insensitive prefixes, so longer device names beginning
        /// with one of these count as pads.
        /// </summary>
        private static readonly string[] PadPrefixes =
            { "Gamepad", "XInputController", "DualShock", "DualSense", "SwitchProController" };

        internal static readonly VisorTipKey None = default(VisorTipKey);
        internal readonly bool Shown;
        internal readonly VisorTipCell Cell;
        internal readonly string Text;

        private VisorTipKey(VisorTipCell cell, string text)
        {
            Shown = true;
            Cell = cell;
            Text = text;
        }

        /// <summary>
        /// A non-empty path decides by device and control; without one, the token text alone is
        /// classified.
        /// </summary>
        internal static VisorTipKey Of(string token, string path, bool pad)
        {
            if (string.IsNullOrWhiteSpace(token)) return None;
            return string.IsNullOrEmpty(path) ? OfLiteral(token, pad) : OfPath(token, path);
        }

        /// <summary>
        /// The path is split at its first slash, so "&lt;Mouse&gt;/leftButton" gives device Mouse
        /// and control leftButton. A path with no slash has an empty device and is itself the
        /// control. Anything neither mouse nor pad lookups match becomes a keycap.
        /// </summary>
        private static VisorTipKey OfPath(string token, string path)
        {
            int slash = path.IndexOf('/');
            string device = slash < 0 ? string.Empty : Device(path, slash);
            // Everything after the first slash is kept, so "<Gamepad>/dpad/up" gives control
            // "dpad/up" to match Pad's entries.
            string control = slash < 0 ? path : path.Substring(slash + 1);
            if (Is(device, "Mouse") && Mouse(control, out VisorTipKey mouse)) return mouse;
            if (IsPad(device) && Pad(control, out VisorTipKey pad)) return pad;
            return Cap(Word(token, control));
        }

        /// <summary>
        /// Uses the text inside angle brackets when both brackets come before the slash, else all
        /// text before the slash. "&lt;DualSenseGamepadHID&gt;/buttonSouth" gives a device starting
        /// with DualSense.
        /// </summary>
        private static string Device(string path, int slash)
        {
            int open = path.IndexOf('<');
            int close = path.IndexOf('>');
            return open >= 0 && close > open && close < slash
                ? path.Substring(open + 1, close - open - 1) : path.Substring(0, slash);
        }

        private static bool IsPad(string device)
        {
            for (int i = 0; i < PadPrefixes.Length; i++)
                if (device.StartsWith(PadPrefixes[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// The three main buttons get their own uncaptioned cells, and back and forward become
        /// keycaps; any other control returns false.
        /// </summary>
        private static bool Mouse(string control, out VisorTipKey key)
        {
            key = Is(control, "leftButton") ? new VisorTipKey(VisorTipCell.MouseL, null)
                : Is(control, "rightButton") ? new VisorTipKey(VisorTipCell.MouseR, null)
                : Is(control, "middleButton") ? new VisorTipKey(VisorTipCell.MouseM, null)
                : Is(control, "backButton") ? Cap("MOUSE4")
                : Is(control, "forwardButton") ? Cap("MOUSE5") : None;
            return key.Shown;
        }

        /// <summary>
        /// Face buttons map by position to ring letters, south being A. Sticks match by prefix, so
        /// any leftStick sub-control shows the L stick. Unmatched controls return false and fall
        /// back to a keycap.
        /// </summary>
        private static bool Pad(string control, out VisorTipKey key)
        {
            key = Is(control, "buttonSouth") ? new VisorTipKey(VisorTipCell.Ring, "A")
                : Is(control, "buttonEast") ? new VisorTipKey(VisorTipCell.Ring, "B")
                : Is(control, "buttonWest") ? new VisorTipKey(VisorTipCell.Ring, "X")
                : Is(control, "buttonNorth") ? new VisorTipKey(VisorTipCell.Ring, "Y")
                : Is(control, "leftTrigger") ? new VisorTipKey(VisorTipCell.Trig, "LT")
                : Is(control, "rightTrigger") ? new VisorTipKey(VisorTipCell.Trig, "RT")
                : Is(control, "leftShoulder") ? new VisorTipKey(VisorTipCell.Pill, "LB")
                : Is(control, "rightShoulder") ? new VisorTipKey(VisorTipCell.Pill, "RB")
                : Is(control, "dpad/up") ? new VisorTipKey(VisorTipCell.DpadUp, null)
                : Is(control, "dpad/down") ? new VisorTipKey(VisorTipCell.DpadDown, null)
                : Is(control, "dpad/left") ? new VisorTipKey(VisorTipCell.DpadLeft, null)
                : Is(control, "dpad/right") ? new VisorTipKey(VisorTipCell.DpadRight, null)
                : control.StartsWith("leftStick", StringComparison.OrdinalIgnoreCase)
                    ? new VisorTipKey(VisorTipCell.Stick, "L")
                : control.StartsWith("rightStick", StringComparison.OrdinalIgnoreCase)
                    ? new VisorTipKey(VisorTipCell.Stick, "R") : None;
            return key.Shown;
        }

        /// <summary>
        /// The mouse abbreviations match whether or not pad is set, but pad names only when it is.
        /// Matching ignores case and captions are uppercased, so "a" with pad gives a ring A and
        /// without pad a keycap A.
        /// </summary>
        private static VisorTipKey OfLiteral(string token, bool pad)
        {
            if (Is(token, "LMB")) return new VisorTipKey(VisorTipCell.MouseL, null);
            if (Is(token, "RMB")) return new VisorTipKey(VisorTipCell.MouseR, null);
            if (Is(token, "MMB")) return new VisorTipKey(VisorTipCell.MouseM, null);
            if (pad)
            {
                if (Is(token, "A") || Is(token, "B") || Is(token, "X") || Is(token, "Y"))
                    return new VisorTipKey(VisorTipCell.Ring, token.ToUpperInvariant());
                if (Is(token, "D-pad up")) return new VisorTipKey(VisorTipCell.DpadUp, null);
                if (Is(token, "D-pad down")) return new VisorTipKey(VisorTipCell.DpadDown, null);
                if (Is(token, "D-pad left")) return new VisorTipKey(VisorTipCell.DpadLeft, null);
                if (Is(token, "D-pad right")) return new VisorTipKey(VisorTipCell.DpadRight, null);
                if (Is(token, "R-Trigger") || Is(token, "RT"))
                    return new VisorTipKey(VisorTipCell.Trig, "RT");
                if (Is(token, "L-Trigger") || Is(token, "LT"))
                    return new VisorTipKey(VisorTipCell.Trig, "LT");
                if (Is(token, "RB") || Is(token, "LB"))
                    return new VisorTipKey(VisorTipCell.Pill, token.ToUpperInvariant());
            }
            return Cap(Word(token, null));
        }

        private static VisorTipKey Cap(string text)
            => new VisorTipKey(VisorTipCell.Keycap, text);

        /// <summary>
        /// Numpad operators are checked by control before the token table, so token "-" on control
        /// numpadMinus gives "NUM MINUS" rather than "MINUS".
        /// </summary>
        private static string Word(string token, string control)
        {
            if (control != null)
            {
                if (Is(control, "numpadDivide")) return "NUM SLASH";
                if (Is(control, "numpadMultiply")) return "NUM STAR";
                if (Is(control, "numpadMinus")) return "NUM MINUS";
                if (Is(control, "numpadPlus")) return "NUM PLUS";
                if (Is(control, "numpadPeriod")) return "NUM PERIOD";
                if (Is(control, "numpadEquals")) return "NUM EQUALS";
            }
            switch (token)
            {
                case "`": return "BACKTICK";
                case "'": return "QUOTE";
                case ",": return "COMMA";
                case ".": return "PERIOD";
                case ";": return "SEMICOLON";
                case "/": return "SLASH";
                case "\\": return "BACKSLASH";
                case "[": return "L BRACKET";
                case "]": return "R BRACKET";
                case "-": return "MINUS";
                case "=": return "EQUALS";
            }
            // Any other single non-alphanumeric token that has a control name shows that name
            // uppercased instead of the symbol.
            if (token.Length == 1 && !char.IsLetterOrDigit(token[0])
                && !string.IsNullOrEmpty(control)) return control.ToUpperInvariant();
            return token.ToUpperInvariant();
        }

        private static bool Is(string a, string b)
            => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keep suppresses the group under this holder only once. It returns false for null or when
    /// this holder already holds the group, so repeated calls do not stack.
    /// </summary>
    internal static class VisorTipLinesHold
    {
        internal const string Holder = "SYVADEX.ImmersiveControlTips";

        internal static bool Keep(CanvasGroup lines)
        {
            if (lines == null || HudSuppressionRegistry.IsHeldBy(lines, Holder)) return false;
            HudSuppressionRegistry.Suppress(lines, Holder);
            return true;
        }
    }

    /// <summary>
    /// A cell's texel rectangle on the sheet, plus the left and right end widths that stay
    /// unstretched when it is sliced.
    /// </summary>
    internal readonly struct VisorTipCellRect
    {
        internal readonly string Name;
        internal readonly int X, Y, W, H, BorderLeft, BorderRight;

        internal VisorTipCellRect(
            string name,
            int x,
            int y,
            int w,
            int h,
            int borderLeft,
            int borderRight)
        {
            Name = name;
            X = x;
            Y = y;
            W = w;
            H = h;
            BorderLeft = borderLeft;
            BorderRight = borderRight;
        }

        internal bool Sliced => BorderLeft > 0 || BorderRight > 0;
    }

    /// <summary>
    /// Rects is indexed by (int)VisorTipCell, so the cell values must follow the array's order.
    /// Sheet Y counts down from the top edge.
    /// </summary>
    internal static class VisorTipSheet
    {
        internal const int Width = 512, Height = 256;

        private static readonly VisorTipCellRect[] Rects =
        {
            new VisorTipCellRect("white", 0, 0, 8, 8, 0, 0),
            new VisorTipCellRect("keycap", 14, 4, 84, 84, 32, 32),
            new VisorTipCellRect("mouseL", 102, 4, 70, 84, 0, 0),
            new VisorTipCellRect("mouseR", 176, 4, 70, 84, 0, 0),
            new VisorTipCellRect("mouseM", 250, 4, 70, 84, 0, 0),
            new VisorTipCellRect("ring", 324, 4, 84, 84, 0, 0),
            new VisorTipCellRect("stick", 412, 4, 84, 84, 0, 0),
            new VisorTipCellRect("dpad_up", 14, 92, 84, 84, 0, 0),
            new VisorTipCellRect("dpad_down", 102, 92, 84, 84, 0, 0),
            new VisorTipCellRect("dpad_left", 190, 92, 84, 84, 0, 0),
            new VisorTipCellRect("dpad_right", 278, 92, 84, 84, 0, 0),
            new VisorTipCellRect("trig", 366, 92, 100, 84, 36, 32),
            new VisorTipCellRect("pill", 14, 180, 112, 68, 38, 38),
        };

        internal static int Count => Rects.Length;

        /// <summary>
        /// Only keycap, trigger and pill cells size to their caption; every other cell keeps a
        /// fixed width.
        /// </summary>
        internal static bool Measured(VisorTipCell cell) => cell == VisorTipCell.Keycap
            || cell == VisorTipCell.Trig || cell == VisorTipCell.Pill;

        /// <summary>
        /// The same extra widths PictureWidth adds to the text; VisorKeyPicture.Lay subtracts them
        /// to find the caption's room.
        /// </summary>
        internal static float Padding(VisorTipCell cell) => cell == VisorTipCell.Keycap
            ? 15.18f : cell == VisorTipCell.Trig || cell == VisorTipCell.Pill
                ? 19.52f : 0f;

        /// <summary>
        /// A keycap is at least 28.2 wide, so text of 10 gives 28.2 and text of 40 gives 55.18.
        /// Mouse cells are 20.61, triggers and pills are text + 19.52 with no minimum, and the rest
        /// are 28.2.
        /// </summary>
        internal static float PictureWidth(VisorTipCell cell, float textWidth)
            => cell == VisorTipCell.Keycap ? Math.Max(28.2f,
                    textWidth + 15.18f)
                : cell == VisorTipCell.MouseL || cell == VisorTipCell.MouseR
                    || cell == VisorTipCell.MouseM ? 20.61f
                : cell == VisorTipCell.Trig || cell == VisorTipCell.Pill ? textWidth + 19.52f
                : 28.2f;

        /// <summary>
        /// The text style a cell's caption prints in.
        /// </summary>
        internal static VisorText Style(VisorTipCell cell)
            => cell == VisorTipCell.Ring ? VisorTipsTable.Ring
                : cell == VisorTipCell.Trig ? VisorTipsTable.Trigger
                : cell == VisorTipCell.Stick ? VisorTipsTable.Stick
                : VisorTipsTable.Key;

        /// <summary>
        /// Lays a cell's picture with its ink from inkLeft to inkRight on the line, appending its
        /// quads (one, or three for a sliced cell) to quads. The sheet cell carries MarginTexels
        /// round its ink, which is MarginDesign above and below and MarginTexels × TexelPx left and
        /// right. A pill's ink spans PillAbove to PillBelow, every other cell CapAbove to CapBelow.
        /// The caption is centred on the ink, on the line, lifted for pills and sticks.
        /// </summary>
        internal static VisorTipPicture Picture<TLine>(TLine line, VisorTipCell cell, float inkLeft,
            float inkRight, string text, VisorTipQuad[] quads, ref int quadCount)
            where TLine : struct, IVisorTipLine
        {
            bool pill = cell == VisorTipCell.Pill;
            float above = pill ? VisorTipsTable.PillAbove : VisorTipsTable.CapAbove;
            float below = pill ? VisorTipsTable.PillBelow : VisorTipsTable.CapBelow;
            // The texel margin converted to design units for the left and right sides.
            float margin = VisorTipsTable.MarginTexels * VisorTipsTable.TexelPx;
            float x0 = inkLeft - margin, x1 = inkRight + margin;
            // Heights above and below the line, including the margin, passed as design heights to
            // the line.
            float top = above + VisorTipsTable.MarginDesign, bottom = below + VisorTipsTable.MarginDesign;
            VisorTipCellRect r = Rects[(int)cell];
            // V is flipped because sheet rows count from the top; the keycap, at Y 4 with H 84,
            // gives v0 0.984375 and v1 0.65625.
            float v0 = 1f - (float)r.Y / Height, v1 = 1f - (float)(r.Y + r.H) / Height;
            // Start of this picture's run in the shared quad array, stored as FirstQuad.
            int first = quadCount;
            if (r.Sliced)
            {
                // The ends keep their texel width; a key cut narrower than both ends meets in the
                // middle, and a quad with no width is left out.
                float left = x0 + r.BorderLeft * VisorTipsTable.TexelPx;
                float right = x1 - r.BorderRight * VisorTipsTable.TexelPx;
                if (right < left) left = right = (x0 + x1) / 2f;
                // U bounds of the stretched middle slice, inside both end borders.
                float uLeft = (float)(r.X + r.BorderLeft) / Width, uRight = (float)(r.X + r.W - r.BorderRight) / Width;
                if (left > x0) AddQuad(line, quads, ref quadCount, x0, left, top, bottom, (float)r.X / Width, uLeft, v0, v1);
                if (right > left) AddQuad(line, quads, ref quadCount, left, right, top, bottom, uLeft, uRight, v0, v1);
                if (x1 > right) AddQuad(line, quads, ref quadCount, right, x1, top, bottom, uRight, (float)(r.X + r.W) / Width, v0, v1);
            }
            else if (x1 > x0)
            {
                AddQuad(line, quads, ref quadCount, x0, x1, top, bottom, (float)r.X / Width, (float)(r.X + r.W) / Width, v0, v1);
            }
            VisorText style = Style(cell);
            // Only pills and sticks raise their caption off the line.
            float lift = pill ? VisorTipsTable.BumperTextLift : cell == VisorTipCell.Stick ? VisorTipsTable.StickTextLift : 0f;
            float x = (inkLeft + inkRight) / 2f;
            return new VisorTipPicture
            {
                Cell = cell,
                InkLeft = inkLeft, InkRight = inkRight,
                InkTopLeft = line.SpriteY(inkLeft, above), InkBottomLeft = line.SpriteY(inkLeft, -below),
                InkTopRight = line.SpriteY(inkRight, above), InkBottomRight = line.SpriteY(inkRight, -below),
                Text = new VisorTipText
                {
                    Text = text ?? string.Empty, X = x, Y = line.TextY(x, lift), Slope = line.Slope,
                    Cap = style.Cap, Spacing = style.Spacing, Level = style.Level, Align = VisorAlign.Centre,
                },
                FirstQuad = first, QuadCount = quadCount - first,
            };
        }

        /// <summary>
        /// Writes the next quad and advances the count with no bounds check, so the array must have
        /// room: 36 for the column, 3 for a key picture.
        /// </summary>
        private static void AddQuad<TLine>(
            TLine line,
            VisorTipQuad[] quads,
            ref int quadCount,
            float x0,
            float x1,
            float above,
            float below,
            float u0,
            float u1,
            float v0,
            float v1) where TLine : struct, IVisorTipLine
            => quads[quadCount++] = new VisorTipQuad
            {
                X0 = x0, X1 = x1,
                TopY0 = line.SpriteY(x0, above), BottomY0 = line.SpriteY(x0, -below),
                TopY1 = line.SpriteY(x1, above), BottomY1 = line.SpriteY(x1, -below),
                U0 = u0, V0 = v0, U1 = u1, V1 = v1,
            };
    }

    /// <summary>
    /// A straight line through x0, y0 with a fixed slope; text and sprites share the same Y, and
    /// design heights are scaled by a fixed factor.
    /// </summary>
    internal readonly struct VisorStraightLine : IVisorTipLine
    {
        private readonly float _x0, _y0, _slope;

        internal VisorStraightLine(float x0, float y0, float slope)
        {
            _x0 = x0;
            _y0 = y0;
            _slope = slope;
        }

        public float Slope => _slope;

        public float TextY(float x, float design)
            => _y0 + _slope * (x - _x0)
                - design * 1.0152284f;

        public float SpriteY(float x, float design) => TextY(x, design);
    }

    /// <summary>
    /// A single key glyph: its cell, text and width, drawn as at most three textured quads.
    /// </summary>
    internal sealed class VisorKeyPicture : IVisorTipQuads
    {
        private string _label, _path;
        private bool _pad, _sheet;
        /// <summary>
        /// False until the first SetLabel, so the first call always reads the binding.
        /// </summary>
        private bool _read;
        private bool _shown;

        private VisorTipCell _cell;
        private string _whole;
        private float _width, _minWidth;
        private string _text;
        private readonly VisorTipQuad[] _quads = new VisorTipQuad[3];
        private int _quadCount;
        /// <summary>
        /// NaN equals no width, so the first Lay after a SetLabel always cuts the caption again.
        /// </summary>
        private float _laidWidth = float.NaN;
        private VisorTipText _place;

        internal bool Shown => _shown;
        internal VisorTipCell Cell => _cell;
        internal float Width => _width;
        internal float MinWidth => _minWidth;
        public int QuadCount => _quadCount;

        /// <summary>
        /// In sheet mode the cell's width for a given text width; outside it, the key is its text
        /// alone.
        /// </summary>
        private float Box(float text) => _sheet ? VisorTipSheet.PictureWidth(_cell, text) : text;

        /// <summary>
        /// The caption as last laid.
        /// </summary>
        internal VisorTipText Text => _place;

        private VisorText Style => _sheet ? VisorTipSheet.Style(_cell) : VisorTipsTable.Key;

        /// <summary>
        /// Reads the binding into a cell and its caption; false when label, path, pad and mode are
        /// as last read. Outside sheet mode the key is its bracketed word, as the column writes it.
        /// Width is the whole key, its text capped at KeyTextMaxWidth; MinWidth is the key cut to
        /// the ellipsis alone, or the whole width for a cell that does not size to its text.
        /// </summary>
        internal bool SetLabel(string label, bool pad, bool sheet, VisorTextWidth measure,
            string ellipsis, string path)
        {
            // Returns false without touching any state when nothing read changed.
            if (_read && pad == _pad && sheet == _sheet && string.Equals(label, _label, StringComparison.Ordinal)
                && string.Equals(path, _path, StringComparison.Ordinal)) return false;
            _read = true;
            _label = label;
            _path = path;
            _pad = pad;
            _sheet = sheet;
            _laidWidth = float.NaN;
            VisorTipKey key = VisorTipKey.Of(label, path, pad);
            _shown = key.Shown;
            // Outside sheet mode every key draws as a keycap whatever cell the binding maps to.
            _cell = sheet ? key.Cell : VisorTipCell.Keycap;
            // Outside sheet mode a mouse cell has no caption, so the label is used: "lmb" gives
            // "[LMB]".
            _whole = !key.Shown ? string.Empty
                : sheet ? key.Text ?? string.Empty
                : "[" + (key.Text ?? label.Trim().ToUpperInvariant()) + "]";
            if (!_shown)
            {
                _width = _minWidth = 0f;
                return true;
            }
            VisorText style = Style;
            bool sized = !sheet || VisorTipSheet.Measured(_cell);
            // The text is capped at KeyTextMaxWidth before the cell is added. A sheet cell that
            // does not size to text gets Box(0), its fixed width, such as 28.2 for a ring.
            _width = Box(sized && _whole.Length > 0
                ? Math.Min(measure(_whole, in style), VisorTipsTable.KeyTextMaxWidth) : 0f);
            // The narrowest useful key: its cell around the ellipsis alone.
            _minWidth = sized ? Box(measure(ellipsis, in style)) : _width;
            return true;
        }

        /// <summary>
        /// Lays the key with its ink from left over width on the line; a width under the whole
        /// key cuts the caption to the room left. In sheet mode the quads are laid anew.
        /// </summary>
        internal void Lay<TLine>(TLine line, float left, float width, VisorTextWidth measure,
            string ellipsis) where TLine : struct, IVisorTipLine
        {
            VisorText style = Style;
            // The caption is cut again only when the width changes, but the quads are rebuilt on
            // every call. In sheet mode the cut room excludes the cell's padding, and fixed cells
            // keep their whole caption.
            if (width != _laidWidth)
            {
                _laidWidth = width;
                _text = !_sheet || VisorTipSheet.Measured(_cell)
                    ? VisorTopRightModel.Cut(_whole, _sheet ? width - VisorTipSheet.Padding(_cell) : width,
                        in style, measure, ellipsis)
                    : _whole;
            }
            _quadCount = 0;
            if (_sheet)
            {
                // Only the caption is kept here; the quads land in _quads and QuadCount reports
                // them.
                _place = VisorTipSheet.Picture(line, _cell, left, left + width, _text, _quads, ref _quadCount).Text;
                return;
            }
            // Outside sheet mode there are no quads, and the caption is centred on the line at
            // design height 0.
            float x = left + width / 2f;
            _place = new VisorTipText
            {
                Text = _text, X = x, Y = line.TextY(x, 0f), Slope = line.Slope,
                Cap = style.Cap, Spacing = style.Spacing, Level = style.Level, Align = VisorAlign.Centre,
            };
        }
    }

    /// <summary>
    /// The atlas graphic: draws the quads of an <see cref="IVisorTipQuads"/> source,
    /// textured from the sheet, at frame coordinates.
    /// </summary>
    internal sealed class VisorTipSheetGraphic : MaskableGraphic
    {
        private Sprite _sheet;
        private IVisorTipQuads _quads;

        /// <summary>
        /// Falls back to Graphic's white texture when no sheet sprite was given.
        /// </summary>
        public override Texture mainTexture => _sheet != null ? _sheet.texture : s_WhiteTexture;
        internal bool HasSheet => _sheet != null;

        internal static VisorTipSheetGraphic Create(Transform parent, string name, Sprite sheet,
            Color tint)
        {
            VisorTipSheetGraphic graphic = HairlineChrome.CreateRect(parent, name)
                .gameObject.AddComponent<VisorTipSheetGraphic>();
            // Created to ignore raycasts and masking.
            graphic.raycastTarget = false;
            graphic.maskable = false;
            graphic._sheet = sheet;
            graphic.color = tint;
            return graphic;
        }

        /// <summary>
        /// Keeps only the reference and marks the mesh dirty, so the source is read when Unity next
        /// rebuilds vertices.
        /// </summary>
        internal void Draw(IVisorTipQuads quads)
        {
            _quads = quads;
            SetVerticesDirty();
        }

        /// <summary>
        /// A null light sets a null material, which makes Graphic use its default material.
        /// </summary>
        internal void UseLight(VisorHudLight light)
            => material = light != null ? light.GraphicMaterial : null;

        /// <summary>
        /// Maps a frame point through FramePoint and adds one vertex with the tint and the sheet UV
        /// in its first texture channel.
        /// </summary>
        private static void Corner(VertexHelper vh, float frameX, float frameY,
            Color32 tint, float u, float v)
        {
            float x, y;
            VisorGlassPoseModel.FramePoint(frameX, frameY, out x, out y);
            vh.AddVert(new Vector3(x, y, 0f), tint, new Vector4(u, v, 0f, 0f));
        }
    }
}
