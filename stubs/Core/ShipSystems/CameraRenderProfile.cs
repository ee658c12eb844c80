// Stand-in for the core mod's ZENRIRIXCompany.ShipSystems.Rendering camera render profile: a mod leases one
// frame setting of a camera (custom frame settings on, the field overridden to a value) under an owner name;
// the camera's earlier state comes back when the last lease on that field is disposed. A lease asking for the
// other value of a field already leased is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZENRIRIXCompany.ShipSystems.Rendering
{
    public sealed class CameraRenderLease : IDisposable
    {
        internal readonly HDAdditionalCameraData Data;
        internal readonly FrameSettingsField Field;
        internal readonly bool Enabled;
        internal readonly string Owner;
        internal bool PriorCustom, PriorOverridden, PriorEnabled;

        internal CameraRenderLease(HDAdditionalCameraData data, FrameSettingsField field, bool enabled, string owner)
        {
            Data = data;
            Field = field;
            Enabled = enabled;
            Owner = owner;
        }

        public void Dispose() => CameraRenderProfile.Return(this);
    }

    public static class CameraRenderProfile
    {
        static readonly List<CameraRenderLease> s_leases = new List<CameraRenderLease>();

        public static bool TryAcquireFrameSetting(Camera camera, FrameSettingsField field, bool enabled, string owner,
            out CameraRenderLease lease)
        {
            lease = null;
            if (camera == null) return false;
            HDAdditionalCameraData data = camera.GetComponent<HDAdditionalCameraData>()
                ?? camera.gameObject.AddComponent<HDAdditionalCameraData>();
            CameraRenderLease[] held = s_leases.Where(l => l.Data == data && l.Field == field).ToArray();
            if (held.Any(l => l.Enabled != enabled)) return false;
            lease = new CameraRenderLease(data, field, enabled, owner);
            if (held.Length == 0)
            {
                lease.PriorCustom = data.customRenderingSettings;
                lease.PriorOverridden = data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field];
                lease.PriorEnabled = data.renderingPathCustomFrameSettings.IsEnabled(field);
            }
            else
            {
                lease.PriorCustom = held[0].PriorCustom;
                lease.PriorOverridden = held[0].PriorOverridden;
                lease.PriorEnabled = held[0].PriorEnabled;
            }
            s_leases.Add(lease);
            Write(data, field, true, true, enabled);
            return true;
        }

        internal static void Return(CameraRenderLease lease)
        {
            if (!s_leases.Remove(lease) || lease.Data == null) return;
            if (s_leases.Any(l => l.Data == lease.Data && l.Field == lease.Field)) return;
            bool otherFields = s_leases.Any(l => l.Data == lease.Data);
            Write(lease.Data, lease.Field, otherFields || lease.PriorCustom, lease.PriorOverridden, lease.PriorEnabled);
        }

        static void Write(HDAdditionalCameraData data, FrameSettingsField field, bool custom, bool overridden, bool enabled)
        {
            data.customRenderingSettings = custom;
            data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field] = overridden;
            data.renderingPathCustomFrameSettings.SetEnabled(field, enabled);
        }
    }
}
