/*
 * Stores the ink colour and alpha mode last written to a HairlineVertexInk on the same object, so
 * Awake can reapply them to an object built from serialized data, such as a copy.
 */
namespace SYVADEX.Themes.Immersive;

using System.Collections.Generic;
using UnityEngine;
using SYVADEX.Themes.Hairline;

internal sealed class VisorMenuInkMark : MonoBehaviour, IVisorMenuChrome
{
    static readonly List<HairlineVertexInk> Inks = new(2);
    [SerializeField]
    bool _has;
    [SerializeField]
    Color32 _ink;
    [SerializeField]
    bool _replaces;

    void Awake()
    {
        if (!_has)
        {
            return;
        }
        var ink = GetComponent<HairlineVertexInk>();
        if (ink != null)
        {
            ink.Ink = _ink;
            ink.ReplacesAlpha = _replaces;
        }
    }

    internal void Set(HairlineVertexInk ink, Color colour, bool replacesAlpha)
    {
        ink.Ink = colour;
        ink.ReplacesAlpha = replacesAlpha;
        _ink = colour;
        _replaces = replacesAlpha;
        _has = true;
    }

    void IVisorMenuChrome.Remove()
    {
        // Every HairlineVertexInk on the object is disabled and destroyed, not only the one passed
        // to Set, and then the mark itself.
        GetComponents(Inks);
        for (var i = 0; i < Inks.Count; i++)
        {
            Inks[i].enabled = false;
            Destroy(Inks[i]);
        }
        Inks.Clear();
        Destroy(this);
    }
}
