/*
 * Adapts one round-end HUD panel (report, XP or fines) to the immersive visor frame. Open finds
 * the page transform for the panel under the given root and wraps it in an attachment, which
 * forwards the IHudRoundEndView setters to a page feed. Build registers the attachment with the
 * shared VisorFrameRoundEndPage and ReleaseOtherStock removes it. On challenge files no feed is
 * created, so every forwarded setter, Play, ClaimStock, Build and ReleaseOtherStock do nothing.
 * Play caches the page's ancestor canvas groups on the Open cue so StockShows can judge whether
 * the stock page is visible.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using TMPro;

namespace SYVADEX.Themes.Immersive
{
    internal sealed partial class VisorFrameRoundEndAttachment : VisorFrameAttachment, IHudRoundEndView
    {
        private readonly HudRoundEndPanel _panel;
        private readonly Transform _page;
        private readonly VisorRoundEndPageFeed _feed;
        /// <summary>
        /// CanvasGroups above the page, including inactive ones; stays null until Play receives the
        /// Open cue.
        /// </summary>
        private CanvasGroup[] _ancestors;
        /// <summary>
        /// Assigned only by ClaimStock, so HoldStock does nothing before a stock root is claimed or
        /// when there is no feed.
        /// </summary>
        private VisorRoundEndStock _stock;

        /// <summary>
        /// Without a feed (a challenge file) the block claims no stock and never joins the page.
        /// </summary>
        private VisorFrameRoundEndAttachment(HudRoundEndPanel panel, Transform page, bool feeds)
            : base("VisorFrameRoundEnd" + panel)
        {
            _panel = panel;
            _page = page;
            _feed = feeds ? new VisorRoundEndPageFeed(VisorFrameRoundEndPage.Model, panel, ReadLocalSlot, ReadStockNotes) : null;
        }

        internal HudRoundEndPanel Panel => _panel;
        internal VisorRoundEndPageFeed Feed => _feed;

        internal static HudSurfaceAttachment Open(HudRoundEndPanel panel, Transform root, List<VisorFrameAttachment> owner)
        {
            // PageOf returns null when the root is not the one expected for this panel, and then
            // no attachment is made and the caller gets null.
            Transform page = PageOf(panel, root, HUDManager.Instance);
            if (page == null) return null;
            StartOfRound round = StartOfRound.Instance;
            // A missing StartOfRound counts as not a challenge file, so the attachment still gets
            // a feed.
            bool challenge = round != null && round.isChallengeFile;
            return Open(new VisorFrameRoundEndAttachment(panel, page, !challenge), root, owner);
        }

        internal static TMP_FontAsset FrameFont() => Font();

        /// <summary>
        /// The page counts as showing when VisorQuotaStock.Alpha over the page and its ancestor
        /// groups exceeds 0.02. Before the Open cue the ancestors are looked up again on every
        /// call.
        /// </summary>
        internal bool StockShows() => VisorQuotaStock.Alpha(_page, _ancestors ?? _page.GetComponentsInParent<CanvasGroup>(true)) > 0.02f;

        internal void HoldStock() => _stock?.Hold();

        public override void BindSource(IHudSurfaceSource source)
        {
            _feed?.Bind(source as IHudRoundEndSource);
        }

        public override float Play(HudMotionCue cue)
        {
            if (_feed == null) return 0f;
            // Cached on Open only, including inactive groups; until then StockShows reads them
            // itself.
            if (cue == HudMotionCue.Open)
                _ancestors = _page.GetComponentsInParent<CanvasGroup>(true);
            _feed.Play(cue);
            VisorFrameRoundEndPage.Wake();
            return 0f;
        }

        public override void UseLight(VisorHudLight light) { }

        protected override HudSurfaceAttachment ClaimStock(Transform stockRoot)
        {
            if (_feed == null) return null;
            _stock = new VisorRoundEndStock(_panel, stockRoot);
            return _stock;
        }

        protected override void Build(RectTransform root)
        {
            if (_feed == null) return;
            // The feed is told whether the stock page is already showing at attach time, before
            // this attachment joins the shared page.
            _feed.Attached(StockShows(), VisorFrameRoundEndPage.ReportLive);
            VisorFrameRoundEndPage.Join(this);
        }

        protected override void ReleaseOtherStock()
        {
            if (_feed == null) return;
            _feed.Detach();
            VisorFrameRoundEndPage.Leave(this);
        }

        /// <summary>
        /// This view accepts the panel, row-state sprite, rank colour, fired text and cell-confirm
        /// calls but ignores them.
        /// </summary>
        public void SetPanel(HudRoundEndPanel panel) { }
        public void SetTitle(string text) => _feed?.SetTitle(text);
        public void SetOutcome(string text, bool success) => _feed?.SetOutcome(text, success);
        public void SetRowCount(int count) => _feed?.SetRowCount(count);
        public void SetRow(int index, string name, string notes) => _feed?.SetRow(index, name, notes);
        public void SetRowState(int index, Sprite state) { }
        public void SetFooterCells(ReadOnlySpan<HudRoundEndFooterCell> cells) => _feed?.SetFooterCells(cells);
        public void SetAllDead(bool shown) => _feed?.SetAllDead(shown);
        public void SetFines(string title, string line, string total) => _feed?.SetFines(title, line, total);
        public void SetXpRank(string rank, string value, bool promoted) => _feed?.SetXpRank(rank, value, promoted);
        public void SetXpFill(float fill) => _feed?.SetXpFill(fill);
        public void SetXpDetail(int gain, string next, int remaining) => _feed?.SetXpDetail(gain, next, remaining);
        public void SetXpRankColor(Color? color) { }
        public void SetFired(string title, string body) { }
        public void BeginReveal() => _feed?.BeginReveal();
        public void RevealCell(int slot) => _feed?.RevealCell(slot);
        public void SetCellValue(int slot, string value) => _feed?.SetCellValue(slot, value);
        public void ConfirmCell(int slot) { }
        public void EndReveal() => _feed?.EndReveal();

        private static Transform PageOf(HudRoundEndPanel panel, Transform root, HUDManager hud)
        {
            if (root == null || hud == null) return null;
            switch (panel)
            {
                case HudRoundEndPanel.Report:
                    // Each case requires root to be exactly the HUD's matching round-end root. The
                    // report uses the root's child named "Text", which is null if that child is
                    // absent, while XP and fines use the root itself.
                    return root == RoundEndRoots.Report(hud) ? root.Find("Text") : null;
                case HudRoundEndPanel.Xp:
                    return root == RoundEndRoots.LevelUp(hud) ? root : null;
                case HudRoundEndPanel.Fines:
                    return root == RoundEndRoots.Penalty(hud) ? root : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gives the local controller's index in allPlayerScripts. It returns -1 when any instance
        /// is missing, or when Array.IndexOf does not find the controller.
        /// </summary>
        private static int LocalSlot()
        {
            StartOfRound round = StartOfRound.Instance;
            GameNetworkManager network = GameNetworkManager.Instance;
            if (round == null || round.allPlayerScripts == null || network == null
                || network.localPlayerController == null) return -1;
            return Array.IndexOf(round.allPlayerScripts, network.localPlayerController);
        }

        /// <summary>
        /// A static delegate, so every feed reuses one instance instead of getting a new delegate
        /// per attachment.
        /// </summary>
        private static readonly Func<int> ReadLocalSlot = LocalSlot;

        /// <summary>
        /// Returns the stock notes text for a player slot. It gives null when the HUD, the stats
        /// elements or the text are missing, or when the slot is out of range, which includes the
        /// -1 from LocalSlot.
        /// </summary>
        private static string StockNotes(int slot)
        {
            HUDManager hud = HUDManager.Instance;
            TextMeshProUGUI[] texts = hud != null && hud.statsUIElements != null
                ? hud.statsUIElements.playerNotesText : null;
            return texts != null && 0 <= slot && slot < texts.Length && texts[slot] != null
                ? texts[slot].text : null;
        }

        private static readonly Func<int, string> ReadStockNotes = StockNotes;
    }
}
