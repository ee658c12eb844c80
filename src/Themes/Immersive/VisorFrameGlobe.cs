/*
 * Gathers the triangles of a mesh part whose band is in the requested list, remaps their vertices
 * into a compact stream, and hands that stream to Unity UI as one graphic that takes no raycasts
 * and ignores masks. Create builds the vertex and index lists once. OnPopulateMesh only replays
 * them each time the canvas rebuilds the mesh, and times that work through VisorFrameCost.
 */
using System.Collections.Generic;
using SYVADEX.Themes.Hairline;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Immersive {
    /// <summary>
    /// A mesh part's chosen bands, streamed once as one UI graphic.
    /// </summary>
    internal sealed class VisorFrameGlobe : MaskableGraphic {
        private List<UIVertex> _vertices;
        private List<int> _indices;

        internal static VisorFrameGlobe Create(Transform parent, string name,
            VisorMeshPart part, params int[] bands) {
            var vertices = new List<UIVertex>();
            var indices = new List<int>();
            // Every entry starts at -1, meaning not yet emitted. Once emitted, it holds that
            // vertex's index in the new stream.
            var map = new int[part.Positions.Length]; // a rim vertex shared by two fans streams once
            for (int i = 0; i < map.Length; i++) map[i] = -1;
            int[] tris = part.Triangles;
            // Bands are walked in the order given, so the first listed band's triangles lead the
            // index stream.
            foreach (int band in bands) {
                // The t + 2 bound skips a trailing partial triple.
                for (int t = 0; t + 2 < tris.Length; t += 3) {
                    // A triangle's band is read from its first vertex only.
                    if (part.BandOf(tris[t]) != band) continue;
                    for (int k = 0; k < 3; k++) {
                        int v = tris[t + k];
                        if (map[v] < 0) {
                            map[v] = vertices.Count;
                            UIVertex vertex = UIVertex.simpleVert;
                            vertex.position = part.Positions[v];
                            vertex.color = part.Colours[v];
                            vertices.Add(vertex);
                        }
                        indices.Add(map[v]);
                    }
                }
            }
            RectTransform rect = HairlineChrome.CreateRect(parent, name);
            VisorFrameGlobe globe = rect.gameObject.AddComponent<VisorFrameGlobe>();
            globe.raycastTarget = false;
            globe.maskable = false;
            globe._vertices = vertices;
            globe._indices = indices;
            return globe;
        }

        public override void OnPopulateMesh(VertexHelper vh) {
            long began = VisorFrameCost.Begin();
            vh.Clear();
            // Null lists, as on a graphic not made through Create, or an empty band selection
            // leave the mesh empty.
            if (_vertices != null && _vertices.Count > 0) vh.AddUIVertexStream(_vertices, _indices);
            VisorFrameCost.End(4, began);
        }
    }
}
