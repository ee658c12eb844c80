// Stand-in for Unity's UnityEngine.CanvasGroup: the alpha, interactable, raycast and parent-group flags a
// group holds; the UI stand-ins multiply the alphas of a graphic's groups up to the first ignoreParentGroups.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
