/*
 * Records, per game object, the game's own value and the themed value for a text's style and
 * spacing, an image's sprite, a graphic's enabled flag and the object's active flag. Each Mirror
 * method stores a pair when a themed value is applied and returns the themed value. Each Read
 * method returns, on its first call per instance, a value VisorMenuStockSeed.First picks from the
 * live value and any stored pair, and the live value after that. On removal, an unclaimed property
 * is put back to its stock value when VisorMenuStockSeed.Owed says so.
 */
namespace SYVADEX.Themes.Immersive;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

internal sealed class VisorMenuStockMark : MonoBehaviour, IVisorMenuChrome
{
    /// <summary>
    /// Scratch list shared across calls to GetComponents; it is cleared after each lookup.
    /// </summary>
    static readonly List<VisorMenuStockMark> Marks = new(2);

    internal static VisorMenuStockMark Of(GameObject go)
    {
        go.GetComponents(Marks);
        var mark = (VisorMenuStockMark)null;
        // Disabled marks are skipped. Remove disables a mark before destroying it, so a mark being
        // removed is never handed out, and a new one is added instead.
        for (var i = 0; i < Marks.Count && mark == null; i++)
        {
            if (Marks[i].enabled)
            {
                mark = Marks[i];
            }
        }
        Marks.Clear();
        return mark != null ? mark : go.AddComponent<VisorMenuStockMark>();
    }

    /// <summary>
    /// Each property has a serialized has-flag and a stock/themed pair, so the values survive a
    /// copy of the object. The claimed flags below are not serialized, so a copy starts unclaimed.
    /// </summary>
    [SerializeField]
    bool _hasStyle;
    [SerializeField]
    int _styleStock;
    [SerializeField]
    int _styleThemed;
    [SerializeField]
    bool _hasSpacing;
    [SerializeField]
    float _spacingStock;
    [SerializeField]
    float _spacingThemed;
    [SerializeField]
    bool _hasSprite;
    [SerializeField]
    Sprite _spriteStock;
    [SerializeField]
    Sprite _spriteThemed;
    [SerializeField]
    bool _hasEnabled;
    [SerializeField]
    bool _enabledStock;
    [SerializeField]
    bool _enabledThemed;
    [SerializeField]
    bool _hasActive;
    [SerializeField]
    bool _activeStock;
    [SerializeField]
    bool _activeThemed;
    [System.NonSerialized]
    bool _styleClaimed;
    [System.NonSerialized]
    bool _spacingClaimed;
    [System.NonSerialized]
    bool _spriteClaimed;
    [System.NonSerialized]
    bool _enabledClaimed;
    [System.NonSerialized]
    bool _activeClaimed;

    // The first reading of a text's style is the game's standing;
    // later readings follow whatever has been written since.
    internal FontStyles ReadStyle(TMP_Text text)
    {
        if (_styleClaimed)
        {
            return text.fontStyle;
        }
        _styleClaimed = true;
        return (FontStyles)VisorMenuStockSeed.First((int)text.fontStyle, _hasStyle, _styleStock, _styleThemed);
    }

    internal FontStyles MirrorStyle(FontStyles stock, FontStyles themed)
    {
        // Storing a pair also claims the property, so later reads return the live value and Remove
        // leaves the property alone.
        _hasStyle = true;
        _styleClaimed = true;
        _styleStock = (int)stock;
        _styleThemed = (int)themed;
        return themed;
    }

    internal float ReadSpacing(TMP_Text text)
    {
        if (_spacingClaimed)
        {
            return text.characterSpacing;
        }
        _spacingClaimed = true;
        return VisorMenuStockSeed.First(text.characterSpacing, _hasSpacing, _spacingStock, _spacingThemed);
    }

    internal float MirrorSpacing(float stock, float themed)
    {
        _hasSpacing = true;
        _spacingClaimed = true;
        _spacingStock = stock;
        _spacingThemed = themed;
        return themed;
    }

    internal Sprite ReadSprite(Image image)
    {
        if (_spriteClaimed)
        {
            return image.sprite;
        }
        _spriteClaimed = true;
        return VisorMenuStockSeed.First(image.sprite, _hasSprite, _spriteStock, _spriteThemed);
    }

    internal Sprite MirrorSprite(Sprite stock, Sprite themed)
    {
        _hasSprite = true;
        _spriteClaimed = true;
        _spriteStock = stock;
        _spriteThemed = themed;
        return themed;
    }

    internal bool ReadEnabled(Graphic graphic)
    {
        if (_enabledClaimed)
        {
            return graphic.enabled;
        }
        _enabledClaimed = true;
        return VisorMenuStockSeed.First(graphic.enabled, _hasEnabled, _enabledStock, _enabledThemed);
    }

    internal bool MirrorEnabled(bool stock, bool themed)
    {
        _hasEnabled = true;
        _enabledClaimed = true;
        _enabledStock = stock;
        _enabledThemed = themed;
        return themed;
    }

    internal bool ReadActive(GameObject go)
    {
        if (_activeClaimed)
        {
            return go.activeSelf;
        }
        _activeClaimed = true;
        return VisorMenuStockSeed.First(go.activeSelf, _hasActive, _activeStock, _activeThemed);
    }

    internal bool MirrorActive(bool stock, bool themed)
    {
        _hasActive = true;
        _activeClaimed = true;
        _activeStock = stock;
        _activeThemed = themed;
        return themed;
    }

    void IVisorMenuChrome.Remove()
    {
        try
        {
            var text = GetComponent<TMP_Text>();
            if (text != null)
            {
                // A property is restored only if this instance never claimed it and Owed agrees,
                // given the live value, the has-flag and the stored themed value.
                if (!_styleClaimed && VisorMenuStockSeed.Owed((int)text.fontStyle, _hasStyle, _styleThemed))
                {
                    text.fontStyle = (FontStyles)_styleStock;
                }
                if (!_spacingClaimed && VisorMenuStockSeed.Owed(text.characterSpacing, _hasSpacing, _spacingThemed))
                {
                    text.characterSpacing = _spacingStock;
                }
            }
            var graphic = GetComponent<Graphic>();
            if (graphic != null)
            {
                if (graphic is Image image && !_spriteClaimed && VisorMenuStockSeed.Owed(image.sprite, _hasSprite, _spriteThemed))
                {
                    image.sprite = _spriteStock;
                }
                if (!_enabledClaimed && VisorMenuStockSeed.Owed(graphic.enabled, _hasEnabled, _enabledThemed))
                {
                    graphic.enabled = _enabledStock;
                }
            }
            if (!_activeClaimed && VisorMenuStockSeed.Owed(gameObject.activeSelf, _hasActive, _activeThemed))
            {
                gameObject.SetActive(_activeStock);
            }
        }
        finally
        {
            // Runs even if a restore throws, so the mark is always disabled and destroyed.
            enabled = false;
            Destroy(this);
        }
    }
}
