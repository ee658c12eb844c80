/*
 * Builds a globe display under a parent: a mount at a fixed frame point, scaled against the plane,
 * holding a rim layer and a globe layer. Each layer has two graphics: bands 0 and 2 as the under
 * layer and band 1 as the lit layer, and only the lit ones take the HUD light's material. Both
 * layers start fully transparent in their CanvasGroups. Callers then drive SetRimLevel,
 * SetWireLevel, Turn and UseLight, and the level and turn setters skip the write when nothing
 * changed.
 */
using SYVADEX.Themes.Hairline;
using UnityEngine;

namespace SYVADEX.Themes.Immersive {
    /// <summary>
    /// The globe mount: a rim and a turning globe, each a hidden group whose
    /// level is set from outside, both drawn in the HUD light's material.
    /// </summary>
    internal sealed class VisorFrameGlobeMount {
        /// <summary>
        /// Fixed 22-degree lean about the x axis, applied outside the spin so the spin axis itself
        /// stays leaned.
        /// </summary>
        private static readonly Quaternion Tilt =
            Quaternion.AngleAxis(-22f, Vector3.right);

        private readonly CanvasGroup _rim, _wires;
        private readonly Transform _globe;
        private readonly VisorFrameGlobe _rimInk, _globeInk;
        /// <summary>
        /// NaN equals no float, so the first Turn call always writes a rotation.
        /// </summary>
        private float _turn = float.NaN;

        private VisorFrameGlobeMount(CanvasGroup rim, CanvasGroup wires, Transform globe,
            VisorFrameGlobe rimInk, VisorFrameGlobe globeInk) {
            _rim = rim; _wires = wires; _globe = globe;
            _rimInk = rimInk; _globeInk = globeInk;
        }

        internal static VisorFrameGlobeMount Create(Transform parent,
            VisorMeshPart globe, VisorMeshPart rim, Vector3 planeScale) {
            RectTransform mount = HairlineChrome.CreateRect(parent, "GlobeMount");
            mount.anchorMin = mount.anchorMax = new Vector2(0.5f, 0.5f);
            float ax, ay;
            VisorGlassPoseModel.FramePoint(271.04f, 636.06f, out ax, out ay);
            mount.anchoredPosition = new Vector2(ax, ay);
            // Divides the y scale by x and z: planeScale (2, 4, 8) gives (2, 1, 0.5).
            mount.localScale = new Vector3(planeScale.y / planeScale.x, 1f,
                planeScale.y / planeScale.z);

            RectTransform rimRect = HairlineChrome.CreateRect(mount, "Rim");
            CanvasGroup rimGroup = HiddenGroup(rimRect);
            VisorFrameGlobe.Create(rimRect, "RimUnder", rim, 0, 2);
            VisorFrameGlobe rimLight = VisorFrameGlobe.Create(rimRect, "RimLight", rim, 1);

            RectTransform globeRect = HairlineChrome.CreateRect(mount, "Globe");
            // A nested Canvas lets the turning globe rebuild apart from its parent canvas.
            globeRect.gameObject.AddComponent<Canvas>();
            CanvasGroup globeGroup = HiddenGroup(globeRect);
            VisorFrameGlobe.Create(globeRect, "GlobeUnder", globe, 0, 2);
            VisorFrameGlobe globeLight = VisorFrameGlobe.Create(globeRect, "GlobeLight", globe, 1);
            // The globe rect's group is the wire group. Only the lit graphics are kept, since
            // UseLight changes only those.
            return new VisorFrameGlobeMount(rimGroup, globeGroup, globeRect, rimLight, globeLight);
        }

        internal void SetRimLevel(float level) {
            // Writing only on change avoids touching the group's alpha every frame.
            if (_rim.alpha != level) _rim.alpha = level;
        }

        internal void SetWireLevel(float level) {
            if (_wires.alpha != level) _wires.alpha = level;
        }

        /// <summary>Turns the globe about its own up axis under the fixed
        /// tilt; an unchanged angle writes nothing.</summary>
        internal void Turn(float degrees) {
            if (degrees == _turn) return;
            _turn = degrees;
            // Tilt multiplies on the left, so the spin about local up applies first and the spun
            // globe is then leaned: 90 degrees turns it a quarter round its own axis, which still
            // leans 22 degrees.
            _globe.localRotation = Tilt * Quaternion.AngleAxis(degrees, Vector3.up);
        }

        internal void UseLight(VisorHudLight light) {
            // A null light clears the material, so both lit graphics fall back to Unity UI's
            // default material.
            Material material = light != null ? light.GraphicMaterial : null;
            _rimInk.material = material;
            _globeInk.material = material;
        }

        /// <summary>
        /// Transparent, non-interactive and not blocking raycasts, so a layer shows nothing until
        /// its level is raised.
        /// </summary>
        private static CanvasGroup HiddenGroup(RectTransform rect) {
            CanvasGroup group = rect.gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            group.alpha = 0f;
            return group;
        }
    }
}
