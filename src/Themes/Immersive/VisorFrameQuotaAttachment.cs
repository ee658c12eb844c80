/*
 * Mirrors the stock quota banners through the frame's own layout. For checks that the root is the
 * quota animator's transform and finds the days, new-quota and met panels; these three panels are
 * claimed as leaves. Build adds a Driver, so Tick runs on every LateUpdate. Each tick reads the
 * composite alpha of the stock's chain, lets the model decide whether to wake, reads which stock
 * panels show and copies their texts into the model, then has the view draw and the group alpha
 * follow. EndRound ends the model and forgets the cached days text.
 */
using System;
using UnityEngine;
using TMPro;
using Object = UnityEngine.Object;
using Component = UnityEngine.Component;
using Behaviour = UnityEngine.Behaviour;
using HudSurfaceAttachment = ZENRIRIXCompany.Experience.UITheme.HudSurfaceAttachment;
using IHudQuotaBannersView = ZENRIRIXCompany.Experience.UITheme.IHudQuotaBannersView;

namespace SYVADEX.Themes.Immersive;

/// <summary>Both quota banners inside the frame's plane. The stock's panels
/// are claimed as leaves; the mirror reads the stock's days, new-quota and
/// bonus texts and draws them through its own layout, its alpha the
/// composite of the banner's whole canvas chain. The round's end closes
/// it.</summary>
internal sealed class VisorFrameQuotaAttachment
    : VisorFrameAttachment, IHudQuotaBannersView, IVisorRoundEndLife
{
    private const string DaysPanel = "DaysLeft";
    private const string MetPanel = "MetQuota";
    private const string QuotaPanel = "NewQuota";

    private readonly VisorQuotaLayoutView _view;
    private readonly VisorQuotaBannerModel _model = new VisorQuotaBannerModel();
    private readonly Transform _root;
    private readonly TMP_Text _days;
    private readonly TMP_Text _quota;
    private readonly TMP_Text _label;
    private readonly TMP_Text _bonus;
    private readonly RectTransform _daysMask;
    private readonly RectTransform _quotaMask;
    private readonly RectTransform _met;
    /// <summary>
    /// Every CanvasGroup from the root upward, inactive ones included, gathered once;
    /// VisorQuotaStock.Alpha multiplies them.
    /// </summary>
    private readonly CanvasGroup[] _ancestors;
    /// <summary>
    /// The last days text that was split, so the split runs only when the stock text changes.
    /// </summary>
    private string _daysText;
    private VisorFrameQuotaAttachment(
        Transform root,
        HUDManager hud,
        TMP_Text label,
        RectTransform daysMask,
        RectTransform quotaMask,
        RectTransform met) : base("QuotaBanners")
    {
        _view = new VisorQuotaLayoutView(this, _model.Layout);
        _root = root;
        _days = hud.profitQuotaDaysLeftText;
        _quota = hud.newProfitQuotaText;
        _label = label;
        _bonus = hud.reachedProfitQuotaBonusText;
        _daysMask = daysMask;
        _quotaMask = quotaMask;
        _met = met;
        _ancestors = root.GetComponentsInParent<CanvasGroup>(true);
        Animator met_ani = hud.reachedProfitQuotaAnimator;
        // The starting urgency comes from whether the met animator is currently in its
        // NewQuotaDaysLeft state.
        _model.SetUrgent(met_ani.isActiveAndEnabled
            && met_ani.GetCurrentAnimatorStateInfo(0).IsName("NewQuotaDaysLeft"));
    }
    /// <returns>Null unless the root is the quota animator's and the stock
    /// banners carry the panels the mirror reads.</returns>
    internal static VisorFrameQuotaAttachment For(Transform root, HUDManager hud)
    {
        if (root == null || hud == null || hud.reachedProfitQuotaAnimator == null
            || hud.reachedProfitQuotaAnimator.transform != root || hud.profitQuotaDaysLeftText == null
            || hud.newProfitQuotaText == null || hud.reachedProfitQuotaBonusText == null) return null;
        Transform days_panel = root.Find(DaysPanel);
        Transform quota_panel = root.Find(QuotaPanel);
        Transform met_panel = root.Find(MetPanel);
        Transform days_frame = hud.profitQuotaDaysLeftText.transform.parent;
        // The days mask is the days text's grandparent, and the quota mask is the new-quota text's
        // parent. Both must sit under their panels, and the bonus text must sit under the met
        // panel.
        RectTransform days_mask = days_frame != null ? days_frame.parent as RectTransform : null;
        RectTransform quota_mask = hud.newProfitQuotaText.transform.parent as RectTransform;
        RectTransform met_box = met_panel != null ? met_panel.Find("Image") as RectTransform : null;
        Transform met_names = quota_mask != null ? quota_mask.Find("MetQuotaText") : null;
        TMP_Text met = met_names != null ? met_names.GetComponent<TMP_Text>() : null;
        if (days_panel == null || quota_panel == null || met_box == null || met == null || days_mask == null
            || !days_mask.IsChildOf(days_panel) || quota_mask == null
            || !quota_mask.IsChildOf(quota_panel)
            || !hud.reachedProfitQuotaBonusText.transform.IsChildOf(met_panel))
        {
            return null;
        }
        return new VisorFrameQuotaAttachment(
            root, hud, met, days_mask, quota_mask, met_box);
    }
    /// <summary>Mirrors the stock's texts while the stock lives.</summary>
    public override void Refresh()
    {
        base.Refresh();
        if (!StockLive) return;
        Mirror(VisorQuotaStock.Visible(_quotaMask), OvertimeShows());
    }

    public void SetDaysLeft(string value, string label)
    {
        _model.SetDaysLeft(value, label);
    }

    public void SetUrgent(bool urgent)
    {
        _model.SetUrgent(urgent);
    }

    public void SetNewQuota(string label, string value)
    {
        _model.SetNewQuota(label, value);
    }

    public void SetOvertime(string text)
    {
        _model.SetOvertime(text);
    }

    public void SetMet(bool shown)
    {
        _model.SetMet(shown);
    }

    public void EndRound()
    {
        _model.End();
        _daysText = null;
        _view.Draw();
        ShowGroup();
    }
    /// <param name="light">Passed on to the layout view. Null puts the plain
    /// frame ink back on.</param>
    public override void UseLight(VisorHudLight light)
    {
        _view.UseLight(light);
    }

    protected override HudSurfaceAttachment ClaimStock(Transform stockRoot)
    {
        /* Leaves, not the root: only the three panels are claimed. */
        return new VisorStockLeaves(stockRoot, StockPanels);
    }

    private static readonly string[] StockPanels = { DaysPanel, MetPanel, QuotaPanel };

    protected override void Build(RectTransform root)
    {
        VisorFrameGlassBend.FreeOfRootGate(Group);
        _model.SetAdvance(_view.Build(root, Font()));
        // The Driver on the built root runs Tick on every LateUpdate.
        root.gameObject.AddComponent<Driver>().Owner = this;
        float stock = VisorQuotaStock.Alpha(_root, _ancestors);
        ReadStock(stock, out bool days, out bool quota);
        // Catch seeds the model from the stock's state at build time; Tick later uses Step.
        _model.Catch(stock, days, quota, Time.unscaledTime);
        _view.Draw();
        ShowGroup();
    }
    private void Tick()
    {
        VisorHudLight.Follow();
        float stock = VisorQuotaStock.Alpha(_root, _ancestors);
        // The model decides from the composite alpha whether this frame needs work; otherwise
        // nothing is read or drawn.
        if (!_model.Wakes(stock)) return;
        ReadStock(stock, out bool days, out bool quota);
        _model.Step(stock, days, quota, Time.unscaledTime);
        _view.Draw();
        ShowGroup();
    }
    private void ReadStock(float stock, out bool days, out bool quota)
    {
        days = false;
        quota = false;
        // When the stock is hidden or any stock reference is gone, both flags stay false and
        // nothing is mirrored.
        if (!VisorQuotaBannerModel.Shows(stock) || !StockLive) return;
        days = VisorQuotaStock.Visible(_daysMask);
        quota = VisorQuotaStock.Visible(_quotaMask);
        bool bonus = OvertimeShows();
        // Met counts as shown when its box is visible or when the overtime bonus text shows.
        bool met = VisorQuotaStock.Visible(_met) | bonus;
        SetMet(met);
        // With no stock panel showing, the model only learns the met state.
        if (!days && !quota && !met) return;
        base.Refresh();
        Mirror(quota, bonus);
    }
    private void Mirror(bool quota, bool bonus)
    {
        string days = _days.text ?? string.Empty;
        if (!string.Equals(days, _daysText, StringComparison.Ordinal))
        {
            _daysText = days;
            VisorQuotaBannerModel.SplitDays(days, out string number, out string label);
            SetDaysLeft(number, label);
        }
        // Quota texts are copied only while the quota mask shows, so a hidden stock value never
        // overwrites the model. The overtime text is emptied when the bonus is hidden.
        if (quota) SetNewQuota(_label.text, _quota.text);
        SetOvertime(bonus ? _bonus.text : string.Empty);
    }
    private void ShowGroup()
    {
        float alpha = _model.Alpha;
        // Zero stays zero; any other alpha is scaled by the glass bend's gate alpha.
        SetGroupAlpha(alpha > 0f ? alpha * VisorFrameGlassBend.GateAlpha : 0f);
    }

    private bool StockLive
    {
        get
        {
            // Destroyed Unity objects compare equal to null, so this turns false once any stock
            // piece is gone.
            return _root != null && _days != null && _quota != null && _label != null && _bonus != null
                && _daysMask != null && _quotaMask != null && _met != null;
        }
    }
    private bool OvertimeShows()
    {
        return _bonus.isActiveAndEnabled && !string.IsNullOrEmpty(_bonus.text);
    }
    /// <summary>Drives the banners' tick from the root's LateUpdate.</summary>
    private sealed class Driver : MonoBehaviour
    {
        internal VisorFrameQuotaAttachment Owner;
        private void LateUpdate()
        {
            Owner?.Tick();
        }
    }
}
