/*
 * Wraps a Core signal type, passed in as a System.Type, in delegates bound by reflection to its
 * public static members. This lets the HUD read, subscribe to and, when Core supports it, publish
 * pause-state visibility without a compile-time reference. The constructor first tries the full
 * under-pause-menu member set and uses it only when all five members bind. Otherwise it binds the
 * three legacy members and logs a warning. In that case InstallLiveProbe and Publish do nothing.
 */
using System;
using System.Reflection;

namespace ZENRIRIX.Compatibility
{
    /// <summary>
    /// Bound view of Core's pause-state visibility channel. It binds the
    /// `IsVisibleUnderPauseMenu` / `UnderPauseMenuChanged` members when Core exports them. If it
    /// does not, it falls back to the legacy `IsVisible` / `Changed` members and logs one warning.
    /// </summary>
    internal sealed class OptionalUnderPauseMenuSignal
    {
        private readonly Func<bool> _read;
        private readonly Action<Action<bool>> _subscribe;
        private readonly Action<Action<bool>> _unsubscribe;
        private readonly Action<Func<bool>> _installProbe;
        private readonly Action<bool> _publish;

        internal OptionalUnderPauseMenuSignal(Type signal, Action<string> warn)
        {
            var readUnderPause = Bind<Func<bool>>(signal, "get_IsVisibleUnderPauseMenu");
            var subscribeUnderPause = Bind<Action<Action<bool>>>(signal, "add_UnderPauseMenuChanged");
            var unsubscribeUnderPause = Bind<Action<Action<bool>>>(signal, "remove_UnderPauseMenuChanged");
            var installProbe = Bind<Action<Func<bool>>>(signal, "InstallUnderPauseMenuLiveProbe");
            var publish = Bind<Action<bool>>(signal, "SetUnderPauseMenu");
            // A partial set is discarded, so the new and legacy members are never mixed.
            if (readUnderPause != null && subscribeUnderPause != null && unsubscribeUnderPause != null
                && installProbe != null && publish != null)
            {
                _read = readUnderPause;
                _subscribe = subscribeUnderPause;
                _unsubscribe = unsubscribeUnderPause;
                _installProbe = installProbe;
                _publish = publish;
                return;
            }

            // _installProbe and _publish stay null on this path, which is what turns
            // InstallLiveProbe and Publish into no-ops.
            _read = Bind<Func<bool>>(signal, "get_IsVisible");
            _subscribe = Bind<Action<Action<bool>>>(signal, "add_Changed");
            _unsubscribe = Bind<Action<Action<bool>>>(signal, "remove_Changed");
            warn?.Invoke("[HUD compatibility] Core lacks the pause-independent visibility channel. Using legacy visibility (HUD hides during pause); install the rebuilt ZENRIRIXCore package.");
        }

        internal bool IsVisible
        {
            // No value is cached here; each read goes through the bound member.
            get { return _read(); }
        }

        internal void Subscribe(Action<bool> handler)
        {
            _subscribe(handler);
        }

        internal void Unsubscribe(Action<bool> handler)
        {
            _unsubscribe(handler);
        }

        internal void InstallLiveProbe(Func<bool> probe)
        {
            _installProbe?.Invoke(probe);
        }

        internal void Publish(bool visible)
        {
            _publish?.Invoke(visible);
        }

        private static T Bind<T>(Type signal, string member) where T : Delegate
        {
            var method = signal.GetMethod(member, BindingFlags.Public | BindingFlags.Static);
            // Events and properties are found through their accessor method names (add_, remove_,
            // get_). With throwOnBindFailure false, a signature mismatch yields null, so it is
            // treated the same as a missing member.
            return method == null ? null : Delegate.CreateDelegate(typeof(T), method, false) as T;
        }
    }
}
