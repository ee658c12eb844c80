/*
 * Wires the notification theme onto the stock HUD panels. NotificationStockClaims suppresses the
 * panels passed to each Sync and releases any that drop out. NotificationThemeBinding binds a
 * surface slot and passes ownership on to the intake. NotificationLaneCues compares each lane's
 * cards with the previous frame to raise show, warning and hide cues, using the timings in
 * NotificationThemeRules. NotificationSubtree and NotificationTintGate answer hierarchy and
 * ownership questions, and a CanTipDisplay postfix reports its final result to
 * NotificationRenderer.
 */
using HarmonyLib;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

// Suppresses the stock notification panels while they are claimed and
// releases them once ownership moves elsewhere.
internal sealed class NotificationStockClaims<T>
    where T : class
{
    /// <summary>
    /// _suppress runs once when a panel is first claimed. _release runs once when that panel leaves
    /// the claims, either by dropping out of a Sync or through ReleaseAll.
    /// </summary>
    private readonly System.Action<T> _suppress;
    private readonly System.Action<T> _release;
    /// <summary>
    /// Optional hook that receives the released panels and a release callback. ReleaseAll runs that
    /// callback afterwards whether or not the hook called it, and only the first run releases
    /// anything.
    /// </summary>
    private readonly System.Action<object[], System.Action> _handBack;
    private readonly System.Action _restore;
    /// <summary>
    /// _held keeps the claimed panels for the release loops. _stamps records the Sync generation
    /// that last claimed each panel. It is keyed by reference identity, so two distinct objects
    /// that compare equal stay separate claims.
    /// </summary>
    private readonly System.Collections.Generic.List<T> _held = new(3);
    private readonly System.Collections.Generic.Dictionary<T, int> _stamps
        = new(3, ReferenceComparer.Instance);
    /// <summary>
    /// Buffer reused across ReleaseAll calls. _pending is how many of its leading entries
    /// ReleasePending still owes a release.
    /// </summary>
    private object[] _handedBack = System.Array.Empty<object>();
    private int _stamp;
    private int _pending;

    public NotificationStockClaims(
        System.Action<T> suppress,
        System.Action<T> release,
        System.Action<object[], System.Action> handBack = null)
    {
        _suppress = suppress
            ?? throw new System.ArgumentNullException(nameof(suppress));
        _release = release
            ?? throw new System.ArgumentNullException(nameof(release));
        _handBack = handBack;
        _restore = ReleasePending;
    }

    public int ClaimCount => _held.Count;

    /// <summary>
    /// Each call is a generation: every non-null panel passed in gets the new stamp, and a held
    /// panel that is not restamped is released. Example: holding A and B, Sync(true, A, null, C)
    /// restamps A, suppresses C and releases B. Passing false releases everything.
    /// </summary>
    public void Sync(bool owned, T tipPanel, T globalPanel, T statusPanel)
    {
        if (!owned)
        {
            ReleaseAll();
            return;
        }

        int stamp = ++_stamp;
        Claim(tipPanel, stamp);
        Claim(globalPanel, stamp);
        Claim(statusPanel, stamp);

        // Runs backwards so the swap-with-last removal never skips an entry. The order of _held is
        // not kept.
        for (int i = _held.Count - 1; i >= 0; i--)
        {
            T target = _held[i];
            if (_stamps[target] == stamp)
                continue;
            _stamps.Remove(target);
            _held[i] = _held[_held.Count - 1];
            _held.RemoveAt(_held.Count - 1);
            _release(target);
        }
    }

    public void ReleaseAll()
    {
        int owed = _held.Count;
        if (owed == 0)
            return;

        // The buffer is reallocated only when its length differs, so it is always exactly owed
        // long.
        if (_handedBack.Length != owed)
            _handedBack = new object[owed];
        for (int i = 0; i < owed; i++)
            _handedBack[i] = _held[i];
        _held.Clear();
        _stamps.Clear();
        // Set before handBack runs, so the hook can release early through _restore. ReleasePending
        // zeroes it, which makes any later run a no-op.
        _pending = owed;
        try
        {
            if (_handBack != null)
                _handBack(_handedBack, _restore);
        }
        finally
        {
            // Runs even if handBack throws or never calls back, so every handed-over panel is
            // released exactly once. Clearing the buffer afterwards drops its panel references.
            _restore();
            System.Array.Clear(_handedBack, 0, owed);
        }
    }

    private void Claim(T target, int stamp)
    {
        if (target == null)
            return;
        // A panel already held only has its stamp moved. It is suppressed once however many syncs
        // claim it, including when it is passed twice in one Sync.
        if (_stamps.TryGetValue(target, out int heldAt))
        {
            if (heldAt != stamp)
                _stamps[target] = stamp;
            return;
        }
        _suppress(target);
        _held.Add(target);
        _stamps.Add(target, stamp);
    }

    private void ReleasePending()
    {
        // Reading and zeroing the count first means a re-entrant call made from a release delegate
        // finds nothing owed.
        int owed = _pending;
        _pending = 0;
        for (int i = 0; i < owed; i++)
            _release((T)_handedBack[i]);
    }

    private sealed class ReferenceComparer
        : System.Collections.Generic.IEqualityComparer<T>
    {
        internal static readonly ReferenceComparer Instance = new();
        public bool Equals(T x, T y) => ReferenceEquals(x, y);

        public int GetHashCode(T obj)
            => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }
}

