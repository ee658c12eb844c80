using System;

namespace SYVADEX.Themes.Immersive
{
    /// <summary> The glass view of one boot line: stepped by the presenter, hidden at once, disposed at the end. </summary>
    internal interface IVisorBootLineView : IDisposable
    {
        void Step(VisorBootLineModel model, float t);
        void Hide();
    }
}
