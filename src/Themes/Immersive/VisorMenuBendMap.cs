/*
 * Maps points between canvas pixels and a fixed frame in which VisorGlassBend and VisorFrameRim
 * work, and bends or approximately unbends Y only. Also holds the helpers for the rest of the
 * bend: the pointer hit decision, the pointer swap around press handlers, re-entry counters, the
 * piece registry (VisorMenuBendSettle) that the host walks each tick in Identity, Activity, Movers
 * and Native order, the text upload decisions, mask-chain clips and vertex interpolation. Pieces
 * are keyed by graphic instance id, and map versions and clip epochs tell Movers which pieces must
 * be remeshed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SYVADEX.Themes.Immersive {
    /// <summary>
    /// Immutable, and built only by Classify, so any non-default map has finite centres and
    /// strictly positive gains.
    /// </summary>
    internal readonly struct VisorMenuBendMap {
        /// <summary>
        /// RowStep is the frame spacing of cut rows below and above frame Y 720; UnbendSpan is the
        /// frame distance at which the bend is sampled for unbending; CutEpsilon keeps a row or
        /// column lying on a span edge out of the span; MaxRows caps rows per span.
        /// </summary>
        internal const float RowStep = 32f;
        internal const float UnbendSpan = 100f;
        internal const float CutEpsilon = 0.001f;
        internal const int MaxRows = 4096;
        internal readonly float CentreX;
        internal readonly float CentreY;
        internal readonly float GainX;
        internal readonly float GainY;

        private VisorMenuBendMap(float centreX, float centreY, float gainX, float gainY) {
            CentreX = centreX;
            CentreY = centreY;
            GainX = gainX;
            GainY = gainY;
        }

        /// <summary>
        /// Availability is tested before finiteness, and finiteness before sign, so a missing probe
        /// reads Unavailable even with NaN inputs; on any failure the map stays default.
        /// </summary>
        internal static VisorMenuBendMapKind Classify(bool available, float centreX, float centreY, float gainX, float gainY, out VisorMenuBendMap map) {
            map = default;
            if (!available) return VisorMenuBendMapKind.Unavailable;
            if (!IsFinite(centreX) || !IsFinite(centreY) || !IsFinite(gainX) || !IsFinite(gainY)) return VisorMenuBendMapKind.Invalid;
            if (!(gainX > 0) || !(gainY > 0)) return VisorMenuBendMapKind.Invalid;
            map = new VisorMenuBendMap(centreX, centreY, gainX, gainY);
            return VisorMenuBendMapKind.Good;
        }

        /// <summary>
        /// Exact float equality, so any change in a probe value counts as a new map; ReadMap then
        /// bumps the settle's map version.
        /// </summary>
        internal bool SameAs(in VisorMenuBendMap other) {
            return CentreX == other.CentreX && CentreY == other.CentreY && GainX == other.GainX && GainY == other.GainY;
        }

        /// <summary>
        /// Frame Y runs opposite to canvas Y, and CanvasX/CanvasY are exact inverses: with CentreX
        /// 500 and GainX 2, x 600 gives FrameX 1280 + 100/2 = 1330, and CanvasX(1330) = 500 + 50*2
        /// = 600.
        /// </summary>
        internal float FrameX(float x) { return 1280f + (x - CentreX) / GainX; }
        internal float FrameY(float y) { return 688.3f + (CentreY - y) / GainY; }
        internal float CanvasX(float frameX) { return CentreX + (frameX - 1280f) * GainX; }
        internal float CanvasY(float frameY) { return CentreY - (frameY - 688.3f) * GainY; }

        /// <summary>
        /// X passes through unchanged; only Y is sent into the frame, bent there and brought back.
        /// </summary>
        internal float BendY(float x, float y) { return CanvasY(VisorGlassBend.Y(FrameX(x), FrameY(y))); }

        /// <summary>
        /// Rather than inverting VisorGlassBend, each side of the eye line is stretched linearly so
        /// that the bend's image of eyeY±100 at this column maps back to eyeY±100. Say Y(fx, 620)
        /// were 640: above the eye the factor is 100/80 = 1.25, so fy 700 becomes 720 - 20*1.25 =
        /// 695. Exact at the eye line and at those two sampled points.
        /// </summary>
        internal float UnbendY(float x, float y) {
            const float eyeY = 720f;
            float fx = FrameX(x), fy = FrameY(y);
            float frameY = fy < eyeY
                ? eyeY - (eyeY - fy) * UnbendSpan / (eyeY - VisorGlassBend.Y(fx, eyeY - UnbendSpan))
                : eyeY + (fy - eyeY) * UnbendSpan / (VisorGlassBend.Y(fx, eyeY + UnbendSpan) - eyeY);
            return CanvasY(frameY);
        }

        internal Vector2 Bend(Vector2 point) { return new Vector2(point.x, BendY(point.x, point.y)); }
        internal Vector2 Unbend(Vector2 point) { return new Vector2(point.x, UnbendY(point.x, point.y)); }

        /// <summary>
        /// The canvas Y of frame Y 720, the row numbered 0.
        /// </summary>
        internal float EyeLineY { get { return RowY(0); } }

        internal float ColumnX(int index) { return CanvasX(VisorFrameRim.SampleX(index)); }
        /// <summary>
        /// Row n sits at frame Y 720 + 32n; since frame Y runs opposite to canvas Y, a higher row
        /// number lies lower on the canvas.
        /// </summary>
        internal float RowY(int row) { return CanvasY(720f + RowStep * row); }

        /// <summary>
        /// Gives the columns lying strictly inside (x0, x1) with CutEpsilon margins: the start
        /// guess is clamped into 0..63, then first steps right past columns at or left of x0 and
        /// last steps left past those at or right of x1. With no interior column, first ends above
        /// last.
        /// </summary>
        internal void Columns(float x0, float x1, out int first, out int last) {
            first = Index(Math.Floor(FrameX(x0) / 40f - 0.5), 63);
            while (first <= 63 && ColumnX(first) <= x0 + CutEpsilon) first++;
            last = Index(Math.Ceiling(FrameX(x1) / 40f - 0.5), 63);
            while (last >= 0 && ColumnX(last) >= x1 - CutEpsilon) last--;
        }

        /// <summary>
        /// y1 is the upper canvas edge and so the smaller frame Y. Example: FrameY(y1) 730 and
        /// FrameY(y0) 800 give firstReal 0.3125 and lastReal 2.5; row 0 (frame 720) lies above y1
        /// and row 3 (816) below y0, so the result is rows 1..2. The guard also throws for NaN, as
        /// each comparison is false.
        /// </summary>
        internal void Rows(float y0, float y1, out int first, out int last) {
            const float eyeY = 720f;
            double firstReal = (FrameY(y1) - eyeY) / RowStep, lastReal = (FrameY(y0) - eyeY) / RowStep;
            if (!(lastReal - firstReal <= MaxRows) || !(Math.Abs(firstReal) <= int.MaxValue / 2) || !(Math.Abs(lastReal) <= int.MaxValue / 2)) {
                throw new InvalidOperationException("menu bend: more than " + MaxRows + " cut rows in one span");
            }
            first = (int)Math.Floor(firstReal);
            while (first <= (int)Math.Ceiling(lastReal) && RowY(first) >= y1 - CutEpsilon) first++;
            last = (int)Math.Ceiling(lastReal);
            while (last >= first && RowY(last) <= y0 + CutEpsilon) last--;
        }

        /// <summary>
        /// NaN fails the first comparison and maps to 0; values above top clamp to top.
        /// </summary>
        private static int Index(double value, int top) {
            if (!(value >= 0)) return 0;
            if (!(value <= top)) return top;
            return (int)value;
        }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    /// <summary>
    /// Cast is the unbent pointer when it lands on the panel bound and the raw pointer otherwise.
    /// </summary>
    internal readonly struct VisorMenuBendHit {
        internal readonly Vector2 Pointer;
        internal readonly Vector2 Cast;
        internal readonly bool OnPanel;

        internal VisorMenuBendHit(Vector2 pointer, Vector2 cast, bool onPanel) {
            Pointer = pointer;
            Cast = cast;
            OnPanel = onPanel;
        }

        /// <summary>
        /// Graphics outside the panel are always kept; panel graphics survive only if the cast
        /// landed on the panel and lies in their clip.
        /// </summary>
        internal bool Keeps(bool underPanel, in VisorMenuClip clip) { return !underPanel || (OnPanel && clip.Contains(Cast)); }
    }

    internal static class VisorMenuBendPoint {
        /// <summary>
        /// The bound is half-open; the default Rect that Bound returns without a panel holds no
        /// point, so then every hit is off-panel and the raw pointer is cast.
        /// </summary>
        internal static VisorMenuBendHit Decide(Vector2 pointer, in VisorMenuBendMap map, Rect bound) {
            Vector2 cast = map.Unbend(pointer);
            bool onPanel = cast.x >= bound.xMin && cast.x < bound.xMax && cast.y >= bound.yMin && cast.y < bound.yMax;
            return new VisorMenuBendHit(pointer, onPanel ? cast : pointer, onPanel);
        }

        /// <summary>
        /// Union of two rects; the starting bound counts too, so a default bound would drag the
        /// union out to the origin.
        /// </summary>
        internal static Rect Grow(Rect bound, Rect target) {
            float minX = Math.Min(bound.xMin, target.xMin), minY = Math.Min(bound.yMin, target.yMin);
            return new Rect(minX, minY, Math.Max(bound.xMax, target.xMax) - minX, Math.Max(bound.yMax, target.yMax) - minY);
        }
    }

    // The swap is behind the null and Bent tests so an unbent panel runs the original body untouched; the finalizer puts the saved position back.
    internal struct VisorMenuBendPress {
        internal bool Swapped;
        internal Vector2 Saved;

        /// <summary>
        /// Saved and Swapped are set before the setter runs, so a throwing setter still has its
        /// position put back by the finalizer; if Flat throws, nothing was swapped. A fault is
        /// reported and the press value is still returned.
        /// </summary>
        internal static VisorMenuBendPress Prefix<TPointer>(VisorMenuBendLife life, ref TPointer pointer) where TPointer : struct, IVisorMenuBendPointer {
            VisorMenuBendPress press = default;
            if (life == null || !life.Bent) return press;
            try {
                Vector2 cast = pointer.Position;
                Vector2 flat = pointer.Flat(cast);
                press.Saved = cast;
                press.Swapped = true;
                pointer.Position = flat;
            } catch (Exception exception) {
                life.Fault("drag patch: " + exception.Message);
            }
            return press;
        }

        /// <summary>
        /// Hands back whatever exception it received, so the handled method's outcome is not
        /// changed.
        /// </summary>
        internal static Exception Finalizer<TPointer>(VisorMenuBendPress press, ref TPointer pointer, Exception exception) where TPointer : struct, IVisorMenuBendPointer {
            if (press.Swapped) pointer.Position = press.Saved;
            return exception;
        }
    }

    /// <summary>
    /// Nesting counters; each Enter must be paired with its Exit, as Raycast does in a finally
    /// block.
    /// </summary>
    internal sealed class VisorMenuBendScopes {
        private readonly IVisorMenuBendHost _host;
        private int _direct;
        private int _text;
        private int _raycast;

        internal VisorMenuBendScopes(IVisorMenuBendHost host) { _host = host; }

        /// <summary>
        /// True only with no direct, text or raycast scope open and no canvas layout or graphics
        /// rebuild running.
        /// </summary>
        internal bool AtSafePoint { get { return _direct == 0 && _text == 0 && _raycast == 0 && !_host.RegistryRebuilding; } }
        internal bool InRaycast { get { return _raycast > 0; } }

        internal void EnterDirect() { _direct++; }
        internal void ExitDirect() { _direct--; }
        internal void EnterText() { _text++; }
        internal void ExitText() { _text--; }
        internal void EnterRaycast() { _raycast++; }
        internal void ExitRaycast() { _raycast--; }
    }

    /// <summary>
    /// Seen holds the last identity walk that listed the piece. BentMap starts at -1 and map
    /// versions start at 0, so a new piece always counts as changed in its first Movers pass.
    /// </summary>
    internal abstract class VisorMenuBendPiece {
        internal int Seen;
        internal bool Active;
        internal bool ChainStale = true;
        internal int ClipEpoch = -1;

        internal int BentMap { get; private set; } = -1;

        protected VisorMenuBendPiece(int id, VisorMenuBendPieceKind kind) { Id = id; Kind = kind; }

        internal int Id { get; }
        internal VisorMenuBendPieceKind Kind { get; }
        internal bool Bent { get; private set; }

        internal void Stamp(int mapVersion) { BentMap = mapVersion; Bent = true; }
        internal void Flat() { Bent = false; }
    }

    /// <summary>
    /// _pieces is dense and unordered (removal swaps the last piece in); _order remembers the piece
    /// last seen at each registry position, so an unchanged registry needs no dictionary lookups.
    /// </summary>
    internal sealed class VisorMenuBendSettle {
        private readonly Dictionary<int, VisorMenuBendPiece> _byId = new Dictionary<int, VisorMenuBendPiece>();
        private VisorMenuBendPiece[] _pieces = new VisorMenuBendPiece[64];
        private VisorMenuBendPiece[] _order = new VisorMenuBendPiece[64];
        private int _walk;

        /// <summary>
        /// When set, a piece's matrix is compared even if its renderer does not report a move.
        /// </summary>
        internal bool ForceCompare;

        internal int Count { get; private set; }
        internal VisorMenuBendPiece this[int index] { get { return _pieces[index]; } }
        internal int MapVersion { get; private set; }
        internal int ClipEpoch { get; private set; }

        internal bool TryGet(int id, out VisorMenuBendPiece piece) { return _byId.TryGetValue(id, out piece); }
        internal void NewMap() { MapVersion++; }
        internal void NewClipEpoch() { ClipEpoch++; }

        /// <summary>
        /// Each listed piece is stamped with the current walk; unmatched positions are looked up by
        /// id and adopted only on a miss. Returns the number adopted. Growth example: 100 listed
        /// with room for 64 gives max(100, 128) = 128.
        /// </summary>
        internal int Identity(IVisorMenuBendSettleHost host) {
            int listed = host.ListGraphics();
            if (_order.Length < listed) Array.Resize(ref _order, Math.Max(listed, _order.Length * 2));
            _walk++;
            int added = 0;
            for (int position = 0; position < listed; position++) {
                VisorMenuBendPiece cached = _order[position];
                if (cached == null || !host.IsAt(position, cached)) {
                    if (!_byId.TryGetValue(host.IdAt(position), out cached)) {
                        cached = host.Adopt(position);
                        Add(cached); added++;
                    }
                    _order[position] = cached;
                }
                cached.Seen = _walk;
            }
            return added;
        }

        /// <summary>
        /// Runs backwards because Drop moves the last piece into the freed slot, which has then
        /// already been visited. Unlisted pieces become inactive but are dropped only once their
        /// graphic is destroyed.
        /// </summary>
        internal void Activity(IVisorMenuBendSettleHost host) {
            for (int index = Count - 1; index >= 0; index--) {
                VisorMenuBendPiece piece = _pieces[index];
                bool seen = piece.Seen == _walk;
                piece.Active = seen && host.ActiveAndEnabled(piece);
                if (!seen && host.Destroyed(piece)) Drop(index);
            }
        }

        /// <summary>
        /// A map change remeshes every active bendable piece. Otherwise the matrix is compared only
        /// when the chain is stale, the compare is forced or the renderer moved; a moved matrix
        /// marks the chain stale and remeshes without a clip test. A piece with a fresh chain and
        /// current epoch is skipped. Stops after a remesh once bending has ended; returns the
        /// remesh count.
        /// </summary>
        internal int Movers(IVisorMenuBendSettleHost host) {
            int bent = 0;
            for (int index = 0; index < Count; index++) {
                VisorMenuBendPiece piece = _pieces[index];
                if (piece.Active && piece.Kind != VisorMenuBendPieceKind.Exempt && piece.Kind != VisorMenuBendPieceKind.SubMesh) {
                    bool changed;
                    if (piece.BentMap != MapVersion) {
                        changed = true;
                    } else {
                        bool refresh = (piece.ChainStale || ForceCompare || host.HasMoved(piece)) && host.MatrixMoved(piece);
                        if (refresh) {
                            piece.ChainStale = true;
                        } else if (!piece.ChainStale && piece.ClipEpoch == ClipEpoch) {
                            continue;
                        }
                        changed = refresh || host.ClipMoved(piece);
                    }
                    piece.ClipEpoch = ClipEpoch;
                    if (changed) {
                        host.Remesh(piece);
                        bent++;
                        if (!host.Bending) break;
                    }
                }
            }
            return bent;
        }

        /// <summary>
        /// Clears native clip or cull on active non-exempt pieces; false when one is still set
        /// after its fix.
        /// </summary>
        internal bool Native(IVisorMenuBendSettleHost host) {
            bool quiet = true;
            for (int index = 0; index < Count; index++) {
                VisorMenuBendPiece piece = _pieces[index];
                if (!piece.Active || piece.Kind == VisorMenuBendPieceKind.Exempt) continue;
                if (host.NativeSet(piece)) {
                    host.NativeFix(piece);
                    if (host.NativeSet(piece)) quiet = false;
                }
            }
            return quiet;
        }

        /// <summary>
        /// _order is wiped in full, since it can hold pieces past Count; map version, clip epoch
        /// and the walk counter keep running.
        /// </summary>
        internal void Clear() {
            Array.Clear(_pieces, 0, Count);
            Array.Clear(_order, 0, _order.Length);
            _byId.Clear();
            Count = 0;
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated id; Identity adds only after a lookup miss.
        /// </summary>
        private void Add(VisorMenuBendPiece piece) {
            if (Count == _pieces.Length) Array.Resize(ref _pieces, Count * 2);
            _byId.Add(piece.Id, piece);
            _pieces[Count++] = piece;
        }

        private void Drop(int index) {
            _byId.Remove(_pieces[index].Id);
            Count--;
            _pieces[index] = _pieces[Count];
            _pieces[Count] = null;
        }
    }

    /// <summary>
    /// Decisions made from per-mesh vertex counts alone: live counts now against those recorded
    /// when the flat base was taken.
    /// </summary>
    internal static class VisorMenuBendTextPlan {
        internal static bool Live(int[] live, int meshes) {
            for (int mesh = 0; mesh < meshes; mesh++) if (live[mesh] > 0) return true;
            return false;
        }

        internal static bool Changed(int[] live, int liveMeshes, int[] flat, int flatMeshes) {
            if (liveMeshes != flatMeshes) return true;
            for (int mesh = 0; mesh < liveMeshes; mesh++) if (live[mesh] != flat[mesh]) return true;
            return false;
        }

        /// <summary>
        /// No live vertices means Stamp. Equal counts in a complete state copy back: live {12, 0}
        /// against flat {12, 0} gives CopyBack, while live {16} gives CopyFlat.
        /// </summary>
        internal static VisorMenuTextRebend Rebend(int[] live, int liveMeshes, int[] flat, int flatMeshes, bool complete) {
            if (!Live(live, liveMeshes)) return VisorMenuTextRebend.Stamp;
            return complete && !Changed(live, liveMeshes, flat, flatMeshes) ? VisorMenuTextRebend.CopyBack : VisorMenuTextRebend.CopyFlat;
        }

        /// <summary>
        /// First match wins: nothing bent and no regeneration owed, then inactive, then owed
        /// regeneration, then empty, and an upload only when hooked, complete and counts unchanged.
        /// </summary>
        internal static VisorMenuTextRestore Restore(bool bent, bool needsRegen, bool active, bool hooked, bool complete, int[] live, int liveMeshes, int[] flat, int flatMeshes) {
            if (!bent && !needsRegen) return VisorMenuTextRestore.Nothing;
            if (!active) return VisorMenuTextRestore.MarkDirty;
            if (needsRegen) return VisorMenuTextRestore.Regenerate;
            if (!Live(live, liveMeshes)) return VisorMenuTextRestore.Nothing;
            return hooked && complete && !Changed(live, liveMeshes, flat, flatMeshes) ? VisorMenuTextRestore.Upload : VisorMenuTextRestore.Regenerate;
        }
    }

    // The two count lists behind the plan, grown on demand.
    internal sealed class VisorMenuBendTextCounts {
        /// <summary>
        /// Both arrays grow together to the same length and never shrink, so any mesh index valid
        /// for one is valid for the other.
        /// </summary>
        private int[] _live = new int[1];
        private int[] _flat = new int[1];

        internal int FlatMeshes { get; private set; }
        internal int Flat(int mesh) { return _flat[mesh]; }

        internal void Reserve(int meshes) {
            if (_live.Length >= meshes) return;
            Array.Resize(ref _live, meshes);
            Array.Resize(ref _flat, meshes);
        }

        /// <summary>
        /// Snapshots the live counts as the flat base; entries past FlatMeshes keep old values and
        /// are never compared.
        /// </summary>
        internal void TookFlat<TMeshes>(ref TMeshes meshes) where TMeshes : struct, IVisorMenuTextMeshes {
            int count = Read(ref meshes);
            Array.Copy(_live, _flat, count);
            FlatMeshes = count;
        }

        internal VisorMenuTextRebend Rebend<TMeshes>(ref TMeshes meshes, bool complete) where TMeshes : struct, IVisorMenuTextMeshes {
            int liveMeshes = Read(ref meshes);
            return VisorMenuBendTextPlan.Rebend(_live, liveMeshes, _flat, FlatMeshes, complete);
        }

        internal VisorMenuTextRestore Restore<TMeshes>(ref TMeshes meshes, bool bent, bool needsRegen, bool active, bool hooked, bool complete) where TMeshes : struct, IVisorMenuTextMeshes {
            bool preBent = bent, preNeedsRegen = needsRegen, preActive = active, preHooked = hooked, preComplete = complete;
            int liveMeshes = Read(ref meshes);
            return VisorMenuBendTextPlan.Restore(preBent, preNeedsRegen, preActive, preHooked, preComplete, _live, liveMeshes, _flat, FlatMeshes);
        }

        /// <summary>
        /// Overwrites the first count entries and returns count; callers pass that count on because
        /// later entries are stale.
        /// </summary>
        private int Read<TMeshes>(ref TMeshes meshes) where TMeshes : struct, IVisorMenuTextMeshes {
            int count = meshes.MeshCount;
            Reserve(count);
            for (int mesh = 0; mesh < count; mesh++) _live[mesh] = meshes.VertexCount(mesh);
            return count;
        }
    }

    internal readonly struct VisorMenuClip {
        internal readonly VisorMenuClipKind Kind;
        internal readonly float XMin, YMin, XMax, YMax;

        private VisorMenuClip(VisorMenuClipKind kind, float xMin, float yMin, float xMax, float yMax) {
            Kind = kind;
            XMin = xMin;
            YMin = yMin;
            XMax = xMax;
            YMax = yMax;
        }

        /// <summary>
        /// The default value, which ClipOf returns for a piece with no masks.
        /// </summary>
        internal static VisorMenuClip None { get { return default; } }

        /// <summary>
        /// Intersects every mask rect; a non-finite edge throws. Empty when the intersection is
        /// degenerate or misses the root rect, which does not clip it further. Example:
        /// (0,0)-(100,100) and (50,-20)-(200,80) inside a 1920-wide root give (50,0)-(100,80).
        /// </summary>
        internal static VisorMenuClip Chain(Rect[] masks, int count, Rect root) {
            if (count <= 0) return default;
            float xMin = float.NegativeInfinity, yMin = float.NegativeInfinity, xMax = float.PositiveInfinity, yMax = float.PositiveInfinity;
            for (int index = 0; index < count; index++) {
                Rect rect = masks[index];
                if (!IsFinite(rect.xMin) || !IsFinite(rect.yMin) || !IsFinite(rect.xMax) || !IsFinite(rect.yMax)) throw new ArgumentException("menu bend: a mask rect is not finite");
                if (xMin < rect.xMin) xMin = rect.xMin;
                if (yMin < rect.yMin) yMin = rect.yMin;
                if (xMax > rect.xMax) xMax = rect.xMax;
                if (yMax > rect.yMax) yMax = rect.yMax;
            }
            if (!(xMax > xMin) || !(yMax > yMin) || !(root.xMax > xMin) || !(root.xMin < xMax) || !(root.yMax > yMin) || !(root.yMin < yMax)) return new VisorMenuClip(VisorMenuClipKind.Empty, 0, 0, 0, 0);
            return new VisorMenuClip(VisorMenuClipKind.Rect, xMin, yMin, xMax, yMax);
        }

        /// <summary>
        /// Half-open like the hit bound; an Empty clip contains no point at all.
        /// </summary>
        internal bool Contains(Vector2 point) {
            return Kind == VisorMenuClipKind.None || (Kind == VisorMenuClipKind.Rect && point.x >= XMin && point.x < XMax && point.y >= YMin && point.y < YMax);
        }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    internal struct VisorMenuFloat4 {
        internal float X, Y, Z, W;
        internal VisorMenuFloat4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    internal struct VisorMenuVertex {
        internal Vector3 Position;
        internal Color32 Color;
        internal VisorMenuFloat4 Uv0, Uv1, Uv2, Uv3;
        internal Vector3 Normal;
        internal VisorMenuFloat4 Tangent;

        private const float PlaneTolerance = 1e-5f;

        /// <summary>
        /// Interpolates within triangle a, b, c: weights 0 and 0 give a, wb 1 gives b, wc 1 gives
        /// c. Red 100, 200 and 0 with wb 0.5 and wc 0.25 gives 100 + 50 - 25 = 125.
        /// </summary>
        internal static VisorMenuVertex Mix(in VisorMenuVertex a, in VisorMenuVertex b, in VisorMenuVertex c, float wb, float wc) {
            return new VisorMenuVertex {
                Position = new Vector3(Mix(a.Position.x, b.Position.x, c.Position.x, wb, wc), Mix(a.Position.y, b.Position.y, c.Position.y, wb, wc), Mix(a.Position.z, b.Position.z, c.Position.z, wb, wc)),
                Color = new Color32(Mix(a.Color.r, b.Color.r, c.Color.r, wb, wc), Mix(a.Color.g, b.Color.g, c.Color.g, wb, wc), Mix(a.Color.b, b.Color.b, c.Color.b, wb, wc), Mix(a.Color.a, b.Color.a, c.Color.a, wb, wc)),
                Uv0 = Mix(a.Uv0, b.Uv0, c.Uv0, wb, wc), Uv1 = Mix(a.Uv1, b.Uv1, c.Uv1, wb, wc), Uv2 = Mix(a.Uv2, b.Uv2, c.Uv2, wb, wc), Uv3 = Mix(a.Uv3, b.Uv3, c.Uv3, wb, wc),
                Normal = new Vector3(Mix(a.Normal.x, b.Normal.x, c.Normal.x, wb, wc), Mix(a.Normal.y, b.Normal.y, c.Normal.y, wb, wc), Mix(a.Normal.z, b.Normal.z, c.Normal.z, wb, wc)),
                Tangent = Mix(a.Tangent, b.Tangent, c.Tangent, wb, wc)
            };
        }

        /// <summary>
        /// Exact equality of every attribute, so a NaN attribute never matches.
        /// </summary>
        internal static bool Same(in VisorMenuVertex a, in VisorMenuVertex b) {
            return a.Position.x == b.Position.x && a.Position.y == b.Position.y && a.Position.z == b.Position.z
                && a.Color.r == b.Color.r && a.Color.g == b.Color.g && a.Color.b == b.Color.b && a.Color.a == b.Color.a
                && Same(a.Uv0, b.Uv0) && Same(a.Uv1, b.Uv1) && Same(a.Uv2, b.Uv2) && Same(a.Uv3, b.Uv3)
                && a.Normal.x == b.Normal.x && a.Normal.y == b.Normal.y && a.Normal.z == b.Normal.z && Same(a.Tangent, b.Tangent);
        }

        /// <summary>
        /// Tests whether quad a, b, c, d is a parallelogram in every attribute except position X
        /// and Y (a + c equal to b + d), so each attribute is affine across it; colours must match
        /// exactly. Z values 0, 1, 2, 1 pass since 0 + 2 = 1 + 1.
        /// </summary>
        internal static bool Planar(in VisorMenuVertex a, in VisorMenuVertex b, in VisorMenuVertex c, in VisorMenuVertex d) {
            return Planar(a.Position.z, b.Position.z, c.Position.z, d.Position.z)
                && a.Color.r + c.Color.r == b.Color.r + d.Color.r && a.Color.g + c.Color.g == b.Color.g + d.Color.g && a.Color.b + c.Color.b == b.Color.b + d.Color.b && a.Color.a + c.Color.a == b.Color.a + d.Color.a
                && Planar(a.Uv0, b.Uv0, c.Uv0, d.Uv0) && Planar(a.Uv1, b.Uv1, c.Uv1, d.Uv1) && Planar(a.Uv2, b.Uv2, c.Uv2, d.Uv2) && Planar(a.Uv3, b.Uv3, c.Uv3, d.Uv3)
                && Planar(a.Normal.x, b.Normal.x, c.Normal.x, d.Normal.x) && Planar(a.Normal.y, b.Normal.y, c.Normal.y, d.Normal.y) && Planar(a.Normal.z, b.Normal.z, c.Normal.z, d.Normal.z) && Planar(a.Tangent, b.Tangent, c.Tangent, d.Tangent);
        }

        private static float Mix(float a, float b, float c, float wb, float wc) { return a + wb * (b - a) + wc * (c - a); }

        /// <summary>
        /// Rounds to nearest after clamping: 125.4 gives 125, and a negative result gives 0.
        /// </summary>
        private static byte Mix(byte a, byte b, byte c, float wb, float wc) {
            float value = a + wb * (b - a) + wc * (c - a);
            if (value <= 0) return 0;
            if (value >= 255) return 255;
            return (byte)(value + 0.5f);
        }

        private static VisorMenuFloat4 Mix(in VisorMenuFloat4 a, in VisorMenuFloat4 b, in VisorMenuFloat4 c, float wb, float wc) {
            return new VisorMenuFloat4(Mix(a.X, b.X, c.X, wb, wc), Mix(a.Y, b.Y, c.Y, wb, wc), Mix(a.Z, b.Z, c.Z, wb, wc), Mix(a.W, b.W, c.W, wb, wc));
        }

        private static bool Same(in VisorMenuFloat4 a, in VisorMenuFloat4 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }

        /// <summary>
        /// Tolerance scales with magnitude: four values near 1000 allow a gap of about 1e-5 * 4001,
        /// roughly 0.04.
        /// </summary>
        private static bool Planar(float a, float b, float c, float d) { return Math.Abs(a + c - b - d) <= PlaneTolerance * (1f + Math.Abs(a) + Math.Abs(b) + Math.Abs(c) + Math.Abs(d)); }
        private static bool Planar(in VisorMenuFloat4 a, in VisorMenuFloat4 b, in VisorMenuFloat4 c, in VisorMenuFloat4 d) { return Planar(a.X, b.X, c.X, d.X) && Planar(a.Y, b.Y, c.Y, d.Y) && Planar(a.Z, b.Z, c.Z, d.Z) && Planar(a.W, b.W, c.W, d.W); }
    }
}
