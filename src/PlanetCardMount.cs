/*
 * Lifts a planet-information card out of its stock parent into a given layer and records its
 * parent, sibling slot, active flag and local layout so it can be put back. Capture takes the
 * card. Park moves it between the layer and an invisible child of that layer, which is built on
 * first use. Restore returns the card to where it came from, and Dispose restores it and then
 * destroys the layer. Only one card is held at a time, and Park and Restore do nothing until a
 * Capture has succeeded.
 */
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    // The authored planet-information card, carried from its stock place for a theme
    // that draws the moon info itself. A theme never instantiates UI - it receives a
    // surface - so hosting the card belongs with the planet card's own machinery.
    internal sealed class PlanetCardMount
    {
        private readonly RectTransform _layer;
        private Transform _card;
        private Transform _parent;
        /// <summary>
        /// Index among the stock parent's children at capture time; it is clamped on restore
        /// because the parent may have fewer children by then.
        /// </summary>
        private int _sibling;
        private bool _active;
        /// <summary>
        /// Built on first park and reused afterwards, while _parked tracks whether the card
        /// currently sits under it.
        /// </summary>
        private RectTransform _parking;
        private bool _parked;

        // Rect state where the card has one; plain local position otherwise.
        private RectTransform _rect;
        private Vector2 _anchorMin;
        private Vector2 _anchorMax;
        private Vector2 _pivot;
        private Vector2 _anchoredPosition;
        private Vector2 _sizeDelta;
        private float _localZ;
        private Vector3 _localPosition;
        private Quaternion _localRotation;
        private Vector3 _localScale;

        internal PlanetCardMount(RectTransform layer)
        {
            _layer = layer;
        }

        internal Transform Card
        {
            // Unity's overloaded comparison makes a destroyed card compare equal to null, so
            // callers get a real null instead of a dead object.
            get { return _card != null ? _card : null; }
        }

        internal bool Capture(Transform card)
        {
            // Rejects a second capture while one card is held, and rejects a card with no parent,
            // since Restore would have nowhere to return it.
            if (card == null || card.parent == null || _layer == null || _card != null)
            {
                return false;
            }

            _card = card;
            _parent = card.parent;
            _sibling = card.GetSiblingIndex();
            _active = card.gameObject.activeSelf;
            _rect = card as RectTransform;
            _localRotation = card.localRotation;
            _localScale = card.localScale;

            if (_rect != null)
            {
                _anchorMin = _rect.anchorMin;
                _anchorMax = _rect.anchorMax;
                _pivot = _rect.pivot;
                _anchoredPosition = _rect.anchoredPosition;
                _sizeDelta = _rect.sizeDelta;
                _localZ = _rect.localPosition.z;
            }
            else
            {
                _localPosition = card.localPosition;
            }

            // World position is kept on the move; the saved local values are what undo it later.
            card.SetParent(_layer, true);
            return true;
        }

        internal void Restore()
        {
            Transform card = _card;
            if (card == null)
            {
                _card = null;
                _parked = false;
                return;
            }

            // State is cleared before any early return, so a second Restore, or one after the card
            // was destroyed, does nothing more.
            _card = null;
            _parked = false;
            if (_parent == null)
            {
                return;
            }

            card.SetParent(_parent, true);
            // Example: the saved index is 4, but the parent now has three children including the
            // card, so the clamp gives 2, the last slot.
            card.SetSiblingIndex(Mathf.Clamp(_sibling, 0, Mathf.Max(0, _parent.childCount - 1)));

            if (_rect != null)
            {
                // Anchors, pivot and size are set before anchoredPosition, since that position is
                // measured from the anchors and pivot; z is written separately because
                // anchoredPosition has only x and y.
                _rect.anchorMin = _anchorMin;
                _rect.anchorMax = _anchorMax;
                _rect.pivot = _pivot;
                _rect.sizeDelta = _sizeDelta;
                _rect.anchoredPosition = _anchoredPosition;
                Vector3 position = _rect.localPosition;
                position.z = _localZ;
                _rect.localPosition = position;
            }
            else
            {
                card.localPosition = _localPosition;
            }

            card.localRotation = _localRotation;
            card.localScale = _localScale;

            if (card.gameObject.activeSelf != _active)
            {
                card.gameObject.SetActive(_active);
            }
        }

        // While a theme draws the card, the mounted card is parked under an invisible
        // group instead of being destroyed, so the stock component keeps running.
        internal void Park(bool parked)
        {
            // Going through Card treats a destroyed card as absent, and the _parked check makes
            // repeated calls with the same value do nothing.
            Transform card = Card;
            if (card == null || _parked == parked)
            {
                return;
            }

            Transform parent = parked ? Parking() : (Transform)_layer;
            if (parent == null)
            {
                return; // the card stays where it is; the presenter tries again next frame
            }

            card.SetParent(parent, true); // a no-op when already there
            _parked = parked;
        }

        private Transform Parking()
        {
            if (_parking != null)
            {
                return _parking;
            }

            if (_layer == null)
            {
                return null;
            }

            // The holder stretches over the whole layer with zero offsets, and its CanvasGroup at
            // alpha zero, with raycasts off, hides the card and keeps it from taking input.
            GameObject holder = new GameObject("Parked", typeof(RectTransform));
            _parking = (RectTransform)holder.transform;
            _parking.SetParent(_layer, false);
            _parking.anchorMin = Vector2.zero;
            _parking.anchorMax = Vector2.one;
            _parking.offsetMin = Vector2.zero;
            _parking.offsetMax = Vector2.zero;

            CanvasGroup group = holder.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            return _parking;
        }

        internal void Dispose()
        {
            // The card is returned first because while captured it is a child of the layer, and
            // destroying the layer would take the card with it.
            Restore();
            if (_layer != null)
            {
                Object.Destroy(_layer.gameObject);
            }
        }
    }
}
