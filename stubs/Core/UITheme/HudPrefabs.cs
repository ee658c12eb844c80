// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme prefab surfaces: a theme's prefab source and
// lease (IHudPrefabSource, IHudPrefabLease), the renderer base that instantiates a theme prefab under a parent
// (HudPrefabRenderer), the attachment that holds the stock HUD hidden and writes a view into the prefab's nodes
// (HudPrefabAttachment), and the renderer that only hides the stock while its condition holds
// (HudHideOnlyRenderer). Stock is hidden by holding a CanvasGroup on each stock node at 0 through
// HudSuppressionRegistry (a group added for it goes again on release), so the stock keeps its own alphas.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public interface IHudPrefabSource
    {
        /// <summary>Rents the theme's prefab; null when the theme has none usable. Dispose an IDisposable lease when done.</summary>
        IHudPrefabLease Rent();
    }

    public interface IHudPrefabLease
    {
        GameObject Prefab { get; }
    }

    public class HudPrefabAttachment : HudSurfaceAttachment
    {
        static readonly List<HudPrefabAttachment> s_live = new List<HudPrefabAttachment>();
        static int s_count;

        readonly string _holder = "ZENRIRIXCore.HudSurface#" + ++s_count;
        readonly Func<bool> _hides;
        readonly Func<IEnumerable<Transform>> _stock;
        readonly List<(Transform Node, CanvasGroup Group, bool Added)> _holds = new List<(Transform, CanvasGroup, bool)>();
        readonly Transform _instance;
        HudPrefabRenderer _renderer;
        IHudPrefabLease _lease;
        bool _disposed;

        /// <param name="hides">While it holds, the stock is hidden; null: always (a prefab attachment).</param>
        /// <param name="stock">The stock nodes to hide, read again on every hold.</param>
        /// <param name="instance">The prefab instance drawn in the stock's place; null for a hide-only attachment.</param>
        internal HudPrefabAttachment(Func<bool> hides, Func<IEnumerable<Transform>> stock, Transform instance = null)
        {
            _hides = hides;
            _stock = stock;
            _instance = instance;
            s_live.Add(this);
            HudSurfaceSlot.EnsureTick();
        }

        internal bool HideOnly => ReferenceEquals(_instance, null);
        internal bool Hiding { get; private set; }
        internal bool Live => !_disposed && _instance != null;
        internal Transform Instance => _instance;
        internal override bool Dead => _disposed || (!HideOnly && _instance == null);

        /// <summary>Re-evaluates the condition and hides (or gives back) the stock nodes, reasserting every hold.</summary>
        public void HoldStock()
        {
            if (_disposed) return;
            bool hide;
            try { hide = _hides == null || _hides(); }
            catch (Exception) { hide = false; }
            Hiding = hide;
            List<Transform> nodes = hide ? (_stock?.Invoke() ?? Enumerable.Empty<Transform>())
                .Where(n => n != null && (_instance == null || (!n.IsChildOf(_instance) && !_instance.IsChildOf(n)))).Distinct().ToList()
                : new List<Transform>();
            for (int i = _holds.Count - 1; i >= 0; i--)
                if (!nodes.Contains(_holds[i].Node)) Release(i);
            foreach (Transform node in nodes)
            {
                int held = _holds.FindIndex(h => h.Node == node);
                if (held >= 0 && _holds[held].Group != null)
                {
                    HudSuppressionRegistry.Suppress(_holds[held].Group, _holder);
                    continue;
                }
                if (held >= 0) Release(held);
                CanvasGroup group = node.GetComponent<CanvasGroup>();
                bool added = group == null;
                if (added) group = node.gameObject.AddComponent<CanvasGroup>();
                _holds.Add((node, group, added));
                HudSuppressionRegistry.Suppress(group, _holder);
            }
        }

        /// <summary>Every live attachment re-reads its condition; called when the surfaces it may follow came or went.</summary>
        public static void FollowCarriers()
        {
            foreach (HudPrefabAttachment attachment in s_live.ToArray()) attachment.HoldStock();
        }

        public override void Refresh() => HoldStock();

        /// <summary>Each frame (the core's tick), after the holds: what the attachment does over time.</summary>
        internal virtual void Tick() { }

        internal static void TickAll()
        {
            foreach (HudPrefabAttachment attachment in s_live.ToArray())
            {
                attachment.HoldStock();
                if (!attachment._disposed) attachment.Tick();
            }
        }

        public override void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            s_live.Remove(this);
            for (int i = _holds.Count - 1; i >= 0; i--) Release(i);
            Hiding = false;
            if (_instance != null) Object.Destroy(_instance.gameObject);
            (_lease as IDisposable)?.Dispose();
            _lease = null;
            _renderer?.Forget(this);
            if (!HideOnly) FollowCarriers();
        }

        internal void Own(HudPrefabRenderer renderer, IHudPrefabLease lease)
        {
            _renderer = renderer;
            _lease = lease;
        }

        void Release(int index)
        {
            (Transform _, CanvasGroup group, bool added) = _holds[index];
            _holds.RemoveAt(index);
            HudSuppressionRegistry.Release(group, _holder);
            if (added && group != null) Object.Destroy(group);
        }

        // Node access by path under the instance ("" is the instance itself); a missing node is skipped.
        internal Transform Find(string path) =>
            _instance == null ? null : path.Length == 0 ? _instance : _instance.Find(path);

        internal T Get<T>(string path) where T : Component
        {
            Transform node = Find(path);
            return node != null ? node.GetComponent<T>() : null;
        }

        internal void Text(string path, string text)
        {
            TMP_Text label = Get<TMP_Text>(path);
            if (label != null) label.text = text ?? string.Empty;
        }

        internal void Picture(string path, Sprite sprite)
        {
            Image image = Get<Image>(path);
            if (image != null) image.sprite = sprite;
        }

        internal void Show(string path, bool shown)
        {
            Transform node = Find(path);
            if (node != null && node.gameObject.activeSelf != shown) node.gameObject.SetActive(shown);
        }

        internal void Fill(string path, float fill)
        {
            Image image = Get<Image>(path);
            if (image != null) image.fillAmount = Mathf.Clamp01(float.IsNaN(fill) ? 0f : fill);
        }

        internal void Alpha(string path, float alpha)
        {
            CanvasGroup group = Get<CanvasGroup>(path);
            if (group != null) group.alpha = Mathf.Clamp01(float.IsNaN(alpha) ? 0f : alpha);
        }

        /// <summary>
        /// Copies of the template node, made beside it as HudPrefabContract.RowPath names them, at least count of
        /// them; the template itself stays inactive.
        /// </summary>
        internal Transform[] Repeat(string template, int count)
        {
            Transform source = Find(template);
            if (source == null) return Array.Empty<Transform>();
            source.gameObject.SetActive(false);
            var rows = new List<Transform>();
            for (int i = 0; ; i++)
            {
                string name = source.name + i;
                Transform row = source.parent.Find(name);
                if (row == null && i >= count) break;
                if (row == null)
                {
                    row = Object.Instantiate(source.gameObject, source.parent, false).transform;
                    row.name = name;
                }
                rows.Add(row);
            }
            return rows.ToArray();
        }

        /// <summary>The stock root's children, which a prefab attachment hides while the root keeps its own alpha.</summary>
        internal static Func<IEnumerable<Transform>> ChildrenOf(Transform root) => () =>
            root == null ? Enumerable.Empty<Transform>() : Enumerable.Range(0, root.childCount).Select(root.GetChild).ToArray();
    }

    /// <summary>Instantiates its theme prefab (rented from the source) under the parent it is given, per attach.</summary>
    public abstract class HudPrefabRenderer : HudSurfaceRenderer
    {
        readonly IHudPrefabSource _source;
        readonly Func<Transform> _parent;
        readonly List<HudPrefabAttachment> _attachments = new List<HudPrefabAttachment>();

        internal HudPrefabRenderer(IHudPrefabSource source, Func<Transform> parent)
        {
            _source = source;
            _parent = parent;
        }

        /// <summary>True while one of its attachments holds a live prefab instance.</summary>
        public bool HasLiveAttachment => _attachments.Exists(a => a.Live);

        public override HudSurfaceAttachment Attach(Transform root)
        {
            Transform parent = root != null ? ParentFor(root) : null;
            if (parent == null) return null;
            IHudPrefabLease lease = _source?.Rent();
            GameObject prefab = lease?.Prefab;
            if (prefab == null)
            {
                (lease as IDisposable)?.Dispose();
                return null;
            }
            GameObject instance = Object.Instantiate(prefab, parent, false);
            instance.name = "ZENRIRIX_" + prefab.name;
            instance.SetActive(true);
            HudPrefabAttachment attachment;
            try { attachment = Create(root, instance.transform); }
            catch
            {
                Object.Destroy(instance);
                (lease as IDisposable)?.Dispose();
                throw;
            }
            attachment.Own(this, lease);
            _attachments.Add(attachment);
            attachment.HoldStock();
            HudPrefabAttachment.FollowCarriers();
            return attachment;
        }

        internal virtual Transform ParentFor(Transform root) => _parent?.Invoke();

        internal abstract HudPrefabAttachment Create(Transform root, Transform instance);

        internal void Forget(HudPrefabAttachment attachment) => _attachments.Remove(attachment);
    }

    /// <summary>Draws nothing: hides the stock root while its condition holds.</summary>
    public sealed class HudHideOnlyRenderer : HudSurfaceRenderer
    {
        readonly Func<bool> _hides;

        public HudHideOnlyRenderer(Func<bool> hides)
        {
            _hides = hides ?? throw new ArgumentNullException(nameof(hides));
        }

        public override HudSurfaceAttachment Attach(Transform root)
        {
            if (root == null) return null;
            var attachment = new HudPrefabAttachment(_hides, () => new[] { root });
            attachment.HoldStock();
            return attachment;
        }

        /// <summary>Whether the attachment is a hide-only one hiding its stock now.</summary>
        public static bool Hides(HudSurfaceAttachment attachment) =>
            attachment is HudPrefabAttachment held && held.HideOnly && held.Hiding;

        /// <summary>Whether the attachment is a hide-only one that lets its stock show now.</summary>
        public static bool Yields(HudSurfaceAttachment attachment) =>
            attachment is HudPrefabAttachment held && held.HideOnly && !held.Hiding && !held.Dead;
    }
}
