using System;

namespace SYVADEX
{
    /// <summary>
    /// Session-scoped adapter between the stock notification entrypoints and the
    /// ZENRIRIX-owned card queue. While ownership is active the stock panels are
    /// claimed and tip, global and status posts are routed into the queue.
    /// </summary>
    internal sealed class NotificationIntake<T> where T : class
    {
        /// <summary>
        /// Maximum depth of the tip policy stack; past this the oldest frame is dropped.
        /// </summary>
        private const int TipPolicyCapacity = 8;

        private readonly NotificationStockClaims<T> _claims;
        private readonly bool[] _tipPolicies = new bool[TipPolicyCapacity];
        private int _tipDepth;

        public NotificationIntake(
            NotificationQueue queue,
            NotificationStockClaims<T> claims)
        {
            Queue = queue
                ?? throw new ArgumentNullException(nameof(queue));
            _claims = claims
                ?? throw new ArgumentNullException(nameof(claims));
        }

        public NotificationQueue Queue { get; }

        public bool Owned { get; private set; }

        public int UnobservedTipCount { get; private set; }

        public bool TipLaneLive
        {
            get => _tipLaneLive;
            set
            {
                _tipLaneLive = value;
                // Turning the lane off discards queued tips; turning it back on restores none of
                // them.
                if (!value) Queue.ClearLane(NotificationLane.Tip);
            }
        }
        private bool _tipLaneLive = true;

        public void SetOwnership(
            bool owned,
            T tipPanel,
            T globalPanel,
            T statusPanel)
        {
            // Computed before Owned is overwritten, so the queue is cleared only on an
            // owned-to-unowned transition, not on repeated false calls.
            bool disowned = Owned && !owned;
            Owned = owned;
            // Claims are synced on every call, even when ownership is unchanged.
            _claims.Sync(owned, tipPanel, globalPanel, statusPanel);
            if (disowned) Queue.Clear();
        }

        public void ObserveTipPolicy(bool accepted)
        {
            // When the stack is full, the bottom frame is shifted out and the newest eight are
            // kept. For example, a ninth observe discards the first one.
            if (_tipDepth == TipPolicyCapacity)
            {
                Array.Copy(
                    _tipPolicies,
                    1,
                    _tipPolicies,
                    0,
                    TipPolicyCapacity - 1);
                _tipDepth--;
            }
            _tipPolicies[_tipDepth++] = accepted;
        }

        /// <summary>
        /// Returns true when the post is captured for the HUD, so the caller skips
        /// the stock tip panel display. A post with no observed policy frame is
        /// counted and left to the stock panel.
        /// </summary>
        public bool OnTip(
            string header,
            string body,
            bool isWarning,
            bool originalRan)
        {
            // When the stock method did not run, no policy frame is consumed.
            if (!originalRan) return false;
            if (_tipDepth == 0)
            {
                UnobservedTipCount++;
                return false;
            }

            // Pops the most recent frame (LIFO). The frame is consumed even when the post is then
            // declined, so frames stay paired with posts.
            bool accepted = _tipPolicies[--_tipDepth];
            if (!Owned || !_tipLaneLive || !accepted) return false;
            Queue.Post(
                NotificationLane.Tip,
                isWarning
                    ? NotificationTier.Warning
                    : NotificationTier.Info,
                header,
                body);
            return true;
        }

        public bool OnGlobal(string text)
        {
            if (!Owned) return false;
            Queue.Post(NotificationLane.Global, NotificationTier.Global, null, text);
            return true;
        }

        public bool OnStatus(string text)
        {
            if (!Owned) return false;
            Queue.PostStatus(text);
            return true;
        }

        public void ResetSession()
        {
            Queue.Clear();
            // Drops pending policy frames; UnobservedTipCount is kept.
            _tipDepth = 0;
        }

        public void Shutdown()
        {
            // Owned is cleared directly, so SetOwnership's disown path never runs; ResetSession
            // clears the queue instead.
            Owned = false;
            _claims.ReleaseAll();
            ResetSession();
        }
    }

