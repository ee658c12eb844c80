/*
 * Reads the fill of an external oxygen meter through reflection on a static float property and a
 * static Image field. The bind is tried lazily, once, after the plugin reports ready. A failed
 * bind logs one warning and leaves the reader unbound, so TryRead reports no value. Shared exposes
 * one process-wide instance.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX;

// Read-only feed of the fill Oxygen's own meter paints. Missing Oxygen, or a build
// whose members do not match, binds nothing and reads as an idle meter.
internal sealed class OxygenMeterReader : IHudMeterReader
{
    internal const string InitTypeName = "Oxygen.General.OxygenInit";
    internal const string PercentMember = "Percent";
    internal const string HudMember = "oxygenHUD";

    private readonly Func<bool> _pluginReady;
    private readonly Func<string, Type> _findType;
    private readonly Func<string> _version;
    private readonly Action<string> _warn;
    private bool _attempted;
    private bool _bound;
    private Func<float> _percent;
    private Func<Image> _hud;

    internal OxygenMeterReader(
        Func<bool> pluginReady,
        Func<string, Type> findType,
        Func<string> version,
        Action<string> warn)
    {
        _pluginReady = pluginReady;
        _findType = findType;
        _version = version;
        _warn = warn;
    }

    internal static OxygenMeterReader Shared { get; set; }

    internal static bool SharedUnbound()
    {
        OxygenMeterReader reader = Shared;
        return reader != null && reader.Unbound;
    }

    // True once Oxygen is ready but did not bind. False before that and for a
    // bound reader.
    internal bool Unbound
    {
        get
        {
            EnsureBound();
            return _attempted && !_bound;
        }
    }

    public bool Available
    {
        get
        {
            EnsureBound();
            return _bound;
        }
    }

    public bool TryRead(out float fill)
    {
        fill = 0f;
        if (!Available)
            return false;
        try
        {
            // Image is a Unity object, so a destroyed meter also compares equal to null and reads
            // as unavailable.
            if (_hud.Invoke() == null)
                return false;
            // The fill is clamped to 0..1, so a percent of 1.3 reads as 1. Any exception thrown by
            // either getter yields false with a fill of 0.
            fill = Mathf.Clamp01(_percent.Invoke());
            return true;
        }
        catch (Exception)
        {
            fill = 0f;
            return false;
        }
    }

    private void EnsureBound()
    {
        // The bind is attempted only once the plugin is ready. A readiness check that throws
        // counts as not ready and is retried on the next call. A bind that fails is never retried.
        if (_attempted || !TryPluginReady())
            return;
        _attempted = true;
        string reason;
        try
        {
            reason = Bind();
        }
        catch (Exception exception)
        {
            reason = "binding " + InitTypeName + " failed (" +
                exception.GetType().Name + ": " + exception.Message + ")";
        }
        if (reason == null)
            _bound = true;
        else
            Warn(reason);
    }

    private bool TryPluginReady()
    {
        try
        {
            return _pluginReady();
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Returns the reason the reader stayed unbound, or null once it is bound.
    private string Bind()
    {
        Type init = _findType(InitTypeName);
        if (init == null)
            return InitTypeName + " not found";
        PropertyInfo percent = init.GetProperty(
            PercentMember, BindingFlags.Public | BindingFlags.Static);
        MethodInfo percentGetter = percent?.GetGetMethod();
        // The getter must return exactly float, so a property of another numeric type fails the
        // bind.
        if (percentGetter == null || percentGetter.ReturnType != typeof(float))
            return "OxygenInit." + PercentMember + " not found";
        FieldInfo hud = init.GetField(HudMember,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        if (hud == null || !typeof(Image).IsAssignableFrom(hud.FieldType))
            return "OxygenInit." + HudMember + " not found";
        Func<float> fillRead = (Func<float>)Delegate.CreateDelegate(
            typeof(Func<float>), percentGetter);
        Func<Image> hudRead = StaticFieldGetter(hud);
        _percent = fillRead;
        _hud = hudRead;
        return null;
    }

    // Dynamic getter so a private field reads as well as a public one.
    private static Func<Image> StaticFieldGetter(FieldInfo field)
    {
        // The dynamic method is owned by the field's declaring type with visibility checks
        // skipped. That lets ldsfld load a private static field.
        DynamicMethod method = new("OxygenMeterReader." + field.Name, typeof(Image),
            Type.EmptyTypes, field.DeclaringType, skipVisibility: true);
        ILGenerator il = method.GetILGenerator();
        il.Emit(OpCodes.Ldsfld, field);
        il.Emit(OpCodes.Ret);
        return (Func<Image>)method.CreateDelegate(typeof(Func<Image>));
    }

    private void Warn(string reason)
    {
        string version = null;
        try
        {
            // A failing version lookup only drops the version from the warning.
            version = _version?.Invoke();
        }
        catch (Exception)
        {
        }
        string owner = string.IsNullOrEmpty(version) ? "Oxygen" : "Oxygen " + version;
        _warn?.Invoke(owner + ": " + reason +
            "; the Hairline vitals step aside so Oxygen's own meter shows.");
    }
}
