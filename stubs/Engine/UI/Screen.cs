// Stand-in for Unity's UnityEngine.Screen and RectTransformUtility. The screen is 1920x1080 until a host or test
// calls Screen.SetSize (not Unity API) or sets safeArea (a setter Unity lacks); the safe area is the whole screen
// unless set. Screen-space canvases carry no camera here, so screen points are world points.
namespace UnityEngine
{
    public static class Screen
    {
        static Rect? s_SafeArea;

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static Rect safeArea
        {
            get => s_SafeArea ?? new Rect(0f, 0f, width, height);
            set => s_SafeArea = value;
        }

        /// <summary>Host/test helper: resizes the screen; root canvases follow at the next canvas render step.</summary>
        public static void SetSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class RectTransformUtility
    {
        internal static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            Vector3 local = rect.InverseTransformPoint(screenPoint);
            return rect.rect.Contains(local);
        }
    }
}