    /// <summary>
    /// Replays the notification queue's lane state into a themed notification
    /// view every frame, driving each card slot's show, warning and hide cues.
    /// </summary>
    internal sealed class NotificationPrefabReplay
    {
        // Status lane fade rate per second and the snap threshold to the target.
        private const float VanillaFadeRate = 10f;
        private const float FadeSnapEpsilon = 0.001f;
        /// <summary>
        /// Three card slots per lane; further entries appear only as the overflow count on slot 0.
        /// </summary>
        private const int SlotCount = 3;

        /// <summary>
        /// NotificationLane is cast straight to HudNotificationLane, so both enums must keep the
        /// same values.
        /// </summary>
        private readonly Lane[] _lanes =
        {
            new Lane(NotificationLane.Tip),
            new Lane(NotificationLane.Global),
            new Lane(NotificationLane.Status),
        };

        private readonly float _hideFallbackSeconds;
        private ZENRIRIXCompany.Experience.UITheme.IHudNotificationView _view;
        // Status lane alpha, eased toward its target each frame.
        private float _statusAlpha = float.NaN;
        private float _statusFactor = 1f;
        private float _statusAt;

        internal NotificationPrefabReplay(float hideFallbackSeconds)
        {
            _hideFallbackSeconds = hideFallbackSeconds;
        }

        internal bool Bound => _view != null;

        /// <summary>
        /// Applies one queue frame. Returns whether any card is live so the hosting element
        /// can decide its visibility. A changed view rebinds from a clean state in the
        /// same call.
        /// </summary>
        internal bool Replay(
            ZENRIRIXCompany.Experience.UITheme.IHudNotificationView view,
            NotificationQueue queue,
            float statusTarget)
        {
            // Any view change, including to null, restarts the status alpha and re-primes every
            // lane with the fallback hide time.
            if (!ReferenceEquals(view, _view))
            {
                _view = view;
                _statusAlpha = float.NaN;
                for (int i = 0; i < _lanes.Length; i++)
                    _lanes[i].Reset(_hideFallbackSeconds);
            }
            if (view == null) return false;

            float now = queue.Now;
            var detail = view as IVisorNotificationEntries;
            view.SetLaneAlpha(
                ZENRIRIXCompany.Experience.UITheme.HudNotificationLane.Status,
                StepStatusAlpha(statusTarget, now));
            bool liveAny = false;
            for (int d = 0; d < _lanes.Length; d++)
            {
                var lane = _lanes[d];
                NotificationLane source = lane.Cues.Lane;
                ZENRIRIXCompany.Experience.UITheme.HudNotificationLane laneIndex =
                    (ZENRIRIXCompany.Experience.UITheme.HudNotificationLane)source;
                int visible = queue.VisibleCount(source);
                lane.Cues.Begin(themed: true);
                for (int s = 0; s < SlotCount; s++)
                {
                    // Slots past the visible count step with a null entry, so a card that was
                    // showing there is driven to hide.
                    NotificationEntry entry = s < visible
                        ? queue.GetVisible(source, s)
                        : null;
                    NotificationCardCue cue = lane.Cues.Step(
                        s, entry, now, lane.HideSeconds);
                    // Status entries stay live until their hide has finished.
                    bool live = entry != null
                        && (source != NotificationLane.Status
                            || !lane.Cues.HideFinished(s, now));
                    // A live slot still marked hidden is shown again once its
                    // in-flight fade has finished.
                    if (live && lane.SlotHidden[s] && !lane.Cues.Fading(s))
                        cue |= NotificationCardCue.Show;
                    ref CardText text = ref lane.Text[s];
                    if (entry != null)
                        text.Update(
                            source,
                            entry,
                            s == 0 ? queue.Overflow(source) : 0);
                    // Views that take raw entries also get null, which clears the slot.
                    detail?.SetEntry(laneIndex, s, entry);
                    view.SetCard(
                        laneIndex,
                        s,
                        entry != null ? text.Header : string.Empty,
                        entry != null ? text.Body : string.Empty,
                        entry != null && (int)entry.Tier >= (int)NotificationTier.Warning,
                        live);
                    liveAny |= live;
                    // Cues apply in order: show, then warning, then hide.
                    if ((cue & NotificationCardCue.Show) != 0)
                    {
                        lane.Cues.SetShowSeconds(
                            s, view.PlayShow(laneIndex, s));
                        lane.SlotHidden[s] = false;
                    }
                    if ((cue & NotificationCardCue.Warning) != 0)
                        view.PlayWarning(laneIndex, s);
                    if ((cue & NotificationCardCue.Hide) != 0)
                    {
                        float h = view.PlayHide(laneIndex, s);
                        // Negative hide durations are stored as zero for the lane; the cue tracker
                        // still gets the raw value.
                        lane.HideSeconds = h > 0f ? h : 0f;
                        lane.Cues.SetHideSeconds(s, h);
                        lane.SlotHidden[s] = true;
                    }
                }
            }
            return liveAny;
        }

