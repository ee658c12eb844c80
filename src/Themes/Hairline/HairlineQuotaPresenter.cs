/*
 * Drives a themed prefab view of the quota banners while the stock HUD objects stay the source of
 * truth. Attach checks the stock hierarchy under the quota animator root, attaches the prefab, and
 * adds a hidden QuotaTicker on a parent so that Tick runs every LateUpdate. Each Tick calls
 * Refresh, which copies the stock days-left, new-quota, met and bonus state into the view and
 * mirrors the stock alpha onto the quota prefab layer. Tick then picks a banner state and plays
 * its cue when that state changes. Play only records a request that a later Tick honors, and
 * Dispose removes the ticker and prefab and resets the layer alpha to 1.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Hairline;

internal sealed class HairlineQuotaPresenter : HudSurfaceAttachment, IHudQuotaBannersView
{
    /// <summary>
    /// Banner states compared in Tick. _pending reuses them, and 0 (Idle) means no outstanding
    /// request.
    /// </summary>
    private const int Idle = 0;
    private const int DaysLeft = 1;
    private const int ReachedBonus = 2;

    private readonly Transform _root;
    private readonly TMP_Text _days;
    private readonly TMP_Text _quota;
    private readonly TMP_Text _label;
    private readonly TMP_Text _bonus;
    private readonly RectTransform _daysMask;
    private readonly RectTransform _quotaMask;
    private readonly RectTransform _met;
    /// <summary>
    /// Captured once, including inactive groups, in GetComponentsInParent order: root's own group
    /// first, then each ancestor upward.
    /// </summary>
    private readonly CanvasGroup[] _ancestors;
    private readonly HudSurfaceAttachment _prefab;
    private readonly IHudQuotaBannersView _view;

    private QuotaTicker _ticker;
    /// <summary>
    /// Last days-left text that was split into the view. Refresh reparses only when the stock text
    /// differs by ordinal comparison.
    /// </summary>
    private string _daysText;
    /// <summary>
    /// State whose cue was played most recently.
    /// </summary>
    private int _shown;
    /// <summary>
    /// State requested through Play and not yet replayed by Tick.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Set by the Scene cue. It forces Idle until an Opening or DayChange cue clears it.
    /// </summary>
    private bool _hidden;
    private bool _disposed;

    private HairlineQuotaPresenter(
        Transform root,
        HUDManager hud,
        TMP_Text label,
        RectTransform daysMask,
        RectTransform quotaMask,
        RectTransform met,
        HudSurfaceAttachment prefab,
        IHudQuotaBannersView view)
    {
        _root = root;
        _days = hud.profitQuotaDaysLeftText;
        _quota = hud.newProfitQuotaText;
        _label = label;
        _bonus = hud.reachedProfitQuotaBonusText;
        _daysMask = daysMask;
        _quotaMask = quotaMask;
        _met = met;
        _ancestors = root.GetComponentsInParent<CanvasGroup>(true);
        _prefab = prefab;
        _view = view;
        // Seeds the urgent flag once, from the stock animator's current state on layer 0.
        _view.SetUrgent(hud.reachedProfitQuotaAnimator.GetCurrentAnimatorStateInfo(0).IsName("NewQuotaDaysLeft"));
    }

    internal static HairlineQuotaPresenter Attach(
        Transform root,
        HUDManager hud,
        HudQuotaBannersPrefabRenderer renderer,
        Transform parent)
    {
        // No attachment unless root is exactly the stock quota animator's transform and all three
        // stock texts exist.
        if (root == null ||
            hud == null ||
            parent == null ||
            hud.reachedProfitQuotaAnimator == null ||
            hud.reachedProfitQuotaAnimator.transform != root ||
            hud.profitQuotaDaysLeftText == null ||
            hud.newProfitQuotaText == null ||
            hud.reachedProfitQuotaBonusText == null)
            return null;

        var daysPanel = root.Find("DaysLeft");
        var quotaPanel = root.Find("NewQuota");
        var metPanel = root.Find("MetQuota");
        // The days text sits in a mask whose parent is the viewport that later serves as the days
        // mask.
        var daysMask = hud.profitQuotaDaysLeftText.transform.parent;
        var daysViewport = daysMask != null ? daysMask.parent as RectTransform : null;
        var quotaViewport = hud.newProfitQuotaText.transform.parent as RectTransform;
        var metViewport = metPanel != null ? metPanel.Find("Image") as RectTransform : null;
        var metHeader = quotaViewport != null ? quotaViewport.Find("MetQuotaText") : null;
        var metConfirm = metHeader != null ? metHeader.GetComponent<TMP_Text>() : null;
        // Every panel must be found and each viewport must lie inside its expected panel. Unity's
        // IsChildOf is also true for the panel itself.
        if (daysPanel == null ||
            quotaPanel == null ||
            metViewport == null ||
            metConfirm == null ||
            daysViewport == null ||
            !daysViewport.IsChildOf(daysPanel) ||
            quotaViewport == null ||
            !quotaViewport.IsChildOf(quotaPanel) ||
            !hud.reachedProfitQuotaBonusText.transform.IsChildOf(metPanel))
            return null;

        var prefab = renderer.Attach(root);
        // A prefab that is not a banners view is disposed, so no partial attachment is left
        // behind.
        if (prefab is not IHudQuotaBannersView view)
        {
            prefab?.Dispose();
            return null;
        }

        HairlineQuotaPresenter presenter = null;
        // If construction or AddComponent throws, the presenter disposes the prefab once it owns
        // it; otherwise the prefab is disposed directly. The exception is then rethrown.
        try
        {
            presenter = new HairlineQuotaPresenter(
                root,
                hud,
                metConfirm,
                daysViewport,
                quotaViewport,
                metViewport,
                prefab,
                view);
            // The ticker lives on the parent's game object rather than on root and holds the
            // back-reference that Tick needs.
            presenter._ticker = parent.gameObject.AddComponent<QuotaTicker>();
            presenter._ticker.Presenter = presenter;
            return presenter;
        }
        catch
        {
            if (presenter != null)
                presenter.Dispose();
            else
                prefab.Dispose();
            throw;
        }
    }

    public override void Refresh()
    {
        if (_disposed)
            return;

        // Destroyed Unity objects compare equal to null, so losing any stock object ends the
        // presenter.
        if (_root == null ||
            _days == null ||
            _quota == null ||
            _label == null ||
            _bonus == null ||
            _daysMask == null ||
            _quotaMask == null ||
            _met == null)
        {
            Dispose();
            return;
        }

        _prefab.Refresh();
        var text = _days.text ?? string.Empty;
        if (!string.Equals(_daysText, text, StringComparison.Ordinal))
        {
            _daysText = text;
            // Splits at the first whitespace run. "3 DAYS" gives value "3" and label "DAYS". Text
            // without whitespace becomes the whole value with an empty label, and empty text gives
            // two empty strings.
            int split = 0;
            while (split < text.Length && !char.IsWhiteSpace(text[split])) split++;
            int value = split;
            while (value < text.Length && char.IsWhiteSpace(text[value])) value++;
            _view.SetDaysLeft(text[..split], text[value..]);
        }

        // The quota label and value are blanked while the stock quota viewport is inactive or
        // collapsed to zero height.
        var quotaShown = Visible(_quotaMask);
        _view.SetNewQuota(quotaShown ? _label.text : string.Empty, quotaShown ? _quota.text : string.Empty);
        _view.SetMet(Visible(_met));
        _view.SetOvertime(_bonus.isActiveAndEnabled ? _bonus.text : string.Empty);
        // Mirrors the stock banners' effective alpha onto the themed quota layer every frame.
        GameplayHudHost.SetPrefabLayerAlpha(HudSurface.Quota, StockAlpha());
    }

    // Runs once per frame after the stock HUD and replays the banner cue
    // whenever the shown state changes or a requested state is entered.
    private void Tick()
    {
        // Refresh can dispose the presenter, so the flag is checked again before stock objects are
        // touched.
        Refresh();
        if (_disposed)
            return;

        // Priority order: hidden forces Idle; otherwise a visible days-left viewport wins;
        // otherwise the quota viewport, the met image or a non-empty active bonus text selects
        // ReachedBonus.
        int desired = _hidden
            ? Idle
            : (Visible(_daysMask) ? DaysLeft
                : (Visible(_quotaMask) || Visible(_met) ||
                   (_bonus.isActiveAndEnabled && !string.IsNullOrEmpty(_bonus.text))
                    ? ReachedBonus
                    : Idle));

        var cue = desired == Idle ? HudMotionCue.Scene
            : (desired == DaysLeft ? HudMotionCue.Opening : HudMotionCue.DayChange);
        // A cue plays on a state change, or again for an unchanged non-Idle state that Play
        // requested. For example, Play(Opening) while DaysLeft is already shown replays Opening on
        // the next tick and clears _pending.
        if (desired != _shown || (desired != Idle && desired == _pending))
        {
            _view.Play(cue);
            _shown = desired;
            if (desired == _pending)
                _pending = 0;
        }
    }

    /// <summary>
    /// Only records the request and returns a zero duration. The cue itself plays in the next Tick,
    /// after Refresh has read the stock state, and cues not listed leave the state unchanged.
    /// </summary>
    public override float Play(HudMotionCue cue)
    {
        if (_disposed)
            return 0f;

        switch (cue)
        {
            case HudMotionCue.Opening:
                _hidden = false;
                _pending = DaysLeft;
                break;

            case HudMotionCue.DayChange:
                _hidden = false;
                _pending = ReachedBonus;
                break;

            case HudMotionCue.Scene:
                _hidden = true;
                _pending = Idle;
                break;
        }

        return 0f;
    }

    /// <summary>
    /// These members satisfy IHudQuotaBannersView by forwarding straight to the prefab view.
    /// </summary>
    public void SetDaysLeft(string value, string label) => _view.SetDaysLeft(value, label);

    public void SetUrgent(bool urgent) => _view.SetUrgent(urgent);

    public void SetNewQuota(string label, string value) => _view.SetNewQuota(label, value);

    public void SetOvertime(string text) => _view.SetOvertime(text);

    public void SetMet(bool shown) => _view.SetMet(shown);

    public override void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set before teardown, and the ticker's Presenter is cleared before Destroy,
        // so its OnDestroy cannot re-enter Dispose.
        _disposed = true;
        if (_ticker != null)
        {
            _ticker.Presenter = null;
            UnityEngine.Object.Destroy(_ticker);
            _ticker = null;
        }

        _prefab.Dispose();
        // Restores full opacity for the quota layer once the stock alpha is no longer mirrored.
        GameplayHudHost.SetPrefabLayerAlpha(HudSurface.Quota, 1f);
    }

    // The effective stock alpha, read from the quota banners' ancestor
    // CanvasGroups captured at attach. Disabled groups are skipped;
    // ignoreParentGroups stops the product climbing past its group.
    private float StockAlpha()
    {
        // An inactive root means the stock banners are not drawn, so the layer becomes fully
        // transparent.
        if (!_root.gameObject.activeInHierarchy)
            return 0f;

        var alpha = 1f;
        // For example, enabled groups with alpha 0.5 and then 0.8 give 0.4. If the first group
        // ignores parent groups, the product stops at 0.5.
        for (var index = 0; index < _ancestors.Length; index++)
        {
            var group = _ancestors[index];
            if (group == null || !group.enabled)
                continue;

            alpha *= group.alpha;
            if (group.ignoreParentGroups)
                break;
        }

        return alpha;
    }

    // Whether the stock UI shows this element at all: active and with a
    // non-zero rect height.
    private static bool Visible(RectTransform rect) =>
        rect.gameObject.activeInHierarchy && rect.rect.height > 0f;

    /// <summary>
    /// Hidden component bridge: LateUpdate drives Tick each frame, and destroying the component or
    /// its object disposes the presenter.
    /// </summary>
    private sealed class QuotaTicker : MonoBehaviour
    {
        internal HairlineQuotaPresenter Presenter;

        private void LateUpdate() => Presenter?.Tick();

        private void OnDestroy() => Presenter?.Dispose();
    }
}
