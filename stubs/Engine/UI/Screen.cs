// Stand-in for Unity's UnityEngine.Screen and RectTransformUtility. The screen is 1920x1080 until a host or test
// calls Screen.SetSize (not Unity API) or sets safeArea (a setter Unity lacks); the safe area is the whole screen
// unless set. Every screen-space canvas is fitted to the screen here as an overlay is, whatever its camera, so a
// point on a canvas is its own screen point and RectTransformUtility passes points through without the camera.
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
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        internal static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            Vector3 local = rect.InverseTransformPoint(screenPoint);
            return rect.rect.Contains(local);
        }
    }
}
