/*
 * Lets another mod supply weapon reticle data. RegisterProvider wraps the given object in an
 * adapter: a direct forwarder when it implements ICombatReticleProvider, or a reflection-bound one
 * matched by member names and signatures. Only one adapter is kept at a time. The internal static
 * members read through that adapter and return fixed fallbacks when none is registered, and the
 * reflection path also swallows provider exceptions and falls back member by member. A new
 * registration replaces any earlier adapter, while unregistering clears it only for the same
 * provider object.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;

namespace SYVADEX;

public static class CombatReticleProvider
{
    /// <summary>
    /// Common surface that both adapters expose. Source is the registered object, and unregistering
    /// compares against it by reference.
    /// </summary>
    private interface IAdapter
    {
        object Source { get; }
        ReticleShape ResolveWeaponShape(PlayerControllerB player);
        float ResolveWeaponRadius(PlayerControllerB player);
        float LatestCommittedLocalShotTime { get; }
        bool ContinuousStreamActive { get; }
        bool FirePulseEnabled { get; }
        bool InteractionReticleEnabled { get; }
        VanillaCursorIconMode VanillaCursorIconMode { get; }
        bool HitMarkerEnabled { get; }
        bool HitSoundEnabled { get; }
    }

    /// <summary>
    /// Forwards every member straight to the interface. Unlike ReflectionAdapter, it does not catch
    /// exceptions thrown by the provider.
    /// </summary>
    private sealed class DirectAdapter(ICombatReticleProvider provider) : IAdapter
    {
        public object Source => provider;
        public ReticleShape ResolveWeaponShape(PlayerControllerB player) =>
            provider.ResolveWeaponShape(player);
        public float ResolveWeaponRadius(PlayerControllerB player) =>
            provider.ResolveWeaponRadius(player);
        public float LatestCommittedLocalShotTime => provider.LatestCommittedLocalShotTime;
        public bool ContinuousStreamActive => provider.ContinuousStreamActive;
        public bool FirePulseEnabled => provider.FirePulseEnabled;
        public bool InteractionReticleEnabled => provider.InteractionReticleEnabled;
        public VanillaCursorIconMode VanillaCursorIconMode => provider.VanillaCursorIconMode;
        public bool HitMarkerEnabled => provider.HitMarkerEnabled;
        public bool HitSoundEnabled => provider.HitSoundEnabled;
    }

    /// <summary>
    /// Serves providers that match the interface by name without implementing it. Members whose
    /// types match exactly are bound once to delegates. Others are read through
    /// PropertyInfo.GetValue or MethodInfo.Invoke and converted, and any failure returns that
    /// member's fallback.
    /// </summary>
    private sealed class ReflectionAdapter : IAdapter
    {
        private const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;
        private readonly object _provider;
        private readonly MethodInfo _resolveWeaponShape;
        private readonly MethodInfo _resolveWeaponRadius;
        private readonly Func<PlayerControllerB, float> _resolveWeaponRadiusFast;
        private readonly PropertyInfo _latestShotTime;
        private readonly PropertyInfo _continuousStreamActive;
        private readonly PropertyInfo _firePulseEnabled;
        private readonly PropertyInfo _interactionReticleEnabled;
        private readonly PropertyInfo _vanillaCursorIconMode;
        private readonly PropertyInfo _hitMarkerEnabled;
        private readonly PropertyInfo _hitSoundEnabled;
        private readonly Func<float> _latestShotTimeFast;
        private readonly Func<bool> _continuousStreamActiveFast;
        private readonly Func<bool> _firePulseEnabledFast;
        private readonly Func<bool> _interactionReticleEnabledFast;
        private readonly Func<bool> _hitMarkerEnabledFast;
        private readonly Func<bool> _hitSoundEnabledFast;
        /// <summary>
        /// One reusable argument array for Invoke calls. Callers clear its slot in finally so it
        /// does not keep the player object alive between calls.
        /// </summary>
        private readonly object[] _resolveArgs = new object[1];

        private ReflectionAdapter(
            object provider,
            MethodInfo shape,
            MethodInfo radius)
        {
            _provider = provider;
            _resolveWeaponShape = shape;
            _resolveWeaponRadius = radius;
            // Only a method that returns exactly float gets a fast delegate. Another return type,
            // such as double, goes through Invoke and Convert.ToSingle instead.
            _resolveWeaponRadiusFast = radius.ReturnType == typeof(float)
                ? BindMethod<Func<PlayerControllerB, float>>(provider, radius)
                : null;
            Type providerType = provider.GetType();
            // Each of these properties may be missing. A null PropertyInfo makes its reader return
            // the fallback.
            _latestShotTime = providerType.GetProperty(
                nameof(ICombatReticleProvider.LatestCommittedLocalShotTime), PublicInstance);
            _continuousStreamActive = providerType.GetProperty(
                nameof(ICombatReticleProvider.ContinuousStreamActive), PublicInstance);
            _firePulseEnabled = providerType.GetProperty(
                nameof(ICombatReticleProvider.FirePulseEnabled), PublicInstance);
            _interactionReticleEnabled = providerType.GetProperty(
                nameof(ICombatReticleProvider.InteractionReticleEnabled), PublicInstance);
            _vanillaCursorIconMode = providerType.GetProperty(
                nameof(ICombatReticleProvider.VanillaCursorIconMode), PublicInstance);
            _hitMarkerEnabled = providerType.GetProperty(
                nameof(ICombatReticleProvider.HitMarkerEnabled), PublicInstance);
            _hitSoundEnabled = providerType.GetProperty(
                nameof(ICombatReticleProvider.HitSoundEnabled), PublicInstance);
            _latestShotTimeFast = BindGetter<float>(provider, _latestShotTime);
            _continuousStreamActiveFast = BindGetter<bool>(provider, _continuousStreamActive);
            _firePulseEnabledFast = BindGetter<bool>(provider, _firePulseEnabled);
            _interactionReticleEnabledFast = BindGetter<bool>(provider, _interactionReticleEnabled);
            _hitMarkerEnabledFast = BindGetter<bool>(provider, _hitMarkerEnabled);
            _hitSoundEnabledFast = BindGetter<bool>(provider, _hitSoundEnabled);
        }

        /// <summary>
        /// Returns null unless the property exists with exactly type T and has a public getter. An
        /// int property in a float slot therefore uses the reflective, converting read.
        /// </summary>
        private static Func<T> BindGetter<T>(object provider, PropertyInfo property)
        {
            if (property == null || property.PropertyType != typeof(T))
            {
                return null;
            }
            MethodInfo getter = property.GetGetMethod(nonPublic: false);
            return getter == null ? null : BindMethod<Func<T>>(provider, getter);
        }

        private static TDelegate BindMethod<TDelegate>(
            object provider,
            MethodInfo method)
            where TDelegate : class
        {
            try
            {
                // With throwOnBindFailure false, a mismatched signature yields null instead of an
                // exception. The catch handles any other binding error.
                return Delegate.CreateDelegate(typeof(TDelegate), provider, method, false) as TDelegate;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Requires public instance ResolveWeaponShape and ResolveWeaponRadius methods that take
        /// exactly one PlayerControllerB. Their return types and all properties are optional here.
        /// If either method is missing, the whole provider is rejected with null.
        /// </summary>
        internal static ReflectionAdapter TryCreate(object provider)
        {
            Type providerType = provider.GetType();
            Type[] signature = [typeof(PlayerControllerB)];
            MethodInfo shape = providerType.GetMethod(
                nameof(ICombatReticleProvider.ResolveWeaponShape),
                PublicInstance,
                binder: null,
                types: signature,
                modifiers: null);
            MethodInfo radius = providerType.GetMethod(
                nameof(ICombatReticleProvider.ResolveWeaponRadius),
                PublicInstance,
                binder: null,
                types: signature,
                modifiers: null);
            return shape != null && radius != null
                ? new ReflectionAdapter(provider, shape, radius)
                : null;
        }

        public object Source => _provider;

        public ReticleShape ResolveWeaponShape(PlayerControllerB player)
        {
            try
            {
                _resolveArgs[0] = player;
                // Convert.ToInt32 accepts an enum or any integral result. Values outside 0..6, and
                // any exception, map to None; for example, a raw 7 yields None.
                int raw = Convert.ToInt32(_resolveWeaponShape.Invoke(_provider, _resolveArgs));
                return raw >= 0 && raw <= 6
                    ? (ReticleShape)raw
                    : ReticleShape.None;
            }
            catch
            {
                return ReticleShape.None;
            }
            finally
            {
                _resolveArgs[0] = null;
            }
        }

        public float ResolveWeaponRadius(PlayerControllerB player)
        {
            if (_resolveWeaponRadiusFast != null)
            {
                try
                {
                    return _resolveWeaponRadiusFast(player);
                }
                catch
                {
                    // −1 is also the result the static accessor gives when no adapter is
                    // registered.
                    return -1f;
                }
            }

            try
            {
                _resolveArgs[0] = player;
                return Convert.ToSingle(_resolveWeaponRadius.Invoke(_provider, _resolveArgs));
            }
            catch
            {
                return -1f;
            }
            finally
            {
                _resolveArgs[0] = null;
            }
        }

        /// <summary>
        /// Fallbacks used when a property is missing or throws: no shot time (negative infinity)
        /// and no stream. Fire pulse, hit marker and hit sound default to on. The interaction
        /// reticle and cursor icon default to the local config values.
        /// </summary>
        public float LatestCommittedLocalShotTime => ReadFloat(
            _latestShotTimeFast, _latestShotTime, float.NegativeInfinity);
        public bool ContinuousStreamActive => ReadBool(_continuousStreamActiveFast, _continuousStreamActive, fallback: false);
        public bool FirePulseEnabled => ReadBool(_firePulseEnabledFast, _firePulseEnabled, fallback: true);
        public bool InteractionReticleEnabled => ReadBool(
            _interactionReticleEnabledFast, _interactionReticleEnabled, ReticleSettings.InteractionReticleEnabled);
        /// <summary>
        /// The cursor mode has no delegate path. It is read as an integer, and any value outside
        /// 0..2 falls back to the configured mode.
        /// </summary>
        public VanillaCursorIconMode VanillaCursorIconMode => (VanillaCursorIconMode)ReadInt(
            _vanillaCursorIconMode, (int)ReticleSettings.CursorIconMode, 0, 2);
        public bool HitMarkerEnabled => ReadBool(
            _hitMarkerEnabledFast, _hitMarkerEnabled, fallback: true);
        public bool HitSoundEnabled => ReadBool(
            _hitSoundEnabledFast, _hitSoundEnabled, fallback: true);

        private bool ReadBool(Func<bool> fast, PropertyInfo property, bool fallback)
        {
            if (fast == null)
            {
                return ReadBool(property, fallback);
            }
            try
            {
                return fast();
            }
            catch
            {
                return fallback;
            }
        }

        private float ReadFloat(Func<float> fast, PropertyInfo property, float fallback)
        {
            if (fast == null)
            {
                return ReadFloat(property, fallback);
            }
            try
            {
                return fast();
            }
            catch
            {
                return fallback;
            }
        }

        private bool ReadBool(PropertyInfo property, bool fallback)
        {
            try
            {
                // A property of any type other than bool yields the fallback rather than a
                // conversion.
                return property?.GetValue(_provider) is bool value ? value : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private float ReadFloat(PropertyInfo property, float fallback)
        {
            try
            {
                return property == null ? fallback : Convert.ToSingle(property.GetValue(_provider));
            }
            catch
            {
                return fallback;
            }
        }

        private int ReadInt(PropertyInfo property, int fallback, int minimum, int maximum)
        {
            try
            {
                int value = property == null ? fallback : Convert.ToInt32(property.GetValue(_provider));
                return value >= minimum && value <= maximum ? value : fallback;
            }
            catch
            {
                return fallback;
            }
        }
    }

    private static IAdapter _adapter;

    public static bool IsRegistered => _adapter != null;

    // Registration is deliberately best-effort so missing or incompatible weapon mods leave SyvaDex normal.
    public static bool RegisterProvider(object provider)
    {
        if (provider == null)
        {
            return false;
        }

        // An interface implementation always gets a DirectAdapter, so only the reflection path can
        // be rejected.
        IAdapter adapter = provider is ICombatReticleProvider direct
            ? new DirectAdapter(direct)
            : ReflectionAdapter.TryCreate(provider);
        if (adapter == null)
        {
            UiPlugin.Log?.LogWarning($"Rejected reticle provider {provider.GetType().FullName}: required methods are missing.");
            return false;
        }

        // A later registration replaces an earlier one without any check.
        _adapter = adapter;
        UiPlugin.Log?.LogInfo($"Registered reticle provider {provider.GetType().FullName}.");
        return true;
    }

    // Comparing instances keeps old Better Armory versions from erasing a replacement registration.
    public static void UnregisterProvider(object provider)
    {
        // Does nothing when no adapter is registered or when a different object is passed.
        if (_adapter != null && ReferenceEquals(_adapter.Source, provider))
        {
            _adapter = null;
        }
    }

    /// <summary>
    /// Clears the registration regardless of which provider owns it.
    /// </summary>
    internal static void Reset() => _adapter = null;

    internal static ReticleShape ResolveWeaponShape(PlayerControllerB player) =>
        _adapter?.ResolveWeaponShape(player) ?? ReticleShape.None;
    internal static float ResolveWeaponRadius(PlayerControllerB player) =>
        _adapter?.ResolveWeaponRadius(player) ?? -1f;
    internal static float LatestCommittedLocalShotTime => _adapter?.LatestCommittedLocalShotTime ?? float.NegativeInfinity;
    internal static bool ContinuousStreamActive => _adapter?.ContinuousStreamActive ?? false;
    /// <summary>
    /// With no adapter, fire pulse, hit marker and hit sound read as off. An adapter whose provider
    /// lacks those properties reports them as on.
    /// </summary>
    internal static bool FirePulseEnabled => _adapter?.FirePulseEnabled ?? false;
    /// <summary>
    /// Requires both the local config switch and the provider's own switch.
    /// </summary>
    internal static bool InteractionReticleEnabled =>
        ReticleSettings.InteractionReticleEnabled && (_adapter?.InteractionReticleEnabled ?? false);
    internal static VanillaCursorIconMode CursorIconMode =>
        _adapter?.VanillaCursorIconMode ?? ReticleSettings.CursorIconMode;
    internal static bool HitMarkerEnabled => _adapter?.HitMarkerEnabled ?? false;
    internal static bool HitSoundEnabled => _adapter?.HitSoundEnabled ?? false;
}
