// Stand-in for Unity's UnityEngine.CanvasGroup: the alpha, interactable, raycast and parent-group flags a
// group holds; the UI stand-ins multiply the alphas of a graphic's groups up to the first ignoreParentGroups.
// A change of any of them sends OnCanvasGroupChanged to the enabled behaviours on the group's object and below.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        float _alpha = 1f;
        bool _interactable = true, _blocksRaycasts = true, _ignoreParentGroups;

        public float alpha { get => _alpha; set { if (_alpha != value) { _alpha = value; Changed(); } } }
        public bool interactable { get => _interactable; set { if (_interactable != value) { _interactable = value; Changed(); } } }
        public bool blocksRaycasts { get => _blocksRaycasts; set { if (_blocksRaycasts != value) { _blocksRaycasts = value; Changed(); } } }
        public bool ignoreParentGroups { get => _ignoreParentGroups; set { if (_ignoreParentGroups != value) { _ignoreParentGroups = value; Changed(); } } }

        void Changed()
        {
            if (!isActiveAndEnabled) return;
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>())
                if (b.isActiveAndEnabled && FindMessage(b.GetType(), "OnCanvasGroupChanged") != null) b.SendMessageToSelf("OnCanvasGroupChanged");
        }
    }
}
