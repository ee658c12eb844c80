// Stand-in for Unity's UnityEngine.Bounds: an axis-aligned box by centre and size (what TMP's textBounds returns).
namespace UnityEngine
{
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }
}