// Shared subtree check, bounded to MaxDepth ancestors.
internal static class NotificationSubtree
{
    private const int MaxDepth = 64;

    /// <summary>
    /// Checks node itself at depth 0, then each parent in turn. A root 64 or more parents up reads
    /// as not containing the node. Returns false at once when both roots are null.
    /// </summary>
    internal static bool Contains<T>(T node, T rootA, T rootB,
        System.Func<T, T> parentOf)
        where T : class
    {
        if (rootA == null && rootB == null)
            return false;
        T cursor = node;
        for (int depth = 0; cursor != null && depth < MaxDepth;
            cursor = parentOf(cursor), depth++)
        {
            if (ReferenceEquals(cursor, rootA) || ReferenceEquals(cursor, rootB))
                return true;
        }
        return false;
    }
}

// Alpha curve for the stock HUD notifications.
internal static class NotificationThemeRules
{
    internal const float FadeInSeconds = 0.12f;
    internal const float FadeOutSeconds = 0.25f;
    internal const float StatusHoldSeconds = 2.2f;
    internal const string LabelGap = "  ";

    // Alpha is the lesser of fade-in and fade-out: tip/global fade out over
    // the last FadeOutSeconds, status holds StatusHoldSeconds after its last
    // post and then fades to expiry. A positive showSeconds / hideSeconds
    // overrides the matching span.
    internal static float Alpha(NotificationLane lane, NotificationEntry entry,
        float time, float showSeconds, float hideSeconds)
    {
        // Example, a tip created at 10 and expiring at 15 with no overrides: at 14.9 the held
        // alpha is 0.1 / 0.25 = 0.4. The fade-in clamps to 1, so the alpha is 0.4.
        float remaining = entry.ExpiresAt - time;
        float heldAlpha;
        if (hideSeconds > 0f)
            heldAlpha = Clamp01(remaining / hideSeconds);
        else
            heldAlpha = lane == NotificationLane.Status
                ? StatusFade(entry, time)
                : Clamp01(remaining / FadeOutSeconds);

        if (showSeconds > 0f)
            return Min(Clamp01((time - entry.CreatedAt) / showSeconds), heldAlpha);
        // With no showSeconds override, status entries skip the fade-in and show at their held
        // alpha.
        if (lane == NotificationLane.Status)
            return heldAlpha;

        return Min(Clamp01((time - entry.CreatedAt) / FadeInSeconds), heldAlpha);
    }

    internal static bool FadingOut(NotificationLane lane,
        NotificationEntry entry, float time)
    {
        if (lane == NotificationLane.Status)
            return time > entry.LastPostAt + StatusHoldSeconds;
        return entry.ExpiresAt - time < FadeOutSeconds;
    }

    internal static string HeaderLine(bool labelled, NotificationLane lane,
        bool hasBody, NotificationTier tier, string header, string body)
    {
        // Only a labelled global line carries a label: the header if set, otherwise the tier word.
        // Example: a null header, Warning tier and body Door give WARNING, two spaces, then Door.
        if (labelled && lane == NotificationLane.Global)
        {
            string label = !string.IsNullOrEmpty(header)
                ? header
                : TierLabel(tier);
            return string.IsNullOrEmpty(body) ? label : label + LabelGap + body;
        }
        // Otherwise the header is shown. The body is used only when hasBody is false and the
        // header is null or empty.
        return !hasBody && string.IsNullOrEmpty(header) ? body : header;
    }