        // Eases the status lane alpha toward the target by a step of 10 per second
        // of elapsed time, clamped to [0,1]. The first frame after a rebind starts
        // at the target; values within the epsilon snap to it.
        private float StepStatusAlpha(float target, float now)
        {
            _statusAlpha = HudOpacity.Carry(_statusAlpha, ref _statusFactor);
            float value = target;
            if (!float.IsNaN(_statusAlpha))
            {
                // Example: 0.05 s elapsed gives a step of 0.5, so alpha moves from 0 to 0.5 toward
                // a target of 1. A gap of 0.1 s or more lands on the target, and negative elapsed
                // time leaves the alpha unchanged.
                float rate = VanillaFadeRate * (now - _statusAt);
                float step =
                    System.Math.Min(System.Math.Max(rate, 0f), 1f);
                value = _statusAlpha + (target - _statusAlpha) * step;
            }
            // Snapping ends the ease exactly on the target instead of approaching it forever.
            if (System.Math.Abs(value - target) < FadeSnapEpsilon) value = target;
            _statusAlpha = value;
            _statusAt = now;
            return value;
        }

        /// <summary>
        /// Per-lane replay state: the lane's cue tracking, slot text bindings and
        /// hidden flags. A rebind re-primes it.
        /// </summary>
        private sealed class Lane
        {
            internal readonly NotificationLaneCues Cues;
            internal readonly CardText[] Text =
                new CardText[SlotCount];
            internal readonly bool[] SlotHidden =
                new bool[SlotCount];
            internal float HideSeconds;

            internal Lane(NotificationLane lane)
            {
                Cues = new NotificationLaneCues(lane);
            }

            internal void Reset(float hideSeconds)
            {
                Cues.Reprime();
                System.Array.Clear(SlotHidden, 0, SlotHidden.Length);
                HideSeconds = hideSeconds;
            }
        }

        /// <summary>
        /// Change-detected binding of one visible slot's card text, so the header and
        /// body strings are rebuilt only on a real change.
        /// </summary>
        private struct CardText
        {
            private bool _set;
            private string _header;
            private string _body;
            private NotificationTier _tier;
            private int _overflow;
            internal string Header;
            internal string Body;

            internal void Update(
                NotificationLane lane,
                NotificationEntry entry,
                int overflow)
            {
                // Reference comparison: the same string instances skip the rebuild, while an equal
                // but new string rebuilds, which only costs work.
                if (_set
                    && ReferenceEquals(_header, entry.Header)
                    && ReferenceEquals(_body, entry.Body)
                    && _tier == entry.Tier
                    && _overflow == overflow) return;
                _set = true;
                _header = entry.Header;
                _body = entry.Body;
                _tier = entry.Tier;
                _overflow = overflow;
                string head = NotificationThemeRules.HeaderLine(
                    labelled: true,
                    lane,
                    hasBody: true,
                    entry.Tier,
                    entry.Header,
                    entry.Body)
                    ?? string.Empty;
                // Example: header line "Tip" with overflow 2 gives "Tip  +2"; an empty header line
                // gives "+2".
                if (overflow > 0)
                    head = head.Length == 0
                        ? "+" + overflow
                        : head + "  +" + overflow;
                // Global cards carry the combined line as the body with an empty header.
                Header = lane == NotificationLane.Global
                    ? string.Empty
                    : head;
                Body = lane == NotificationLane.Global
                    ? head
                    : entry.Body ?? string.Empty;
            }
        }
    }
}
