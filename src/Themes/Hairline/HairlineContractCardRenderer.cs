/*
 * Attaches the contract card in layers: the bundled prefab renderer builds the stock card, then a
 * side rule, row paint and lift are added under the parent of the card's belt dock, and all of it
 * is wrapped in a reader. If any step after the inner attach throws, the parts built so far are
 * torn down.
 */
using System;
using ZENRIRIXCompany.Experience.UITheme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The contract card: the bundled prefab renderer's card, with Hairline's
/// side rule, glyph rows and lift attached on top. Every lifecycle branch
/// is the bundled renderer's.
/// </summary>
internal sealed class HairlineContractCardRenderer : HudSurfaceRenderer
{
    private readonly HudContractCardPrefabRenderer _prefab;

    internal HairlineContractCardRenderer(IHudPrefabSource source)
    {
        _prefab = new HudContractCardPrefabRenderer(
            source,
            HairlineContractLook.StockVisualPaths);
    }

    public override HudSurfaceAttachment Attach(Transform root)
    {
        if (root is not RectTransform card)
        {
            throw new ArgumentException(
                "The contract card root must be a RectTransform.", nameof(root));
        }

        HudSurfaceAttachment inner = _prefab.Attach(card);
        // A null inner attachment returns null before anything of Hairline's is built.
        if (inner is null)
        {
            return null;
        }

        // Declared outside the try so the catch can release whichever part already exists.
        HairlineContractCardLift lift = null;
        IHairlineCardPaint paint = null;
        try
        {
            // The cast sits inside the try, so an attachment that is not a card view also goes
            // through the cleanup.
            RectTransform beltDock = ((IHudContractCardView)inner).BeltDock;
            // Without a dock the instance root is null, and the side rule's attach then returns
            // null.
            Transform instanceRoot = beltDock != null ? beltDock.parent : null;

            HairlineContractSideRule.Attach(instanceRoot);
            paint = HairlineContractCardNodes.Attach(instanceRoot);
            lift = HairlineContractCardLift.Attach(card, beltDock);

            return new HairlineContractCardReader(
                inner,
                card,
                HairlineBeltDocks.Shared,
                lift,
                HairlineContractChrome.ThemeSprite,
                paint);
        }
        catch
        {
            HairlineBeltDocks.Shared.Withdraw(card);
            if (lift != null)
            {
                lift.Release();
            }

            if (paint != null)
            {
                paint.Dispose();
            }

            // The inner attachment is disposed last, after the parts built on top of it; then the
            // original exception is rethrown.
            inner.Dispose();
            throw;
        }
    }
}
