/*
 * Enum of three compass visibility modes: vanilla, always shown, or hidden.
 */
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

internal enum CompassVisibilityMode
{
    Vanilla,
    Always,
    Hidden
}
