// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme.HudSurfaceSlot: a HUD element's seat for one
// surface. Bound to the element's root, it asks the drawn theme package for the surface's renderer, attaches it
// there and refreshes it when asked. It hands the root back to the stock HUD (disposes the attachment) when the
// drawn package's renderer for the surface changes (HudThemePackages.Changed), the renderer declines, the
// attachment throws or dies, or the root is destroyed; a declined surface is asked again at most once a second.
using System;
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCore.Lifecycle;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public sealed class HudSurfaceSlot
    {
        const float RetrySeconds = 1f;
        static readonly List<HudSurfaceSlot> s_held = new List<HudSurfaceSlot>();
        static bool s_ticking;

        IHudSurfaceSource _source;
        bool _bound;
        float _retryAt;

        public HudSurfaceSlot(HudSurface surface)
        {
            Surface = surface;
        }

        public HudSurface Surface { get; }
        public Transform Root { get; private set; }
        /// <summary>The renderer last asked for this slot (it may have declined), null when none was.</summary>
        public HudSurfaceRenderer Renderer { get; private set; }
        public HudSurfaceAttachment Attachment { get; private set; }
        public bool IsThemed => Attachment != null;

        /// <summary>Seats the slot on a root; a new root re-attaches the drawn renderer there, the root it holds tells the
        /// attachment its surface arrived again.</summary>
        public void Bind(Transform root)
        {
            if (_bound && ReferenceEquals(root, Root)) { Call(a => a.Play(HudMotionCue.Arrived), "failed to play Arrived"); return; }
            _bound = true;
            Root = root;
            Sync();
        }

        public void Unbind()
        {
            Detach();
            Root = null;
            _bound = false;
        }

        /// <summary>Hands the root back, then asks the drawn package again and attaches its renderer.</summary>
        public void Sync()
        {
            Detach();
            if (!_bound || Root == null) return;
            HudSurfaceRenderer renderer = Drawn();
            Renderer = renderer;
            if (renderer == null) return;
            _retryAt = Time.unscaledTime + RetrySeconds;
            HudSurfaceAttachment attachment;
            try { attachment = renderer.Attach(Root); }
            catch (Exception e)
            {
                Warn("could not attach", e);
                return;
            }
            if (attachment == null) return;
            Attachment = attachment;
            Hold(this);
            if (_source != null) Call(a => a.BindSource(_source), "could not bind its source");
        }

        /// <summary>Syncs when the drawn renderer, the root or the attachment's life changed; true when the attachment changed.</summary>
        public bool SyncIfChanged()
        {
            if (!_bound) return false;
            HudSurfaceRenderer drawn = Drawn();
            bool changed = !ReferenceEquals(drawn, Renderer) || Gone(Root) || (Attachment != null && Attachment.Dead)
                || (Attachment == null && drawn != null && Root != null && Time.unscaledTime >= _retryAt);
            if (!changed) return false;
            HudSurfaceAttachment before = Attachment;
            Sync();
            return !ReferenceEquals(before, Attachment);
        }

        public void Refresh() => Call(a => a.Refresh(), "failed to refresh");

        /// <summary>The data source the attachment is given now and on every later attach.</summary>
        public void SetSource(IHudSurfaceSource source)
        {
            _source = source;
            Call(a => a.BindSource(source), "could not bind its source");
        }

        void Call(Action<HudSurfaceAttachment> call, string what)
        {
            HudSurfaceAttachment attachment = Attachment;
            if (attachment == null) return;
            try { call(attachment); }
            catch (Exception e)
            {
                Warn(what, e);
                if (ReferenceEquals(attachment, Attachment)) Detach();
            }
        }

        void Detach()
        {
            HudSurfaceAttachment attachment = Attachment;
            Attachment = null;
            Renderer = null;
            s_held.Remove(this);
            if (attachment == null) return;
            try { attachment.Dispose(); }
            catch (Exception e) { Warn("failed to dispose", e); }
        }

        HudSurfaceRenderer Drawn()
        {
            try { return HudThemePackages.RendererFor(Surface); }
            catch (Exception e)
            {
                Warn("could not be asked for a renderer", e);
                return null;
            }
        }

        void Warn(string what, Exception e) =>
            Debug.LogWarning($"[ZENRIRIXCore] HUD surface {Surface}: the theme's attachment {what}; the stock HUD draws it: {e}");

        // A destroyed root (not a root never given).
        static bool Gone(Transform root) => !ReferenceEquals(root, null) && root == null;

        static void Hold(HudSurfaceSlot slot)
        {
            s_held.Add(slot);
            EnsureTick();
        }

        internal static void EnsureTick()
        {
            if (s_ticking) return;
            s_ticking = true;
            ModuleTickRegistry.RegisterTick("com.zenririx.core", 0, "HUD surface slots", Tick);
        }

        /// <summary>After the packages changed: a slot whose drawn renderer moved hands its root back to stock.</summary>
        internal static void PackagesChanged()
        {
            foreach (HudSurfaceSlot slot in s_held.ToArray())
                if (!ReferenceEquals(slot.Drawn(), slot.Renderer)) slot.Detach();
        }

        // Each frame: dead attachments and destroyed roots go back to stock; prefab attachments hold and step.
        static void Tick()
        {
            foreach (HudSurfaceSlot slot in s_held.ToArray())
                if (Gone(slot.Root) || slot.Attachment.Dead) slot.Detach();
            HudPrefabAttachment.TickAll();
        }
    }
}