    internal static string TierLabel(NotificationTier tier)
        => tier == NotificationTier.Warning ? "WARNING"
            : tier == NotificationTier.Danger ? "DANGER"
            : "NOTICE";

    private static float StatusFade(NotificationEntry entry, float time)
    {
        // Example: last post at 10, expiry at 14.2. Alpha stays at 1 until 12.2, then falls
        // linearly over 2.0 seconds, so it is 0.5 at 13.2. If expiry is at or before the hold end,
        // alpha drops to 0 once the hold ends.
        float holdEnd = entry.LastPostAt + StatusHoldSeconds;
        if (time <= holdEnd)
            return 1f;
        float outSpan = entry.ExpiresAt - holdEnd;
        return outSpan > 0f ? Clamp01((entry.ExpiresAt - time) / outSpan) : 0f;
    }

    private static float Clamp01(float value)
        => value < 0f ? 0f : value > 1f ? 1f : value;

    private static float Min(float a, float b) => a < b ? a : b;
}

/// <summary>
/// Tracks the slot's binding so Bind and Unbind run only when ownership actually changes. Release
/// unbinds whatever the flag says.
/// </summary>
internal sealed class NotificationThemeBinding
{
    internal NotificationThemeBinding(HudSurface surface)
    {
        Slot = new HudSurfaceSlot(surface);
    }

    internal HudSurfaceSlot Slot { get; }

    internal bool Bound => _bound;
    private bool _bound;

    internal void Set(bool ownedByUs, UnityEngine.Transform root)
    {
        if (ownedByUs == _bound)
            return;
        _bound = ownedByUs;
        if (ownedByUs)
            Slot.Bind(root);
        else
            Slot.Unbind();
    }

    internal void Apply<T>(bool ownedByUs, UnityEngine.Transform root,
        NotificationIntake<T> intake, T tip, T global, T status)
        where T : class
    {
        Set(ownedByUs, root);
        intake.SetOwnership(ownedByUs, tip, global, status);
    }

    internal void SyncIfBound()
    {
        if (_bound)
            Slot.SyncIfChanged();
    }

    internal void Release()
    {
        _bound = false;
        Slot.Unbind();
    }
}

/// <summary>
/// Holds up to three cards per lane for this frame and the last one, matched by entry Sequence.
/// Each frame calls Begin, then Step for each shown index.
/// </summary>
internal sealed class NotificationLaneCues
{
    private readonly Card[] _cards = new Card[3];
    private readonly Card[] _previous = new Card[3];
    private int _count;
    private int _previousCount;
    private bool _themed;
    private bool _priming;

    internal NotificationLaneCues(NotificationLane lane)
    {
        Lane = lane;
    }

    internal NotificationLane Lane { get; }

    internal void Begin(bool themed)
    {
        if (!themed)
        {
            Forget();
            return;
        }
        // Priming holds only for the first themed frame after being unthemed or reprimed. Cards
        // already on screen are taken in without Show or Hide cues.
        _priming = !_themed;
        _themed = true;
        for (int i = 0; i < _count; i++)
            _previous[i] = _cards[i];
        _previousCount = _count;
        _count = 0;
    }

    internal void Reprime() => Forget();

