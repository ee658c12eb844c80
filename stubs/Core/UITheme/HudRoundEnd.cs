// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme round-end surfaces: the panels of the round-end
// page (HudRoundEndPanel), the state a round-end source publishes (HudRoundEndState, Row, FooterCell, Beat), the
// source that reads it off the game's own round-end HUD (HudRoundEndVanillaSource), the view a panel attachment
// implements (IHudRoundEndView) and the optional row cap a renderer declares (IHudRoundEndRowCapacity).
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCore;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public enum HudRoundEndPanel
    {
        Report,
        Fines,
        Xp,
        Fired,
    }

    /// <summary>The reveal beats of the report's footer cells.</summary>
    public enum HudRoundEndBeat
    {
        RewardedReveal,
        LeftReveal,
        LeftValue,
        RevealComplete,
        OutcomeSettled,
    }

    public sealed class HudRoundEndRow
    {
        /// <summary>The player slot, -1 for none.</summary>
        public int Slot { get; set; } = -1;
        /// <summary>"alive", "dead" or "missing".</summary>
        public string StateName { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
    }

    public readonly struct HudRoundEndFooterCell
    {
        public HudRoundEndFooterCell(string label, string value, string qualifier, bool isGrade)
        {
            Label = label;
            Value = value;
            Qualifier = qualifier;
            IsGrade = isGrade;
        }

        public string Label { get; }
        public string Value { get; }
        public string Qualifier { get; }
        public bool IsGrade { get; }
    }

    public sealed class HudRoundEndState
    {
        readonly List<HudRoundEndRow> _rows = new List<HudRoundEndRow>();

        public string Title { get; set; }
        public string Outcome { get; set; }
        public bool OutcomeSuccess { get; set; }
        public int RowCount { get; set; }
        public IReadOnlyList<HudRoundEndRow> Rows => _rows;
        public List<HudRoundEndFooterCell> FooterCells { get; } = new List<HudRoundEndFooterCell>();
        public string Grade { get; set; }
        /// <summary>A grade that wins over Grade.</summary>
        public string GradeOverride { get; set; }
        public string EffectiveGrade => GradeOverride ?? Grade;
        public bool AllDead { get; set; }
        public bool Revealing { get; set; }
        public string FinesTitle { get; set; }
        public string FinesLine { get; set; }
        public string FinesTotal { get; set; }
        public string RankLabel { get; set; }
        public string RankValue { get; set; }
        public bool RankPromoted { get; set; }
        public float RankFill { get; set; } = float.NaN;
        public int RankGain { get; set; }
        public string RankNext { get; set; }
        public int RankRemaining { get; set; } = -1;
        public int RankLevel { get; set; } = -1;
        public int RankLevelXp { get; set; } = -1;
        public int RankLevelSpan { get; set; }
        public string FiredTitle { get; set; }
        public string FiredBody { get; set; }

        /// <summary>Grows Rows to at least count rows (rows are kept and reused).</summary>
        public void EnsureRows(int count)
        {
            while (_rows.Count < count) _rows.Add(new HudRoundEndRow());
        }
    }

    public interface IHudRoundEndSource : IHudSurfaceSource
    {
        HudRoundEndState Current { get; }
        event Action Changed;
        event Action<HudRoundEndBeat, int, string> Beat;
        /// <summary>Re-reads what the round-end page shows now; Changed fires when it moved.</summary>
        void Poll();
    }

    public interface IHudRoundEndView
    {
        void SetPanel(HudRoundEndPanel panel);
        void SetTitle(string text);
        void SetOutcome(string text, bool success);
        void SetRowCount(int count);
        void SetRow(int index, string name, string notes);
        void SetRowState(int index, Sprite state);
        void SetFooterCells(ReadOnlySpan<HudRoundEndFooterCell> cells);
        void SetAllDead(bool shown);
        void SetFines(string title, string line, string total);
        void SetXpRank(string rank, string value, bool promoted);
        void SetXpFill(float fill);
        void SetXpDetail(int gain, string next, int remaining);
        void SetXpRankColor(Color? color);
        void SetFired(string title, string body);
        void BeginReveal();
        void RevealCell(int slot);
        void SetCellValue(int slot, string value);
        void ConfirmCell(int slot);
        void EndReveal();
    }

    /// <summary>A round-end renderer that draws at most this many report rows.</summary>
    public interface IHudRoundEndRowCapacity
    {
        int MaxReportRows { get; }
    }

    /// <summary>
    /// The round-end state as the game's own HUD shows it: the report (FillEndGameStats), the fines
    /// (ApplyPenalty), the XP box (read on every Poll) and the fired screen.
    /// </summary>
    public sealed class HudRoundEndVanillaSource : IHudRoundEndSource
    {
        public HudRoundEndState Current { get; private set; } = new HudRoundEndState();
        public event Action Changed;
        public event Action<HudRoundEndBeat, int, string> Beat;

        /// <summary>A challenge-moon report stays the game's own.</summary>
        public bool HandsReportToStock => StartOfRound.Instance != null && StartOfRound.Instance.isChallengeFile;

        public void ReadReport(HUDManager hud)
        {
            EndOfGameStatUIElements stats = hud != null ? hud.statsUIElements : null;
            if (stats == null) return;
            HudRoundEndState state = Current;
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            int rows = 0, dead = 0;
            for (int i = 0; stats.playerNamesText != null && i < stats.playerNamesText.Length; i++)
            {
                string name = Text(stats.playerNamesText[i]);
                if (string.IsNullOrEmpty(name)) continue;
                state.EnsureRows(rows + 1);
                HudRoundEndRow row = state.Rows[rows++];
                bool died = players != null && i < players.Length && players[i] != null && players[i].isPlayerDead;
                if (died) dead++;
                row.Slot = i;
                row.Name = name;
                row.Notes = stats.playerNotesText != null && i < stats.playerNotesText.Length ? Text(stats.playerNotesText[i]) : null;
                row.StateName = died ? "dead" : "alive";
            }
            state.RowCount = rows;
            state.AllDead = rows > 0 && dead == rows;
            state.Grade = Text(stats.gradeLetter);
            state.FooterCells.Clear();
            state.FooterCells.Add(new HudRoundEndFooterCell("COLLECTED", Text(stats.quotaNumerator) + " / " + Text(stats.quotaDenominator), null, false));
            Raise();
        }

        public void ReadFines(HUDManager hud)
        {
            EndOfGameStatUIElements stats = hud != null ? hud.statsUIElements : null;
            if (stats == null) return;
            Transform panel = stats.penaltyAddition != null ? stats.penaltyAddition.transform.parent?.parent : null;
            Transform header = panel != null ? panel.Find("Header") : null;
            Current.FinesTitle = header != null ? Text(header.GetComponent<TMP_Text>()) : null;
            Current.FinesLine = Text(stats.penaltyAddition);
            Current.FinesTotal = Text(stats.penaltyTotal);
            Raise();
        }

        public void ReadFired(HUDManager hud)
        {
            TMP_Text[] texts = hud != null && hud.playersFiredAnimator != null
                ? hud.playersFiredAnimator.GetComponentsInChildren<TMP_Text>(true) : Array.Empty<TMP_Text>();
            Current.FiredTitle = texts.Length > 0 ? Text(texts[0]) : null;
            Current.FiredBody = texts.Length > 1 ? Text(texts[1]) : null;
            Raise();
        }

        /// <summary>Re-reads the XP box, which the game fills after the report.</summary>
        public void Poll()
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null) return;
            HudRoundEndState state = Current;
            string rank = Text(hud.playerLevelText), value = Text(hud.playerLevelXPCounter);
            float fill = hud.playerLevelMeter != null ? hud.playerLevelMeter.fillAmount : float.NaN;
            if (rank == state.RankLabel && value == state.RankValue && fill.Equals(state.RankFill)) return;
            state.RankLabel = rank;
            state.RankValue = value;
            state.RankFill = fill;
            state.RankGain = LeadingNumber(value);
            Raise();
        }

        public void Clear()
        {
            Current = new HudRoundEndState();
            Raise();
        }

        void Raise() => CoreEvents.Raise(Changed, "HudRoundEndVanillaSource.Changed");

        static string Text(TMP_Text text) => text != null ? text.text : null;

        static int LeadingNumber(string text)
        {
            int value = 0, i = 0;
            while (text != null && i < text.Length && char.IsDigit(text[i])) value = value * 10 + (text[i++] - '0');
            return value;
        }
    }

    /// <summary>
    /// The stock parts of a round-end card a panel takes over, as paths under the card: nodes it hides, nodes
    /// whose own graphic it turns off (their children stay), nodes it keeps (never hidden, nor an ancestor of
    /// them), and pages whose rows it hides (all but "AllDead" and nodes named "ZENRIRIX_...").
    /// </summary>
    public sealed class HudRoundEndStock
    {
        public HudRoundEndStock(IReadOnlyList<string> hidden, IReadOnlyList<string> graphics, IReadOnlyList<string> kept,
            IReadOnlyList<string> pages = null)
        {
            Hidden = hidden ?? Array.Empty<string>();
            Graphics = graphics ?? Array.Empty<string>();
            Kept = kept ?? Array.Empty<string>();
            Pages = pages ?? Array.Empty<string>();
        }

        internal IReadOnlyList<string> Hidden { get; }
        internal IReadOnlyList<string> Graphics { get; }
        internal IReadOnlyList<string> Kept { get; }
        internal IReadOnlyList<string> Pages { get; }

        /// <summary>The nodes under the card to hide now.</summary>
        internal IEnumerable<Transform> Nodes(Transform card)
        {
            if (card == null) yield break;
            var kept = new List<Transform>();
            foreach (string path in Kept) if (card.Find(path) is Transform k) kept.Add(k);
            foreach (string path in Hidden)
            {
                Transform node = card.Find(path);
                if (node != null && !kept.Exists(k => k.IsChildOf(node))) yield return node;
            }
            foreach (string path in Pages)
            {
                Transform page = card.Find(path);
                for (int i = 0; page != null && i < page.childCount; i++)
                {
                    Transform row = page.GetChild(i);
                    if (row.name != "AllDead" && !row.name.StartsWith("ZENRIRIX_", StringComparison.Ordinal)) yield return row;
                }
            }
        }
    }

    /// <summary>
    /// Draws one round-end panel from the "RoundEnd" prefab, under the card the stock panel sits on (or the
    /// report's page), hiding the card's stock parts; it reads its slot's round-end source.
    /// </summary>
    public sealed class HudRoundEndPrefabRenderer : HudPrefabRenderer
    {
        readonly HudRoundEndPanel _panel;
        readonly Func<Transform, Transform> _card, _page;
        readonly Func<Transform, HudRoundEndStock> _stock;
        readonly bool _stampReset;
        readonly Func<string, Sprite> _stateSprite;

        public HudRoundEndPrefabRenderer(IHudPrefabSource source, HudRoundEndPanel panel, Func<Transform, Transform> cardRoot,
            Func<Transform, Transform> page = null, Func<Transform, HudRoundEndStock> stockFind = null, bool stampReset = false,
            Func<string, Sprite> stateSprite = null)
            : base(source, null)
        {
            _panel = panel;
            _card = cardRoot;
            _page = page;
            _stock = stockFind;
            _stampReset = stampReset;
            _stateSprite = stateSprite;
        }

        /// <summary>The rank's colour by its level; null keeps the prefab's.</summary>
        public Func<int, Color?> RankTierColor { get; set; }

        internal override Transform ParentFor(Transform root)
        {
            Transform card = _card?.Invoke(root);
            return card == null ? null : _page?.Invoke(root) ?? card;
        }

        internal override HudPrefabAttachment Create(Transform root, Transform instance)
        {
            Transform card = _card(root);
            HudRoundEndStock stock = _stock?.Invoke(card);
            return new Attachment(this, instance, card, stock);
        }

        sealed class Attachment : HudPrefabAttachment, IHudRoundEndView
        {
            readonly HudRoundEndPrefabRenderer _renderer;
            readonly List<Graphic> _unpainted = new List<Graphic>();
            readonly Action _onChanged;
            IHudRoundEndSource _source;
            HudRoundEndFooterCell[] _cells = Array.Empty<HudRoundEndFooterCell>();
            string[] _cellValues = Array.Empty<string>();
            int _revealed = -1;

            internal Attachment(HudRoundEndPrefabRenderer renderer, Transform instance, Transform card, HudRoundEndStock stock)
                : base(null, () => stock != null ? stock.Nodes(card) : Array.Empty<Transform>(), instance)
            {
                _renderer = renderer;
                _onChanged = Replay;
                foreach (string path in stock != null ? stock.Graphics : Array.Empty<string>())
                {
                    Graphic graphic = card.Find(path)?.GetComponent<Graphic>();
                    if (graphic == null || !graphic.enabled) continue;
                    graphic.enabled = false;
                    _unpainted.Add(graphic);
                }
                SetPanel(renderer._panel);
            }

            public override void BindSource(IHudSurfaceSource source)
            {
                if (_source != null) _source.Changed -= _onChanged;
                _source = source as IHudRoundEndSource;
                if (_source != null) _source.Changed += _onChanged;
                Replay();
            }

            public override float Play(HudMotionCue cue)
            {
                if (cue == HudMotionCue.Running && _renderer._stampReset) SetOutcome(null, false);
                if (cue == HudMotionCue.Running || cue == HudMotionCue.Open) Alpha("", 1f);
                else if (cue == HudMotionCue.ExitRoundEnd || cue == HudMotionCue.Close) Alpha("", 0f);
                return 0f;
            }

            /// <summary>While it draws, it polls its source (the game fills the XP box after the report).</summary>
            internal override void Tick()
            {
                if (Live) _source?.Poll();
            }

            public override void Dispose()
            {
                if (_source != null) _source.Changed -= _onChanged;
                _source = null;
                foreach (Graphic graphic in _unpainted) if (graphic != null) graphic.enabled = true;
                _unpainted.Clear();
                base.Dispose();
            }

            void Replay()
            {
                HudRoundEndState state = _source?.Current;
                if (state == null || !Live) return;
                switch (_renderer._panel)
                {
                    case HudRoundEndPanel.Report:
                        SetTitle(state.Title);
                        SetOutcome(state.Outcome, state.OutcomeSuccess);
                        SetRowCount(state.RowCount);
                        for (int i = 0; i < state.RowCount && i < state.Rows.Count; i++)
                        {
                            SetRow(i, state.Rows[i].Name, state.Rows[i].Notes);
                            SetRowState(i, _renderer._stateSprite?.Invoke(state.Rows[i].StateName));
                        }
                        var cells = new List<HudRoundEndFooterCell>(state.FooterCells);
                        if (state.EffectiveGrade != null) cells.Add(new HudRoundEndFooterCell("GRADE", state.EffectiveGrade, null, true));
                        SetFooterCells(cells.ToArray());
                        SetAllDead(state.AllDead);
                        break;
                    case HudRoundEndPanel.Xp:
                        SetXpRank(state.RankLabel, state.RankValue, state.RankPromoted);
                        SetXpFill(float.IsNaN(state.RankFill) ? 0f : state.RankFill);
                        SetXpDetail(state.RankGain, state.RankNext, state.RankRemaining);
                        SetXpRankColor(_renderer.RankTierColor?.Invoke(state.RankLevel));
                        break;
                    case HudRoundEndPanel.Fines:
                        SetFines(state.FinesTitle, state.FinesLine, state.FinesTotal);
                        break;
                    case HudRoundEndPanel.Fired:
                        SetFired(state.FiredTitle, state.FiredBody);
                        break;
                }
            }

            public void SetPanel(HudRoundEndPanel panel)
            {
                foreach (HudRoundEndPanel each in (HudRoundEndPanel[])Enum.GetValues(typeof(HudRoundEndPanel)))
                    Show(each.ToString(), each == panel);
            }

            public void SetTitle(string text) => Text("Report/Title", text);
            public void SetOutcome(string text, bool success) => Text("Report/Outcome", text);

            public void SetRowCount(int count)
            {
                Transform[] rows = Repeat("Report/Rows/Row", count);
                for (int i = 0; i < rows.Length; i++) rows[i].gameObject.SetActive(i < count);
            }

            public void SetRow(int index, string name, string notes)
            {
                Text(HudPrefabContract.RowPath("Report/Rows/Row", index) + "/Name", name);
                Text(HudPrefabContract.RowPath("Report/Rows/Row", index) + "/Notes", notes);
            }

            public void SetRowState(int index, Sprite state)
            {
                Picture(HudPrefabContract.RowPath("Report/Rows/Row", index) + "/State", state);
            }

            public void SetFooterCells(ReadOnlySpan<HudRoundEndFooterCell> cells)
            {
                _cells = cells.ToArray();
                _cellValues = Array.ConvertAll(_cells, c => c.Value);
                WriteFooter();
            }

            public void SetAllDead(bool shown) => Show("Report/AllDead", shown);

            public void SetFines(string title, string line, string total)
            {
                Text("Fines/Title", title);
                Text("Fines/Line", line);
                Text("Fines/Total", total);
            }

            public void SetXpRank(string rank, string value, bool promoted)
            {
                Text("Xp/Rank", rank);
                Text("Xp/Value", value);
            }

            public void SetXpFill(float fill) => Fill("Xp/Fill", fill);

            public void SetXpDetail(int gain, string next, int remaining) =>
                Text("Xp/Detail", (gain != 0 ? "+" + gain + " XP" : "") + (remaining >= 0 && next != null ? "  " + remaining + " XP to " + next : ""));

            public void SetXpRankColor(Color? color)
            {
                TMP_Text rank = Get<TMP_Text>("Xp/Rank");
                if (rank != null && color.HasValue) rank.color = color.Value;
            }

            public void SetFired(string title, string body)
            {
                Text("Fired/Title", title);
                Text("Fired/Body", body);
            }

            // While revealing, the footer shows only the cells revealed so far (a bit per cell).
            public void BeginReveal()
            {
                _revealed = 0;
                WriteFooter();
            }

            public void RevealCell(int slot)
            {
                if (_revealed >= 0 && slot >= 0 && slot < 31) _revealed |= 1 << slot;
                WriteFooter();
            }

            public void SetCellValue(int slot, string value)
            {
                if (slot >= 0 && slot < _cellValues.Length) _cellValues[slot] = value;
                WriteFooter();
            }

            public void ConfirmCell(int slot)
            {
                if (slot >= 0 && slot < _cells.Length) _cellValues[slot] = _cells[slot].Value;
                WriteFooter();
            }

            public void EndReveal()
            {
                _revealed = -1;
                _cellValues = Array.ConvertAll(_cells, c => c.Value);
                WriteFooter();
            }

            void WriteFooter()
            {
                var lines = new List<string>();
                for (int i = 0; i < _cells.Length; i++)
                    if (_revealed < 0 || (i < 31 && (_revealed & (1 << i)) != 0))
                        lines.Add((_cells[i].Label + " " + _cellValues[i] + " " + _cells[i].Qualifier).Trim());
                Text("Report/Footer", string.Join("\n", lines));
            }
        }
    }
}
