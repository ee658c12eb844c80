/*
 * Maps each HUD surface to at most one frame renderer, built either from a given list or, lazily,
 * by scanning an assembly for renderer types marked with the attribute. Lookups through For and
 * Draws first ask the draws predicate: the first true answer triggers the one-time scan, while a
 * false answer returns null and leaves the scan pending. Two arrays indexed by surface number are
 * kept: _renderers holds the renderer that draws each surface, and _owners holds every surface a
 * renderer claims, including a carried one, so no surface can be claimed twice. Any failure during
 * the scan empties both arrays and leaves every surface to Vanilla.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    internal sealed class ImmersiveSurfaceRegistry
    {
        private readonly Func<bool> _draws;
        /// <summary>
        /// Indexed by (int)HudSurface; the array length bounds which surface values are accepted,
        /// and Of returns null past the end.
        /// </summary>
        private readonly VisorFrameRenderer[] _renderers = new VisorFrameRenderer[29];
        /// <summary>
        /// Holds the claiming renderer for both its drawn and its carried surface; a carried
        /// surface appears here but not in _renderers, so For returns null for it.
        /// </summary>
        private readonly VisorFrameRenderer[] _owners = new VisorFrameRenderer[29];
        /// <summary>
        /// Non-null until the first drawing query; Load clears it before scanning, so a failed scan
        /// is never retried.
        /// </summary>
        private Assembly _pending;

        /// <summary>
        /// Registers the renderers at once, so a renderer without the attribute, a duplicate claim
        /// or an out-of-range surface throws from this constructor rather than later.
        /// </summary>
        internal ImmersiveSurfaceRegistry(Func<bool> draws, IEnumerable<VisorFrameRenderer> renderers)
            : this(draws)
        {
            if (renderers == null)
                throw new ArgumentNullException("renderers");

            Add(renderers);
        }

        private ImmersiveSurfaceRegistry(Func<bool> draws)
        {
            if (draws == null)
                throw new ArgumentNullException("draws");

            _draws = draws;
        }

        // The renderers are discovered from the given assembly on the first query
        // that finds the frame drawing.
        internal static ImmersiveSurfaceRegistry Scan(Func<bool> draws, Assembly assembly)
        {
            return new ImmersiveSurfaceRegistry(draws) { _pending = assembly ?? throw new ArgumentNullException("assembly") };
        }

        internal VisorFrameRenderer For(HudSurface surface)
        {
            // Returns null while the frame is not drawing even when a renderer is registered; this
            // call is what triggers the deferred scan.
            return Drawn() ? Of(_renderers, surface) : null;
        }

        internal bool Draws
        {
            get { return Drawn(); }
        }

        internal bool Carries(HudSurface surface)
        {
            // Reads _renderers without calling Drawn, so it ignores the draws predicate and does
            // not trigger the scan; before the scan has run it returns false.
            VisorFrameRenderer renderer = Of(_renderers, surface);
            return renderer != null && renderer.HasLiveAttachment;
        }

        private bool Drawn()
        {
            if (!_draws())
                return false;

            if (_pending != null)
                Load();

            return true;
        }

        private static VisorFrameRenderer Of(VisorFrameRenderer[] bySurface, HudSurface surface)
        {
            // The unsigned cast turns negative values into large ones, so one comparison rejects
            // both ends: Nothing (-1) becomes 4294967295, which is at least 29, giving null.
            return (uint)surface < (uint)bySurface.Length ? bySurface[(int)surface] : null;
        }

        private void Load()
        {
            Assembly assembly = _pending;
            _pending = null;

            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                Add(Discover(assembly));
            }
            catch (Exception ex)
            {
                // Add may have filled some slots before throwing, for example on a duplicate
                // claim, so both arrays are cleared to avoid leaving a partial map.
                Array.Clear(_renderers, 0, _renderers.Length);
                Array.Clear(_owners, 0, _owners.Length);
                UiPlugin.Log?.LogError(
                    "Immersive surfaces: the scan failed, so Vanilla draws every surface: " + ex);
                return;
            }

            string line = string.Format("Immersive surfaces: {0} in {1:F1} ms", Describe(), clock.Elapsed.TotalMilliseconds);
            // A scan that completes but registers nothing is logged as an error too, since Vanilla
            // then draws everything.
            if (Array.Exists(_renderers, renderer => renderer != null))
                UiPlugin.Log?.LogInfo(line);
            else
                UiPlugin.Log?.LogError(line + ", so Vanilla draws every surface");
        }

        private static List<VisorFrameRenderer> Discover(Assembly assembly)
        {
            Type[] declared;
            try
            {
                declared = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex) when (ex.Types != null)
            {
                // When some types fail to load, the exception's Types array still lists the loaded
                // ones, with null in place of failed entries; those nulls are skipped below.
                declared = ex.Types;
                Exception loader = ex.LoaderExceptions == null ? null : Array.Find(ex.LoaderExceptions, e => e != null);
                UiPlugin.Log?.LogWarning("Immersive surfaces: some types did not load, so the scan uses those that did; the first loader exception: " + (loader == null ? "none given" : loader.GetType().FullName + ": " + loader.Message));
            }

            List<VisorFrameRenderer> found = new List<VisorFrameRenderer>(4);
            foreach (Type type in declared)
            {
                // Because the attribute is declared with Inherited = false, a subclass of a marked
                // renderer must carry its own attribute to be found.
                if (type == null || type.IsAbstract || type.ContainsGenericParameters ||
                    !typeof(VisorFrameRenderer).IsAssignableFrom(type) || Registration(type) == null)
                    continue;

                // Only a parameterless constructor, public or not, is used; a matching type
                // without one is skipped silently, and a throwing constructor aborts the whole
                // scan through Load's catch.
                ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (constructor != null)
                    found.Add((VisorFrameRenderer)constructor.Invoke(null));
            }
            return found;
        }

        private void Add(IEnumerable<VisorFrameRenderer> renderers)
        {
            foreach (VisorFrameRenderer renderer in renderers)
            {
                if (renderer == null)
                    throw new ArgumentNullException("renderers", "A renderer is null.");

                ImmersiveSurfaceAttribute registration = Registration(renderer.GetType())
                    ?? throw new ArgumentException(renderer.GetType().FullName + " has no [ImmersiveSurface].", "renderers");

                // Own checks the range and uniqueness first, so the array write on the next line
                // cannot go out of range.
                Own(registration.Surface, renderer);
                _renderers[(int)registration.Surface] = renderer;

                // Any carried value other than Nothing goes through Own, so an out-of-range or
                // already claimed carried surface is rejected there.
                if (registration.Carries != ImmersiveSurfaceAttribute.Nothing)
                    Own(registration.Carries, renderer);
            }
        }

        private void Own(HudSurface surface, VisorFrameRenderer renderer)
        {
            if ((uint)surface >= (uint)_owners.Length)
                throw new ArgumentException(renderer.GetType().FullName + " names no HUD surface: " + (int)surface + ".");

            VisorFrameRenderer taken = _owners[(int)surface];
            if (taken != null)
                throw new InvalidOperationException(string.Format("Immersive surface {0}: {1} and {2} both draw it.", surface, taken.GetType().FullName, renderer.GetType().FullName));

            _owners[(int)surface] = renderer;
        }

        private static ImmersiveSurfaceAttribute Registration(Type type)
        {
            return (ImmersiveSurfaceAttribute)Attribute.GetCustomAttribute(type, typeof(ImmersiveSurfaceAttribute));
        }

        private string Describe()
        {
            List<string> painted = new List<string>(4);
            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] == null)
                    continue;

                string surface = ((HudSurface)i).ToString();
                // Appends each other surface the same renderer owns; a renderer registered for A
                // and carrying B yields "A (+B)".
                for (int j = 0; j < _owners.Length; j++)
                    if (j != i && _owners[j] == _renderers[i])
                        surface += " (+" + ((HudSurface)j) + ")";
                painted.Add(surface);
            }
            // Sorted by name with ordinal comparison; an empty map reports "none".
            painted.Sort(StringComparer.Ordinal);
            return painted.Count > 0 ? string.Join(", ", painted) : "none";
        }
    }
}
