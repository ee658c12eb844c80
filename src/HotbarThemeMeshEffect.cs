using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    // Recolors a hotbar graphic's mesh vertices with the selected preset's palette at rasterization
    // (ModifyMesh runs inside Graphic.UpdateGeometry). Each graphic carries one effect, created
    // through Ensure; copies that were not created there (deserialized prefab copies) disable and
    // destroy themselves. Theme changes only mark the vertices dirty; there is no per-frame work.
    [RequireComponent(typeof(Graphic))]
    internal sealed class HotbarThemeMeshEffect : BaseMeshEffect
    {
        /// <summary>
        /// Private and not serialized, so an instantiated or deserialized copy starts false. Only
        /// Ensure sets it to true.
        /// </summary>
        private bool _original;
        private UIVertex _vertex;

        // True only while Ensure adds a new component.
        private static bool _attaching;

        /// <summary>
        /// Shared by Ensure and Strip and emptied after each use, so it keeps no component
        /// references between calls.
        /// </summary>
        private static readonly List<HotbarThemeMeshEffect> Scratch = new List<HotbarThemeMeshEffect>();

        // Slot index for the protected-slot lookup; -1 when the graphic has none.
        private int _slotIndex = -1;

        // Keeps one enabled original effect on the graphic, retiring any other copies, and adds one
        // when none is left.
        internal static HotbarThemeMeshEffect Ensure(Graphic graphic, int slotIndex)
        {
            if (graphic == null)
            {
                return null;
            }

            HotbarThemeMeshEffect instance = null;
            graphic.GetComponents(Scratch);
            for (var i = 0; i < Scratch.Count; i++)
            {
                var candidate = Scratch[i];
                // Enabled originals are kept, disabled originals are destroyed at once, and copies
                // are disabled and destroyed at the end of the frame.
                switch (StockInkCopyGuard.StepFor(candidate._original, candidate.enabled))
                {
                    case StockInkCopyGuard.ExistingStep.Keep:
                        instance = candidate;
                        break;
                    case StockInkCopyGuard.ExistingStep.DestroyNow:
                        UnityEngine.Object.DestroyImmediate(candidate);
                        break;
                    default:
                        // Disabling first makes the copy drop its ThemeChanged subscription and
                        // stop recoloring during the frame before Destroy takes effect.
                        candidate.enabled = false;
                        UnityEngine.Object.Destroy(candidate);
                        break;
                }
            }

            Scratch.Clear();
            if (instance == null)
            {
                // Awake runs inside AddComponent on an active object. The flag stops it from
                // flagging the new component as a copy, and finally resets the flag if
                // AddComponent throws. On an inactive object Awake runs later, by which time
                // _original is already true.
                _attaching = true;
                try
                {
                    instance = graphic.gameObject.AddComponent<HotbarThemeMeshEffect>();
                }
                finally
                {
                    _attaching = false;
                }

                instance._original = true;
            }

            // Updated on every Ensure, including for a kept instance, and Refresh then rebuilds
            // the mesh with the new slot.
            instance._slotIndex = slotIndex;
            instance.Refresh();
            return instance;
        }

        internal static void Attach(Graphic graphic, int slotIndex)
        {
            Ensure(graphic, slotIndex);
        }

        internal static void Strip(Graphic graphic)
        {
            if (graphic == null)
            {
                return;
            }

            graphic.GetComponents(Scratch);
            for (var i = 0; i < Scratch.Count; i++)
            {
                // Every effect on the graphic is disabled and destroyed at the end of the frame.
                Scratch[i].enabled = false;
                UnityEngine.Object.Destroy(Scratch[i]);
            }

            Scratch.Clear();
        }

        internal void Refresh()
        {
            if (graphic != null)
            {
                graphic.SetVerticesDirty();
            }
        }

        // Covers prefab/bundle-deserialized copies the managed paths never saw.
        public override void Awake()
        {
            base.Awake();
            // A copy also dirties the vertices so the graphic re-rasterizes without this effect
            // before it is destroyed.
            if (StockInkCopyGuard.IsCopy(_attaching, _original))
            {
                enabled = false;
                if (graphic != null)
                {
                    graphic.SetVerticesDirty();
                }

                Destroy(this);
            }
        }

        public override void OnEnable()
        {
            base.OnEnable();
            // The subscription lives only while the effect is enabled, so disabled or destroyed
            // effects get no theme events.
            UiTheme.ThemeChanged += OnThemeChanged;
            Refresh();
        }

        public override void OnDisable()
        {
            UiTheme.ThemeChanged -= OnThemeChanged;
            base.OnDisable();
        }

        // Per vertex: skip fully transparent vertices and write the palette's hotbar-frame color for
        // the source color, taking the slot's protected state into account.
        public override void ModifyMesh(VertexHelper vertexHelper)
        {
            // Copies never recolor. With no palette for the preset, the stock vertex colors are
            // left unchanged.
            if (!StockInkCopyGuard.Recolors(_original) || !IsActive() || vertexHelper == null
                || !StockRoleInk.TryPalette(UiTheme.CurrentPreset, out var palette))
            {
                return;
            }

            // A negative index, such as the utility slot's -1, is never looked up. A missing
            // resolver counts as not protected.
            var retired = _slotIndex >= 0
                          && (UiTheme.EffectiveProtectedSlotResolver?.Invoke(_slotIndex) ?? false);
            var count = vertexHelper.currentVertCount;
            for (var i = 0; i < count; i++)
            {
                vertexHelper.PopulateUIVertex(ref _vertex, i);
                var source = (Color)_vertex.color;
                if (source.a <= 0f)
                {
                    continue; // hidden stock ink keeps its exact-zero alpha on every branch
                }

                _vertex.color = StockRoleInk.HotbarFrame(source, palette, retired);
                vertexHelper.SetUIVertex(_vertex, i);
            }
        }

        private void OnThemeChanged(HudColorPreset preset)
        {
            Refresh();
        }
    }
}
