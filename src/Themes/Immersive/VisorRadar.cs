/*
 * Builds the visor radar from four cooperating parts. VisorRadarModel maps marker names, anchored
 * positions, headings and brightness to frame space. VisorRadarTimeline drives an opening and
 * closing Progress from which the ring arc, sweep and content level follow. VisorRadarPicture
 * reads the square minimap RenderTexture back from the GPU asynchronously, at most every 0.2 s,
 * and passes the pixels through VisorRadarConverter into white ink alpha and an edge shadow. It
 * then hands both textures to two VisorRadarPictureGraphic objects, which draw them as
 * frame-mapped quads, the edge as offset shadow copies.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
  internal static class VisorRadarModel
  {
    /// <summary>
    /// The picture is a square in frame coordinates, and its centre derives from it: 25.333 +
    /// 369.778 / 2 = 210.222 and 977.869 + 184.889 = 1162.758.
    /// </summary>
    private const float PictureLeft = 25.333334f;
    private const float PictureTop = 977.869f;
    private const float PictureSide = 369.7778f;
    private const float CentreX = 210.22223f;
    private const float CentreY = 1162.7579f;
    private const float PlaceRadius = 177.8889f;
    private const float MaskRadius = 183.3889f;
    private const float MaskFeather = 1f;

    /// <summary>
    /// Names not listed fall back to a plain dot.
    /// </summary>
    internal static VisorRadarMark MarkOf(string name)
    {
      switch (name)
      {
        case "ZENRIRIX_MinimapMarker_Self": return VisorRadarMark.Self;
        case "ZENRIRIX_MinimapMarker_Teammate": return VisorRadarMark.Teammate;
        case "ZENRIRIX_MinimapMarker_Ship": return VisorRadarMark.Ship;
        case "ZENRIRIX_MinimapMarker_EntranceMain": return VisorRadarMark.EntranceMain;
        case "ZENRIRIX_MinimapMarker_EntranceFire": return VisorRadarMark.EntranceFire;
        case "ZENRIRIX_MinimapMarker_Camera": return VisorRadarMark.Camera;
        case "ZENRIRIX_MinimapMarker_Objective": return VisorRadarMark.Objective;
        case "ZENRIRIX_MinimapMarker_Enemy": return VisorRadarMark.Enemy;
        default: return VisorRadarMark.Dot;
      }
    }

    /// <summary>
    /// Non-short-circuit and: all three flags must hold.
    /// </summary>
    internal static bool Wanted(bool bound, bool rootAlive, bool rootActive)
      => bound & rootAlive & rootActive;

    /// <summary>
    /// An unbound radar keeps the content level; a bound one shows the picture only while its
    /// source does.
    /// </summary>
    internal static float PictureLevel(float content, bool bound, bool sourceShows)
      => !bound | sourceShows ? content : 0f;

    // Where an anchored marker lands on the picture, and whether it lies inside the ring.
    internal static bool Place(float anchoredX, float anchoredY, float width, float height,
      out float x, out float y)
    {
      x = 0f;
      y = 0f;
      // A zero, negative or NaN size leaves the point at the origin and reports it outside.
      if (!(width > 0f) || !(height > 0f)) return false;
      // Anchored positions are taken relative to the source rect's centre, with y up, and mapped
      // to y down. Anchored (0, 0) lands on (210.222, 1162.758), the ring's centre.
      x = PictureLeft + (anchoredX / width + 0.5f) * PictureSide;
      y = PictureTop + (0.5f - anchoredY / height) * PictureSide;
      float dx = x - CentreX;
      float dy = y - CentreY;
      float radius = PlaceRadius;
      return dx * dx + dy * dy <= radius * radius;
    }

    internal static void Heading(float degrees, out float x, out float y)
    {
      // In y-down coordinates 0° points up (0, −1) and 90° points left (−1, 0).
      double radians = degrees * (Math.PI / 180.0);
      x = (float)-Math.Sin(radians);
      y = (float)-Math.Cos(radians);
    }

    /// <summary>
    /// Writes four points into points[0..7]: the tip 9 ahead, a wing 6 back and 6 to one side, a
    /// notch 2.5 back, then the other wing.
    /// </summary>
    internal static void Chevron(float x, float y, float degrees, float[] points)
    {
      Heading(degrees, out float forwardX, out float forwardY);
      float sideX = -forwardY;
      float sideY = forwardX;
      points[0] = x + forwardX * 9f;
      points[1] = y + forwardY * 9f;
      points[2] = x - forwardX * 6f + sideX * 6f;
      points[3] = y - forwardY * 6f + sideY * 6f;
      points[4] = x - forwardX * 2.5f;
      points[5] = y - forwardY * 2.5f;
      points[6] = x - forwardX * 6f - sideX * 6f;
      points[7] = y - forwardY * 6f - sideY * 6f;
    }

    /// <summary>
    /// Piecewise linear through the table, found by the first input not below the brightness.
    /// Values at or below the first input, including NaN, give the first output; values past the
    /// last input give the last output.
    /// </summary>
    internal static float Curve(float brightness)
    {
      float[] input = VisorRadarTable.CurveIn;
      float[] output = VisorRadarTable.CurveOut;
      if (!(brightness > input[0])) return output[0];
      for (int i = 1; i < input.Length; i++)
      {
        if (brightness <= input[i])
          return output[i - 1] + (output[i] - output[i - 1])
            * (brightness - input[i - 1]) / (input[i] - input[i - 1]);
      }
      return output[output.Length - 1];
    }

    /// <summary>
    /// Ramps over levels 0.3 to 0.7: 0.3 gives 0, 0.5 gives 0.5, and 0.7 or more gives 1.
    /// </summary>
    internal static float Edge(float level) => Clamp01((level - 0.3f) / 0.4f);

    /// <summary>
    /// Distance in frame units from the pixel's centre to the picture's centre. With feather 1,
    /// pixels within MaskRadius − 1 are full and those beyond MaskRadius vanish; pixel (0, 0) of a
    /// 256 side lies about 260 out, so it gets 0.
    /// </summary>
    internal static float Mask(int column, int row, int side)
    {
      float half = side * 0.5f;
      float dx = (column + 0.5f - half) / side * PictureSide;
      float dy = (row + 0.5f - half) / side * PictureSide;
      float distance = MathF.Sqrt(dx * dx + dy * dy);
      return Clamp01((MaskRadius - distance) / MaskFeather);
    }

    internal static float Clamp01(float value)
    {
      // NaN clamps to 0.
      if (!(value > 0f)) return 0f;
      return value < 1f ? value : 1f;
    }
  }

  /// <summary>
  /// Progress runs 0 to 1, opening over 0.45 s and closing over 0.3 s; the drawing stages start at
  /// different progress points.
  /// </summary>
  internal sealed class VisorRadarTimeline
  {
    private const float DrawFrom = 0.33f;
    private const float RingSpan = 0.37f;
    private const float SweepFrom = 0.4f;
    private const float SweepSpan = 0.6f;
    private const float ContentFrom = 0.55f;
    private const float ContentSpan = 0.45f;
    private const float RingRadius = 183.3889f;
    private const float SweepPeak = 0.6f;
    private const float OpenTime = 0.45f;
    private const float CloseTime = 0.3f;

    internal float Progress { get; private set; }

    internal bool Wanted { get; private set; }

    internal bool Draws => Progress > DrawFrom;

    internal bool HoldsCorner => !Done;

    internal bool Done => !Wanted && !(Progress > 0f);

    /// <summary>
    /// The ring starts at progress 0.33 and completes its arc through OutCubic by 0.7.
    /// </summary>
    internal float RingArc => HudEasing.Evaluate(HudEase.OutCubic, (Progress - DrawFrom) / RingSpan);

    internal float SweepRadius => Sweep * RingRadius;

    /// <summary>
    /// A sine bump that is zero at both ends of the sweep and peaks at 0.6 midway, at progress 0.7.
    /// </summary>
    internal float SweepLevel
    {
      get
      {
        float sweep = Sweep;
        if (!(sweep > 0f) || !(sweep < 1f)) return 0f;
        return SweepPeak * MathF.Sin(MathF.PI * sweep);
      }
    }

    /// <summary>
    /// Content fades in over the last 0.45 of progress.
    /// </summary>
    internal float Content => VisorRadarModel.Clamp01((Progress - ContentFrom) / ContentSpan);

    private float Sweep => VisorRadarModel.Clamp01((Progress - SweepFrom) / SweepSpan);

    internal void Step(float seconds, bool wanted)
    {
      // HoldsCorner is read before Wanted is updated, so a Done timeline only records the wish on
      // this call and starts opening on the next.
      bool held = HoldsCorner;
      Wanted = wanted;
      float elapsed = seconds > 0f ? seconds : 0f;
      if (!wanted)
      {
        Progress = Math.Max(0f, Progress - elapsed / CloseTime);
        return;
      }
      if (held) Progress = Math.Min(1f, Progress + elapsed / OpenTime);
    }

    internal void Reset()
    {
      Progress = 0f;
      Wanted = false;
    }
  }

  internal sealed class VisorRadarConverter
  {
    /// <summary>
    /// 256-entry lookups from byte brightness to ink and edge alpha, built once from Curve and
    /// Edge.
    /// </summary>
    private static readonly byte[] InkLevels = Levels(false);
    private static readonly byte[] EdgeLevels = Levels(true);

    private readonly byte[] _mask;

    internal int Side { get; }

    internal VisorRadarConverter(int side)
    {
      if (side <= 0) throw new ArgumentOutOfRangeException(nameof(side), side, "The picture needs a side.");
      Side = side;
      // The ring mask is computed once per side as bytes, row-major.
      _mask = new byte[side * side];
      for (int row = 0; row < side; row++)
        for (int column = 0; column < side; column++)
          _mask[row * side + column] = Byte(VisorRadarModel.Mask(column, row, side));
    }

    // Brightness becomes white ink on the curve; the edge is the shadow it casts. Both fade at the ring.
    internal void Convert(byte[] rgba, byte[] edge)
    {
      // Works in place on a side × side RGBA buffer and writes one edge byte per pixel.
      int count = _mask.Length;
      if (rgba == null || rgba.Length < count * 4 || edge == null || edge.Length < count)
        throw new ArgumentException("The buffers do not hold the picture.");
      for (int pixel = 0, offset = 0; pixel < count; pixel++, offset += 4)
      {
        // Brightness is the largest of the three colour channels; the colour then becomes white
        // and only alpha carries the picture.
        int brightness = rgba[offset];
        if (rgba[offset + 1] > brightness) brightness = rgba[offset + 1];
        if (rgba[offset + 2] > brightness) brightness = rgba[offset + 2];
        int mask = _mask[pixel];
        rgba[offset] = 255;
        rgba[offset + 1] = 255;
        rgba[offset + 2] = 255;
        if (mask == 255)
        {
          rgba[offset + 3] = InkLevels[brightness];
          edge[pixel] = EdgeLevels[brightness];
        }
        else
        {
          // Scales by the mask with rounding: ink 200 under mask 128 gives (25600 + 127) / 255 =
          // 100. A full mask skips the multiply.
          rgba[offset + 3] = (byte)((InkLevels[brightness] * mask + 127) / 255);
          edge[pixel] = (byte)((EdgeLevels[brightness] * mask + 127) / 255);
        }
      }
    }

    private static byte[] Levels(bool edge)
    {
      var levels = new byte[256];
      for (int i = 0; i < levels.Length; i++)
      {
        float level = VisorRadarModel.Curve(i / 255f);
        levels[i] = Byte(edge ? VisorRadarModel.Edge(level) : level);
      }
      return levels;
    }

    /// <summary>
    /// Rounds a 0 to 1 share to the nearest byte.
    /// </summary>
    private static byte Byte(float share) => (byte)(share * 255f + 0.5f);
  }

  internal sealed class VisorRadarPicture
  {
    /// <summary>
    /// A readback still pending after LostAfter seconds no longer blocks the next request; Interval
    /// spaces requests.
    /// </summary>
    private const float LostAfter = 1f;
    private const float Interval = 0.2f;

    /// <summary>
    /// Static, so once one picture finds no readback support, every picture stops asking.
    /// </summary>
    private static bool _unsupported;

    /// <summary>
    /// The callback delegate is made once rather than per request.
    /// </summary>
    private readonly Action<AsyncGPUReadbackRequest> _onReadback;
    private VisorRadarConverter _converter;
    private byte[] _pixels;
    private byte[] _edges;
    private Texture2D _inkTexture;
    private Texture2D _edgeTexture;
    private VisorRadarPictureGraphic _edge;
    private VisorRadarPictureGraphic _ink;
    private int _generation;
    private int _requested;
    private bool _pending;
    private float _next;
    private float _lostAt;

    internal VisorRadarPicture()
    {
      _onReadback = OnReadback;
    }

    internal void Build(Transform parent)
    {
      // Textures may still be null here; the graphics then draw nothing until Hand supplies them.
      _edge = VisorRadarPictureGraphic.Create(parent, "RadarPictureEdge", true, _edgeTexture);
      _ink = VisorRadarPictureGraphic.Create(parent, "RadarPictureInk", false, _inkTexture);
    }

    internal void UseLight(Material material)
    {
      if (_ink != null) _ink.material = material;
    }

    internal void Show(float level)
    {
      // Both graphics are created together in Build and cleared together in Drop, so checking one
      // suffices.
      if (_edge == null) return;
      _edge.Show(level);
      _ink.Show(level);
    }

    internal void Request(RawImage source, float now)
    {
      // Waits for the interval, and for a pending readback unless it is older than LostAfter.
      if (_unsupported || now < _next || (_pending && now < _lostAt)) return;
      RenderTexture picture = source != null && source.enabled ? source.texture as RenderTexture : null;
      // Only a created, square RenderTexture on an enabled RawImage is read.
      if (picture == null || !picture.IsCreated() || picture.width <= 0 || picture.width != picture.height) return;
      if (!SystemInfo.supportsAsyncGPUReadback)
      {
        _unsupported = true;
        UiPlugin.Log?.LogWarning("Visor radar: this platform has no asynchronous GPU readback, so the radar draws without its picture.");
        return;
      }
      // A new side rebuilds the converter and buffers and drops the old textures.
      if (_converter == null || _converter.Side != picture.width) Fit(picture.width);
      _next = now + Interval;
      _lostAt = now + LostAfter;
      _pending = true;
      // Stamps the request so OnReadback can tell whether Forget or Drop came after it.
      _requested = _generation;
      AsyncGPUReadback.Request(picture, 0, TextureFormat.RGBA32, _onReadback);
    }

    // A readback already on its way no longer lands.
    internal void Forget()
    {
      _generation++;
    }

    internal void Drop()
    {
      _generation++;
      // Lets go of the graphics without destroying them; only the textures are destroyed.
      _edge = null;
      _ink = null;
      DestroyTextures();
    }

    private void Fit(int side)
    {
      _converter = new VisorRadarConverter(side);
      _pixels = new byte[side * side * 4];
      _edges = new byte[side * side];
      DestroyTextures();
      // With the textures gone this hands null, so the graphics blank until the next readback
      // recreates them.
      Hand();
    }

    private void OnReadback(AsyncGPUReadbackRequest request)
    {
      // Cleared first, even for stale or failed results, so Request may ask again.
      _pending = false;
      if (_requested != _generation || request.hasError || _pixels == null) return;
      var data = request.GetData<byte>(0);
      // A size mismatch, as after a side change mid-flight, is dropped.
      if (data.Length != _pixels.Length) return;
      data.CopyTo(_pixels);
      _converter.Convert(_pixels, _edges);
      // Textures are created lazily on the first good readback after Fit or Drop.
      if (_inkTexture == null || _edgeTexture == null)
      {
        DestroyTextures();
        _inkTexture = Texture(_converter.Side, TextureFormat.RGBA32, "VisorRadarInk");
        _edgeTexture = Texture(_converter.Side, TextureFormat.Alpha8, "VisorRadarEdge");
        Hand();
      }
      _inkTexture.SetPixelData(_pixels, 0, 0);
      // Uploads without rebuilding mipmaps; the textures have none.
      _inkTexture.Apply(false);
      _edgeTexture.SetPixelData(_edges, 0, 0);
      _edgeTexture.Apply(false);
    }

    private void Hand()
    {
      // Before Build there is nothing to hand textures to.
      if (_edge == null) return;
      _edge.SetTexture(_edgeTexture);
      _ink.SetTexture(_inkTexture);
    }

    private void DestroyTextures()
    {
      if (_inkTexture != null) UnityEngine.Object.Destroy(_inkTexture);
      if (_edgeTexture != null) UnityEngine.Object.Destroy(_edgeTexture);
      _inkTexture = null;
      _edgeTexture = null;
    }

    private static Texture2D Texture(int side, TextureFormat format, string name)
    {
      var texture = new Texture2D(side, side, format, false) { name = name };
      texture.wrapMode = TextureWrapMode.Clamp;
      texture.filterMode = FilterMode.Bilinear;
      // Hidden and unsaved, so only DestroyTextures frees them.
      texture.hideFlags = HideFlags.HideAndDontSave;
      return texture;
    }
  }

  /// <summary>
  /// Draws the radar picture square as one textured quad, or as eight dark copies for the edge
  /// shadow. The corners are the model's picture square: 25.333 + 369.778 = 395.111 and 977.869 +
  /// 369.778 = 1347.647.
  /// </summary>
  internal sealed class VisorRadarPictureGraphic : MaskableGraphic
  {
    private const float PictureLeft = 25.333334f;
    private const float PictureTop = 977.869f;
    private const float PictureRight = 395.11115f;
    private const float PictureBottom = 1347.6469f;
    private const float EdgeAlpha = 0.72f;
    private const int EdgeCopies = 8;

    private Texture _texture;
    private bool _edge;
    private float _level;

    /// <summary>
    /// Falls back to the Graphic white texture while none is set.
    /// </summary>
    public override Texture mainTexture => _texture != null ? _texture : s_WhiteTexture;

    internal static VisorRadarPictureGraphic Create(Transform parent, string name, bool edge, Texture texture)
    {
      var graphic = HairlineChrome.CreateRect(parent, name).gameObject.AddComponent<VisorRadarPictureGraphic>();
      // Purely visual: it takes no raycasts and ignores masks.
      graphic.raycastTarget = false;
      graphic.maskable = false;
      graphic._edge = edge;
      graphic._texture = texture;
      return graphic;
    }

    internal void SetTexture(Texture texture)
    {
      // The same reference changes nothing; a new one dirties both material and mesh so the UI
      // rebuilds.
      if (ReferenceEquals(texture, _texture)) return;
      _texture = texture;
      SetMaterialDirty();
      SetVerticesDirty();
    }

    internal void Show(float level)
    {
      if (level == _level) return;
      _level = level;
      SetVerticesDirty();
    }

    public override void OnPopulateMesh(VertexHelper vh)
    {
      vh.Clear();
      // Nothing is drawn without a texture or with a level of 0 or below, including NaN.
      if (_texture == null || !(_level > 0f)) return;
      // Maps the frame corners through the glass pose before building vertices.
      VisorGlassPoseModel.FramePoint(PictureLeft, PictureTop, out float left, out float top);
      VisorGlassPoseModel.FramePoint(PictureRight, PictureBottom, out float right, out float bottom);
      if (!_edge)
      {
        Quad(vh, left, top, right, bottom, VisorFrameInk.ColourAt(ImmersiveStyle.Frame, _level));
        return;
      }
      // The shadow is black at 0.72 of the level, laid once per copy at the offsets VisorFrameEdge
      // gives for icon copies; the colour it returns is ignored.
      var shadow = new Color(0f, 0f, 0f, EdgeAlpha * _level);
      for (int copy = 0; copy < EdgeCopies; copy++)
      {
        VisorFrameEdge.IconCopy(copy, default(Color32), out float dx, out float dy, out Color32 _);
        Quad(vh, left + dx, top + dy, right + dx, bottom + dy, shadow);
      }
    }

    private static void Quad(VertexHelper vh, float left, float top, float right, float bottom, Color colour)
    {
      // Appends rather than clears, so several quads share one mesh; UV (0, 0) sits at left-bottom
      // and (1, 1) at right-top.
      int first = vh.currentVertCount;
      Color32 tint = colour;
      vh.AddVert(new Vector3(left, bottom, 0f), tint, new Vector4(0f, 0f, 0f, 0f));
      vh.AddVert(new Vector3(left, top, 0f), tint, new Vector4(0f, 1f, 0f, 0f));
      vh.AddVert(new Vector3(right, top, 0f), tint, new Vector4(1f, 1f, 0f, 0f));
      vh.AddVert(new Vector3(right, bottom, 0f), tint, new Vector4(1f, 0f, 0f, 0f));
      vh.AddTriangle(first, first + 1, first + 2);
      vh.AddTriangle(first + 2, first + 3, first);
    }
  }
}
