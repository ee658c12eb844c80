// Stand-in helper of the core mod (com.zenririx.core): raises a core event to each listener in its own try,
// so one listener that throws does not keep the rest from hearing it. Not part of the core's public API.
using System;
using UnityEngine;

namespace ZENRIRIXCore
{
    internal static class CoreEvents
    {
        internal static void Raise(Action handlers, string what) =>
            Each(handlers, h => ((Action)h)(), what);

        internal static void Raise<T>(Action<T> handlers, T value, string what) =>
            Each(handlers, h => ((Action<T>)h)(value), what);

        static void Each(Delegate handlers, Action<Delegate> call, string what)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { call(handler); }
                catch (Exception e) { Debug.LogError($"[ZENRIRIXCore] {what} listener failed: {e}"); }
            }
        }
    }
}
