// Stand-in for Unity's UnityEngine.UI.BaseMeshEffect, IMeshModifier, Shadow and Outline: mesh modifiers on a
// graphic's object, run on its mesh after OnPopulateMesh. Shadow adds a copy of the mesh under it, offset by
// effectDistance in effectColor; Outline adds four such copies.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    public abstract class BaseMeshEffect : EventSystems.UIBehaviour, IMeshModifier
    {
        public Graphic graphic => GetComponent<Graphic>();

        public override void OnEnable()
        {
            base.OnEnable();
            Dirty();
        }

        public override void OnDisable()
        {
            Dirty();
            base.OnDisable();
        }

        void Dirty()
        {
            Graphic g = graphic;
            if (g != null) g.SetVerticesDirty();
        }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        Color _effectColor = new Color(0f, 0f, 0f, 0.5f);
        Vector2 _effectDistance = new Vector2(1f, -1f);
        bool _useGraphicAlpha = true;

        public Color effectColor { get => _effectColor; set { _effectColor = value; graphic?.SetVerticesDirty(); } }
        /// <summary>
        /// Any distance is kept, while Unity's Shadow clamps each axis to ±600.
        /// </summary>
        public Vector2 effectDistance { get => _effectDistance; set { _effectDistance = value; graphic?.SetVerticesDirty(); } }
        public bool useGraphicAlpha { get => _useGraphicAlpha; set { _useGraphicAlpha = value; graphic?.SetVerticesDirty(); } }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            AddCopies(vh, new[] { _effectDistance });
        }

        /// <summary>Puts one tinted, offset copy of the mesh below it per offset.</summary>
        internal void AddCopies(VertexHelper vh, Vector2[] offsets)
        {
            var verts = new List<UIVertex>(vh.Vertices);
            var indices = new List<int>(vh.Indices);
            vh.Clear();
            foreach (Vector2 offset in offsets)
            {
                var copy = new List<UIVertex>(verts.Count);
                foreach (UIVertex v in verts)
                {
                    UIVertex s = v;
                    s.position += (Vector3)offset;
                    Color32 c = _effectColor;
                    if (_useGraphicAlpha) c.a = (byte)(c.a * v.color.a / 255);
                    s.color = c;
                    copy.Add(s);
                }
                vh.AddUIVertexStream(copy, indices);
            }
            vh.AddUIVertexStream(verts, indices);
        }
    }

    public class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            Vector2 d = effectDistance;
            AddCopies(vh, new[] { d, new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), -d });
        }
    }
}
