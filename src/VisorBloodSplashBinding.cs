/*
 * The constructor does all the reflection lookup: it turns the first complete
 * subscribe/unsubscribe pair it finds into typed delegates and records the result in Kind and the
 * two method names. Subscribe and Unsubscribe then dispatch on Kind, so the caller never compiles
 * against the signal type. Only the delegates for the matched shape are set; the others stay null.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// Binds a blood-burst signal type by reflection. The tinted listener is tried first,
    /// then the one with a gib flag, then the plain one; the narrower listeners forward to
    /// the handler with the missing values filled in.
    /// </summary>
    internal sealed class VisorBloodSplashBinding
    {
        private const string SubscribeTint = "SubscribeWithTint";
        private const string UnsubscribeTint = "UnsubscribeWithTint";
        private const string SubscribeGibFlag = "SubscribeWithGibFlag";
        private const string UnsubscribeGibFlag = "UnsubscribeWithGibFlag";
        private const string SubscribePlain = "Subscribe";
        private const string UnsubscribePlain = "Unsubscribe";

        // Binding matches the exact method names and listener delegate types below.
        private readonly Action<Vector3, Vector3, float, bool, Color> _handler;
        private readonly Action<Action<Vector3, Vector3, float, bool, Color>> _subscribeTint;
        private readonly Action<Action<Vector3, Vector3, float, bool, Color>> _unsubscribeTint;
        private readonly Action<Action<Vector3, Vector3, float, bool>> _subscribeGibFlag;
        private readonly Action<Action<Vector3, Vector3, float, bool>> _unsubscribeGibFlag;
        /// <summary>
        /// Created once in the constructor, so Subscribe and Unsubscribe both hand the signal this
        /// same delegate instance.
        /// </summary>
        private readonly Action<Vector3, Vector3, float, bool> _gibFlagListener;
        private readonly Action<Action<Vector3, Vector3, float>> _subscribePlain;
        private readonly Action<Action<Vector3, Vector3, float>> _unsubscribePlain;
        private readonly Action<Vector3, Vector3, float> _plainListener;

        internal VisorBloodSplashBinding(Type signal,
            Action<Vector3, Vector3, float, bool, Color> handler)
        {
            // A null handler throws at once. A null signal skips the lookup and leaves Kind unset
            // and every delegate null.
            _handler = handler ?? throw new ArgumentNullException("handler");
            if (signal == null) return;
            MethodInfo subscribe, unsubscribe;

            subscribe = FindListenerMethod(signal, SubscribeTint,
                typeof(Action<Vector3, Vector3, float, bool, Color>));
            unsubscribe = FindListenerMethod(signal, UnsubscribeTint,
                typeof(Action<Vector3, Vector3, float, bool, Color>));
            // Both halves of a pair must be found; a signal that has only one of them falls
            // through to the next listener shape.
            if (subscribe != null && unsubscribe != null)
            {
                _subscribeTint = Call<Action<Action<Vector3, Vector3, float, bool, Color>>>(subscribe);
                _unsubscribeTint = Call<Action<Action<Vector3, Vector3, float, bool, Color>>>(unsubscribe);
                Bound(VisorBloodSplashBindingKind.Tint, SubscribeTint, UnsubscribeTint);
                return;
            }

            subscribe = FindListenerMethod(signal, SubscribeGibFlag,
                typeof(Action<Vector3, Vector3, float, bool>));
            unsubscribe = FindListenerMethod(signal, UnsubscribeGibFlag,
                typeof(Action<Vector3, Vector3, float, bool>));
            if (subscribe != null && unsubscribe != null)
            {
                _subscribeGibFlag = Call<Action<Action<Vector3, Vector3, float, bool>>>(subscribe);
                _unsubscribeGibFlag = Call<Action<Action<Vector3, Vector3, float, bool>>>(unsubscribe);
                _gibFlagListener = OnGibFlagBurst;
                Bound(VisorBloodSplashBindingKind.GibFlag, SubscribeGibFlag, UnsubscribeGibFlag);
                return;
            }

            subscribe = FindListenerMethod(signal, SubscribePlain,
                typeof(Action<Vector3, Vector3, float>));
            unsubscribe = FindListenerMethod(signal, UnsubscribePlain,
                typeof(Action<Vector3, Vector3, float>));
            if (subscribe != null && unsubscribe != null)
            {
                _subscribePlain = Call<Action<Action<Vector3, Vector3, float>>>(subscribe);
                _unsubscribePlain = Call<Action<Action<Vector3, Vector3, float>>>(unsubscribe);
                _plainListener = OnPlainBurst;
                Bound(VisorBloodSplashBindingKind.Plain, SubscribePlain, UnsubscribePlain);
            }
        }

        internal VisorBloodSplashBindingKind Kind { get; private set; }

        internal string SubscribeName { get; private set; }

        internal string UnsubscribeName { get; private set; }

        /// <summary>
        /// Returns false, without calling anything, for any Kind other than the three bound shapes.
        /// </summary>
        internal bool Subscribe()
        {
            switch (Kind)
            {
                case VisorBloodSplashBindingKind.Tint:
                    _subscribeTint(_handler);
                    return true;
                case VisorBloodSplashBindingKind.GibFlag:
                    _subscribeGibFlag(_gibFlagListener);
                    return true;
                case VisorBloodSplashBindingKind.Plain:
                    _subscribePlain(_plainListener);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Passes the same delegate that Subscribe passed for the same Kind.
        /// </summary>
        internal bool Unsubscribe()
        {
            switch (Kind)
            {
                case VisorBloodSplashBindingKind.Tint:
                    _unsubscribeTint(_handler);
                    return true;
                case VisorBloodSplashBindingKind.GibFlag:
                    _unsubscribeGibFlag(_gibFlagListener);
                    return true;
                case VisorBloodSplashBindingKind.Plain:
                    _unsubscribePlain(_plainListener);
                    return true;
                default:
                    return false;
            }
        }

        private void Bound(VisorBloodSplashBindingKind kind, string subscribeName,
            string unsubscribeName)
        {
            Kind = kind;
            SubscribeName = subscribeName;
            UnsubscribeName = unsubscribeName;
        }

        /// <summary>
        /// Only public static methods are found, and only with exactly the given listener type. A
        /// match also needs a void return and a single parameter of that exact type; anything else
        /// yields null.
        /// </summary>
        private static MethodInfo FindListenerMethod(Type signal, string name, Type listenerType)
        {
            MethodInfo method = signal.GetMethod(name,
                BindingFlags.Public | BindingFlags.Static, null, new Type[] { listenerType }, null);
            if (method == null || method.ReturnType != typeof(void)) return null;
            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length == 1 && parameters[0].ParameterType == listenerType
                ? method : null;
        }

        private static T Call<T>(MethodInfo method) where T : Delegate
        {
            // Binds the static method directly, with no target object; the checks in
            // FindListenerMethod ensure the signature fits T.
            return (T)Delegate.CreateDelegate(typeof(T), method);
        }

        private void OnGibFlagBurst(Vector3 origin, Vector3 direction, float weight,
            bool isGib)
        {
            // The gib flag is passed through unchanged, and the tint is filled with Color.clear.
            _handler(origin, direction, weight, isGib, Color.clear);
        }

        private void OnPlainBurst(Vector3 origin, Vector3 direction, float weight)
        {
            // The plain shape has no gib flag, so false is passed along with Color.clear for the
            // tint.
            _handler(origin, direction, weight, false, Color.clear);
        }
    }
}
