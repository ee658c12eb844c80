using System;
using System.Reflection;
using UnityEngine;

namespace SYVADEX
{
    // Resolves the Contracts plugin's ContractHudLayoutBridge at runtime, without a compile reference.
    // When it is absent, both queries answer 0.
    internal static class ContractHudLayoutBridge
    {
        /// <summary>
        /// Assembly-qualified name. GetType resolves it only once that assembly is loaded, and
        /// returns null otherwise.
        /// </summary>
        private const string ExternalTypeName = "ZENRIRIXCompany.Contracts._Shared.ContractHudLayoutBridge, ZENRIRIXCompany";

        // Both queries are probed on one attempt. The type gets ready only after the Contracts plugin
        // loads, and a miss must not throw per prompt draw.
        private const int MaxResolveAttempts = 8;
        /// <summary>
        /// Eight attempts two seconds apart stop retrying about 14 seconds of unscaled time after
        /// the first try, counting only calls that arrive.
        /// </summary>
        private const float ResolveRetryInterval = 2f;

        private static Func<float> _getStackedPromptTop;
        private static Func<float> _getReservedPromptTop;
        private static int _resolveAttempts;
        private static float _nextResolveAttemptAt;

        internal static float GetStackedPromptTop()
        {
            var query = _getStackedPromptTop;
            if (query == null)
            {
                query = TryResolve();
                if (query == null) return 0f;
            }

            try
            {
                // Negative answers from the plugin are clamped to 0.
                return Mathf.Max(0f, query());
            }
            catch
            {
                // The cached delegate may target a reloaded assembly or an unloaded plugin. Drop it so a
                // later call resolves again.
                _getStackedPromptTop = null;
                return 0f;
            }
        }

        internal static float GetReservedPromptTop()
        {
            var query = _getReservedPromptTop;
            if (query == null)
            {
                // TryResolve overwrites both cached delegates, not just the reserved one.
                TryResolve();
                query = _getReservedPromptTop;
                if (query == null) return 0f;
            }

            try
            {
                return Mathf.Max(0f, query());
            }
            catch
            {
                _getReservedPromptTop = null;
                return 0f;
            }
        }

        // One probe resolves both queries; only the stacked query decides the retry.
        private static Func<float> TryResolve()
        {
            // Once the attempt budget is spent, nothing is resolved again until Reset.
            if (_resolveAttempts >= MaxResolveAttempts || Time.unscaledTime < _nextResolveAttemptAt) return null;
            _resolveAttempts++;
            // Attempts are spaced by unscaled time, so a paused timescale does not stall retries.
            _nextResolveAttemptAt = Time.unscaledTime + ResolveRetryInterval;

            Type type;
            try
            {
                type = Type.GetType(ExternalTypeName, false);
            }
            catch
            {
                type = null;
            }

            _getStackedPromptTop = Resolve(type, "GetStackedPromptTop");
            _getReservedPromptTop = Resolve(type, "GetReservedPromptTop");
            return _getStackedPromptTop;
        }

        private static Func<float> Resolve(Type type, string name)
        {
            try
            {
                var method = type?.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // Only a parameterless method returning exactly float is accepted; anything else
                // counts as absent.
                if (method == null || method.ReturnType != typeof(float) || method.GetParameters().Length != 0)
                    return null;
                return (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), method);
            }
            catch
            {
                return null;
            }
        }

        internal static void Reset()
        {
            _getStackedPromptTop = null;
            _getReservedPromptTop = null;
            // Restores the full attempt budget and allows an immediate retry.
            _resolveAttempts = 0;
            _nextResolveAttemptAt = 0f;
        }
    }
}