    // Returns the transition to animate for the card at index.
    internal NotificationCardCue Step(
        int index, NotificationEntry entry, float time, float hideSeconds = -1f)
    {
        if (!_themed || entry == null || (uint)index >= (uint)_cards.Length)
            return NotificationCardCue.None;

        var cue = NotificationCardCue.None;
        int previousIndex = FindPrevious(entry.Sequence);
        // A continuing card carries over its hide state and spans from the previous frame. A new
        // card starts blank.
        Card card = previousIndex >= 0
            ? _previous[previousIndex]
            : new Card { Sequence = entry.Sequence };
        if (previousIndex < 0 && !_priming)
        {
            cue = NotificationCardCue.Show;
            if (entry.Tier >= NotificationTier.Warning)
                cue |= NotificationCardCue.Warning;
        }

        float lead = 0f;
        bool ending;
        if (hideSeconds < 0f)
        {
            ending = NotificationThemeRules.FadingOut(
                Lane, entry, time);
        }
        else if (Lane == NotificationLane.Status)
        {
            ending = time
                >= entry.LastPostAt + NotificationThemeRules.StatusHoldSeconds;
        }
        else
        {
            // Once a card is hidden its stored lead is reused, so later hideSeconds values do not
            // move the trigger. Example: expiry 20 with hideSeconds 0.5 starts the hide at 19.5.
            // With hideSeconds 0 the default 0.25 starts it at 19.75.
            lead = card.Hidden ? card.HideLead
                : hideSeconds > 0f ? hideSeconds
                : NotificationThemeRules.FadeOutSeconds;
            ending = time >= entry.ExpiresAt - lead;
        }
        if (ending)
        {
            // The hide start time and lead are recorded once per card, and a Hide cue is raised
            // unless the lane is priming.
            if (!card.Hidden)
            {
                card.Hidden = true;
                card.HideStartedAt = time;
                card.HideLead = lead;
                if (!_priming)
                    cue |= NotificationCardCue.Hide;
            }
        }
        else if (card.Hidden)
        {
            card.Hidden = false;
            card.HideSeconds = 0f;
        }

        // Card is a struct, so the edited copy has to be written back. _count grows to the highest
        // index stepped plus one.
        _cards[index] = card;
        if (index >= _count)
            _count = index + 1;
        return cue;
    }

    internal void SetShowSeconds(int index, float seconds)
    {
        if ((uint)index < (uint)_count)
            _cards[index].ShowSeconds = seconds > 0f ? seconds : 0f;
    }

    internal void SetHideSeconds(int index, float seconds)
    {
        if ((uint)index < (uint)_count)
            _cards[index].HideSeconds = seconds > 0f ? seconds : 0f;
    }

    internal bool Fading(int index)
        => (uint)index < (uint)_count && _cards[index].Hidden;

    // The hide wipe has travelled its whole span.
    internal bool HideFinished(int index, float time)
        => (uint)index < (uint)_count
            && _cards[index].Hidden
            && _cards[index].HideSeconds > 0f
            && time >= _cards[index].HideStartedAt + _cards[index].HideSeconds;

    /// <summary>
    /// The per-card spans apply only while the card at this index still holds this entry's
    /// Sequence. Otherwise the default spans are used.
    /// </summary>
    internal float Alpha(int index, NotificationEntry entry, float time)
    {
        if ((uint)index < (uint)_count
            && _cards[index].Sequence == entry.Sequence)
        {
            Card card = _cards[index];
            return NotificationThemeRules.Alpha(
                Lane, entry, time, card.ShowSeconds, card.HideSeconds);
        }
        return NotificationThemeRules.Alpha(Lane, entry, time, 0f, 0f);
    }

    private int FindPrevious(long sequence)
    {
        for (int i = 0; i < _previousCount; i++)
        {
            if (_previous[i].Sequence == sequence)
                return i;
        }
        return -1;
    }

    private void Forget()
    {
        // Clearing _themed makes the next themed Begin prime again without matching stale cards.
        _themed = false;
        _priming = false;
        _count = 0;
        _previousCount = 0;
    }

    private struct Card
    {
        internal long Sequence;
        internal bool Hidden;
        internal float ShowSeconds;
        internal float HideSeconds;
        internal float HideStartedAt;
        // Wipe length a card was entered with, so a veto mid-move runs
        // out the travel it came in on.
        internal float HideLead;
    }
}

internal static class NotificationTintGate
{
    internal static bool MayTint(HudSurface surface)
        => HudSurfaceOwnership.OwnerOf(surface).Kind == HudSurfaceOwnerKind.None;

    internal static bool MayTintNotifications
        => MayTint(HudSurface.Notifications);

    internal static bool MayTintDeskSale
        => MayTint(HudSurface.DeskSale);
}

// CanTipDisplay only reports permission; it can gate the tip
// before postfixes run, so re-read the outcome here.
[HarmonyPatch]
internal static class NotificationCanTipDisplayPatch
{
    /// <summary>
    /// Looked up by name and exact parameter types. Priority.Last makes this postfix read the
    /// result after other postfixes.
    /// </summary>
    internal static readonly System.Reflection.MethodInfo Target =
        AccessTools.Method(typeof(HUDManager), "CanTipDisplay",
            new System.Type[] { typeof(bool), typeof(bool), typeof(string) });

    [HarmonyTargetMethod]
    private static System.Reflection.MethodBase TargetMethod() => Target;

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(bool __result)
    {
        NotificationRenderer.ObserveTipPolicy(__result);
    }
}
