using HarmonyLib;
using UnityEngine;

namespace SYVADEX;

/// <summary>
/// Keeps the helmet condensation sprite hidden while suppression is on: the request is adjusted before
/// the HUD's update and the sprite's alpha is corrected after it.
/// </summary>
[HarmonyPatch(typeof(HUDManager), "Update")]
internal static class VisorCondensationPatch
{
    [HarmonyPrefix]
    private static void Prefix(HUDManager __instance, out bool __state)
    {
        // __state carries this frame's decision to the postfix, so both halves act on the same
        // answer even if suppression changes during Update.
        __state = VisorCondensationSuppression.ShouldSuppress(Time.frameCount);
        if (__state)
        {
            __instance.increaseHelmetCondensation =
                VisorCondensationSuppression.Request(true, __instance.increaseHelmetCondensation);
        }
    }

    [HarmonyPostfix]
    private static void Postfix(HUDManager __instance, bool __state)
    {
        // The alpha is only corrected when the prefix suppressed; otherwise the HUD's own alpha is
        // left as it is.
        if (__state)
        {
            Hide(__instance);
        }
    }

    /// <summary>Applies the hidden alpha to the current HUD's condensation material, if there is one.</summary>
    internal static void HideBeforeRender()
    {
        HUDManager hud = HUDManager.Instance;
        if (hud != null)
        {
            Hide(hud);
        }
    }

    private static void Hide(HUDManager hud)
    {
        Material material = hud.helmetCondensationMaterial;
        if (material == null)
        {
            return;
        }
        Color color = material.color;
        float alpha = VisorCondensationSuppression.SpriteAlpha(true, color.a);
        // The material is written only when the alpha actually differs, not on every frame.
        if (alpha != color.a)
        {
            color.a = alpha;
            material.color = color;
        }
    }
}
