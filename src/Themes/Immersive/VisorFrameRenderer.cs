using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    ///  The Immersive handler's surface renderer base.
    /// </summary>
    internal abstract class VisorFrameRenderer : HudSurfaceRenderer
    {
        /// <summary> True while the renderer holds a built attachment. </summary>
        internal abstract bool HasLiveAttachment { get; }
    }
}
