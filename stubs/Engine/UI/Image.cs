// Stand-in for Unity's UnityEngine.UI.Image and RawImage. An image draws one quad over its rect in its colour; a
// Filled image with a horizontal or vertical fill draws the filled part only (a radial fill draws the whole quad
// while any of it is filled).
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Filled = 3 }
        public enum FillMethod { Horizontal, Vertical, Radial360 = 4 }

        /// <summary>
        /// Setting a sprite leaves mainTexture as the white texture, since Image does not override
        /// it here; Unity's Image returns the sprite's texture.
        /// </summary>
        Sprite _sprite;
        Type _type;
        FillMethod _fillMethod = FillMethod.Radial360;
        float _fillAmount = 1f;
        int _fillOrigin;

        public Sprite sprite
        {
            get => _sprite;
            set { if (_sprite != value) { _sprite = value; SetAllDirty(); } }
        }

        public Type type
        {
            get => _type;
            set { if (_type != value) { _type = value; SetVerticesDirty(); } }
        }

        public FillMethod fillMethod
        {
            get => _fillMethod;
            set { if (_fillMethod != value) { _fillMethod = value; SetVerticesDirty(); } }
        }

        public float fillAmount
        {
            get => _fillAmount;
            set
            {
                value = Mathf.Clamp01(value);
                if (_fillAmount != value) { _fillAmount = value; SetVerticesDirty(); }
            }
        }

        public int fillOrigin
        {
            get => _fillOrigin;
            set { if (_fillOrigin != value) { _fillOrigin = value; SetVerticesDirty(); } }
        }

        public bool fillClockwise { get; set; } = true;
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public override void OnPopulateMesh(VertexHelper vh)
        {
            // Sliced draws the same single quad as Simple, ignoring sprite borders, and
            // preserveAspect is never read; Unity slices a bordered sprite into nine parts.
            if (_type != Type.Filled || _fillMethod == FillMethod.Radial360)
            {
                if (_type == Type.Filled && _fillAmount <= 0f) vh.Clear();
                else base.OnPopulateMesh(vh);
                return;
            }
            vh.Clear();
            if (_fillAmount <= 0f) return;
            Rect r = rectTransform.rect;
            Vector4 uv = new Vector4(0f, 0f, 1f, 1f);
            if (_fillMethod == FillMethod.Horizontal)
            {
                float w = r.width * _fillAmount;
                if (_fillOrigin == 1) { r.xMin = r.xMax - w; uv.x = 1f - _fillAmount; }
                else { r.width = w; uv.z = _fillAmount; }
            }
            else
            {
                float h = r.height * _fillAmount;
                if (_fillOrigin == 1) { r.yMin = r.yMax - h; uv.y = 1f - _fillAmount; }
                else { r.height = h; uv.w = _fillAmount; }
            }
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(uv.x, uv.y, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(uv.x, uv.w, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(uv.z, uv.w, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(uv.z, uv.y, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture _texture;

        public Texture texture
        {
            get => _texture;
            set { if (_texture != value) { _texture = value; SetMaterialDirty(); } }
        }

        public override Texture mainTexture => _texture != null ? _texture : s_WhiteTexture;
    }
}
