// Stand-in for the BloodVFX mod's gore signal (com.zenririx.bloodfx, job 54): the tinted listener pair that
// VisorBloodSplashBridge binds by reflection, and Raise, which a host calls where BloodVFX bursts gore on an enemy hit.
using System;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.BloodFX
{
    public static class BloodFXGoreSignal
    {
        static Action<Vector3, Vector3, float, bool, Color> s_listeners;

        public static void SubscribeWithTint(Action<Vector3, Vector3, float, bool, Color> listener) => s_listeners += listener;
        public static void UnsubscribeWithTint(Action<Vector3, Vector3, float, bool, Color> listener) => s_listeners -= listener;

        public static void Raise(Vector3 origin, Vector3 direction, float weight, bool isGib, Color tint) =>
            s_listeners?.Invoke(origin, direction, weight, isGib, tint);
    }
}
