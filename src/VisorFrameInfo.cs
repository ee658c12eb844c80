/*
 * Holds an immutable snapshot of one frame's screen size, timing, gravity, look and sprint state,
 * rim and rain textures, helmet placement and rig offsets, passed by value. The optional
 * parameters default to zero offsets, unit helmet scale, zero wetness and no rig roll.
 */
using UnityEngine;

namespace SYVADEX;

internal readonly struct VisorFrameInfo
{
    internal readonly int Width;
    internal readonly int Height;
    internal readonly float Aspect;
    internal readonly float DeltaTime;
    internal readonly float GravityX;
    internal readonly float GravityY;
    internal readonly float LookUpDot;
    internal readonly bool Sprinting;
    internal readonly Texture RimMask;
    internal readonly Texture RainHeight;
    internal readonly float HelmetOffsetU;
    internal readonly float HelmetOffsetV;
    internal readonly float HelmetScale;
    internal readonly float RainWetness;
    internal readonly float RigOffsetX;
    internal readonly float RigOffsetY;
    internal readonly float RigRoll;

    internal VisorFrameInfo(int width, int height, float deltaTime,
        float gravityX, float gravityY, float lookUpDot, bool sprinting,
        Texture rimMask, Texture rainHeight,
        float helmetOffsetU = 0f, float helmetOffsetV = 0f, float helmetScale = 1f,
        float rainWetness = 0f,
        float rigOffsetX = 0f, float rigOffsetY = 0f, float rigRoll = 0f)
    {
        Width = width;
        Height = height;
        // A zero or negative height falls back to an aspect of 1 instead of dividing by it. For
        // example, 1920 by 1080 gives about 1.778.
        Aspect = height > 0 ? (float)width / height : 1f;
        DeltaTime = deltaTime;
        GravityX = gravityX;
        GravityY = gravityY;
        LookUpDot = lookUpDot;
        Sprinting = sprinting;
        RimMask = rimMask;
        RainHeight = rainHeight;
        HelmetOffsetU = helmetOffsetU;
        HelmetOffsetV = helmetOffsetV;
        HelmetScale = helmetScale;
        RainWetness = rainWetness;
        RigOffsetX = rigOffsetX;
        RigOffsetY = rigOffsetY;
        RigRoll = rigRoll;
    }
}
