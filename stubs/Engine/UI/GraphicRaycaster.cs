// Stand-in for Unity's UnityEngine.UI.GraphicRaycaster: answers a pointer position with the raycast-target
// graphics of its canvas whose screen rect holds it, topmost (last drawn) first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None }

        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
        public int blockingMask { get; set; } = -1;

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = GetComponent<Canvas>();
            IList<Graphic> graphics = GraphicRegistry.GetRaycastableGraphicsForCanvas(canvas);
            for (int i = graphics.Count - 1; i >= 0; i--)
            {
                Graphic g = graphics[i];
                if (g.canvasRenderer.cull || !RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position)) continue;
                resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this });
            }
        }
    }
}
