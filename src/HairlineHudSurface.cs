/*
 * Empty sealed class that declares the Hairline HUD surface type and holds no members.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;

namespace SYVADEX;

internal sealed class HairlineHudSurface
{
}
