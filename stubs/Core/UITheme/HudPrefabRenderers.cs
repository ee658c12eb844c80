// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme prefab renderers, one per theme prefab key:
// each instantiates its prefab under the parent it is given and its attachment writes the surface's view into
// the prefab's nodes, as HudPrefabContract names them. Where the root handed to Attach is the stock element the
// prefab replaces, the attachment hides the stock (its children, or the named parts); elements that hide their
// own stock, or bind their own objects, keep them.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.UITheme
{
    /// <summary>
    /// Each renderer overrides Create so that an attachment implementing one surface's view
    /// interface is built over the new instance, and that attachment turns view calls into writes
    /// on named nodes through the base helpers Text, Fill, Show, Alpha and Picture, using Repeat
    /// and HudPrefabContract row paths for lists of slots, rows, cards, nodes, pins and lines. Some
    /// attachments pass ChildrenOf(root) or a list of paths found under root to the base
    /// constructor, while others pass null. A few keep their own state between calls: the scan
    /// attachment keeps per-node threat flags that SetThreatPulse reads, the pickup rows keep up to
    /// four entries that expire by unscaled time in Tick, and the death screen redraws only when
    /// its log's Version changes. Every Play override here only sets alpha or visibility and
    /// returns 0, and the notification attachment returns fixed durations.
    /// </summary>
    public sealed class HudVitalsPrefabRenderer : HudPrefabRenderer
    {
        public HudVitalsPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base(source, parent) { }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(root, instance);

        sealed class Attachment : HudPrefabAttachment, IHudVitalsView
        {
            internal Attachment(Transform root, Transform instance) : base(null, ChildrenOf(root), instance) { }

            public void SetHealth(int hp) => Text("Health", hp.ToString());
            public void SetSprint(float fill) => Fill("Sprint", fill);
            public void SetDamage(float missing) => Fill("Damage", missing);
            public void SetMic(bool on) => Show("Mic", on);
            public void SetWeight(string text) => Text("Weight", text);

            public void SetBattery(bool shown, float fill, string percent)
            {
                Show("Battery", shown);
                Fill("Battery/Fill", fill);
                Text("Battery/Text", percent);
            }

            public void SetUtility(bool shown, Sprite icon)
            {
                Show("Utility", shown);
                Picture("Utility/Icon", icon);
            }
        }
    }

    public sealed class HudHotbarPrefabRenderer : HudPrefabRenderer
    {
        public HudHotbarPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base(source, parent) { }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(root, instance);

        sealed class Attachment : HudPrefabAttachment, IHudHotbarView
        {
            internal Attachment(Transform root, Transform instance) : base(null, ChildrenOf(root), instance) { }

            public void SetSlotCount(int count)
            {
                Transform[] slots = Repeat("Slots/Slot", count);
                for (int i = 0; i < slots.Length; i++) slots[i].gameObject.SetActive(i < count);
            }

            public void SetSlot(int index, Sprite icon, bool selected)
            {
                string slot = HudPrefabContract.RowPath("Slots/Slot", index);
                Picture(slot + "/Icon", icon);
                Show(slot + "/Selected", selected);
            }

            public void SetHandsFull(bool full) => Show("HandsFull", full);
        }
    }

    public sealed class HudClockPrefabRenderer : HudPrefabRenderer
    {
        public HudClockPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base(source, parent) { }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(root, instance);

        sealed class Attachment : HudPrefabAttachment, IHudClockView
        {
            internal Attachment(Transform root, Transform instance) : base(null, ChildrenOf(root), instance) { }

            public void SetVisible(bool visible) => Show("Container/Quota", visible);
            public void SetAlpha(float alpha) => Alpha("", alpha);
            public void SetCompassAlpha(float alpha) => Alpha("Container/Compass", alpha);
            public void SetTime(string text) => Text("Container/Time", text);
            public void SetShipLeaving(bool shown) => Show("Container/ShipLeaving", shown);

            // The strip slides one width per turn.
            public void SetHeading(float turns)
            {
                RectTransform strip = Get<RectTransform>("Container/Compass/Strip");
                if (strip != null && !float.IsNaN(turns))
                    strip.anchoredPosition = new Vector2(-(turns - Mathf.Floor(turns)) * strip.rect.width, strip.anchoredPosition.y);
            }
        }
    }

    public sealed class HudChatPrefabRenderer : HudPrefabRenderer
    {
        public HudChatPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base(source, parent) { }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new HudChatPrefabAttachment(root, instance);
    }

    /// <summary>The chat prefab over the stock chat (whose input field keeps working under it).</summary>
    public sealed class HudChatPrefabAttachment : HudPrefabAttachment, IHudChatView
    {
        internal HudChatPrefabAttachment(Transform root, Transform instance) : base(null, ChildrenOf(root), instance) { }

        public void SetLog(string text) => Text("Log", text);

        public void SetInput(string text, bool shown)
        {
            Text("Input", text);
            Show("Input", shown);
        }

        public void SetChrome(bool shown) => Show("Plate", shown);

        public void SetHint(string text, bool shown)
        {
            Text("Hint", text);
            Show("Hint", shown);
        }

        public void SetAlpha(float alpha) => Alpha("", alpha);
    }

    public sealed class HudDeskSalePrefabRenderer : HudPrefabRenderer
    {
        public HudDeskSalePrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base(source, parent) { }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(instance);

        sealed class Attachment : HudPrefabAttachment, IHudDeskSaleView
        {
            internal Attachment(Transform instance) : base(null, null, instance) { }

            public void SetHeading(string text) => Text("Heading", text);

            public void SetRows(ReadOnlySpan<HudDeskSaleRow> rows)
            {
                Transform[] made = Repeat("Rows/Row", rows.Length);
                for (int i = 0; i < made.Length; i++)
                {
                    made[i].gameObject.SetActive(i < rows.Length);
                    if (i >= rows.Length) continue;
                    Text(HudPrefabContract.RowPath("Rows/Row", i) + "/Name", rows[i].Name);
                    Text(HudPrefabContract.RowPath("Rows/Row", i) + "/Value", rows[i].Value);
                }
            }

            public void SetScroll(float fraction) => Fill("Scroll", fraction);
            public void SetScrollHint(string text) => Text("ScrollHint", text);

            public void SetTotal(string label, string value)
            {
                Text("Total/Label", label);
                Text("Total/Value", value);
            }
        }
    }

    public sealed class HudPlanetCardPrefabRenderer : HudPrefabRenderer
    {
        public HudPlanetCardPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base(source, parent) { }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(instance);

        /// <summary>Hidden until the intro plays; the blink after it hides the card again.</summary>
        sealed class Attachment : HudPrefabAttachment, IHudPlanetCardView
        {
            internal Attachment(Transform instance) : base(null, null, instance) => Alpha("", 0f);

            public void SetHeader(string label, string name)
            {
                Text("Header/Label", label);
                Text("Header/Name", name);
            }

            public void SetSummary(string text) => Text("Summary", text);
            public void SetSecurity(string text) => Text("Security", text);

            public void SetRisk(string label, string value)
            {
                Text("Risk/Label", label);
                Text("Risk/Value", value);
            }

            public override float Play(HudMotionCue cue)
            {
                if (cue == HudMotionCue.PlanetIntro) Alpha("", 1f);
                else if (cue == HudMotionCue.PlanetBlink) Alpha("", 0f);
                return 0f;
            }
        }
    }

    public sealed class HudLoadingPrefabRenderer : HudPrefabRenderer
    {
        /// <summary>The stock loading screen's parts the themed loading screen hides (paths under its root).</summary>
        public static readonly string[] StockChildren = { "LoadText" };

        public HudLoadingPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base(source, parent) { }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(root, instance);

        sealed class Attachment : HudPrefabAttachment, IHudLoadingView
        {
            internal Attachment(Transform root, Transform instance)
                : base(null, () => StockChildren.Select(root.Find), instance) => Alpha("", 0f);

            public void SetStatus(string text) => Text("Status", text);
            public void SetHint(string text) => Text("Hint", text);
            public void SetMoon(string text) => Text("Moon", text);
            public void SetWeather(string text) => Text("Weather", text);
            public void SetContract(string text) => Text("Contract", text);

            public override float Play(HudMotionCue cue)
            {
                if (cue == HudMotionCue.SurfaceEnter) Alpha("", 1f);
                else if (cue == HudMotionCue.SurfaceExit) Alpha("", 0f);
                return 0f;
            }
        }
    }

    public sealed class HudNotificationPrefabRenderer : HudPrefabRenderer
    {
        public HudNotificationPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base(source, parent) { }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(instance);

        sealed class Attachment : HudPrefabAttachment, IHudNotificationView
        {
            internal Attachment(Transform instance) : base(null, null, instance) { }

            static string Lane(HudNotificationLane lane) => lane == HudNotificationLane.Tip ? "Tips" : lane == HudNotificationLane.Status ? "Statuses" : lane.ToString();

            public void SetCard(HudNotificationLane lane, int index, string header, string body, bool warning, bool active)
            {
                if (index < 0) return;
                Repeat(Lane(lane) + "/Card", index + 1);
                string card = HudPrefabContract.RowPath(Lane(lane) + "/Card", index);
                Text(card + "/Header", header);
                Text(card + "/Body", body);
                Show(card + "/Warning", warning);
                Show(card, active);
            }

            public float PlayShow(HudNotificationLane lane, int index) => 0.15f;
            public float PlayHide(HudNotificationLane lane, int index) => 0.3f;
            public float PlayWarning(HudNotificationLane lane, int index) => 0f;
            public void SetLaneAlpha(HudNotificationLane lane, float alpha) => Alpha(Lane(lane), alpha);
        }
    }

    public sealed class HudScanPrefabRenderer : HudPrefabRenderer
    {
        readonly Color[] _classColors;
        readonly Color _ink;

        /// <param name="classColors">The header colour of each scan label class; other classes take the ink.</param>
        public HudScanPrefabRenderer(IHudPrefabSource source, Func<Transform> parent, Color[] classColors, Color ink)
            : base(source, parent)
        {
            _classColors = classColors ?? Array.Empty<Color>();
            _ink = ink;
        }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(this, instance);

        /// <summary>Lanes box their node; a threat lane's header pulses with the threat pulse.</summary>
        sealed class Attachment : HudPrefabAttachment, IHudScanView
        {
            readonly HudScanPrefabRenderer _renderer;
            readonly List<bool> _threats = new List<bool>();

            internal Attachment(HudScanPrefabRenderer renderer, Transform instance) : base(null, null, instance) => _renderer = renderer;

            static string Node(int index) => HudPrefabContract.RowPath("Nodes/Node", index);

            public void SetNodeCount(int count)
            {
                Transform[] nodes = Repeat("Nodes/Node", count);
                for (int i = count; i < nodes.Length; i++) nodes[i].gameObject.SetActive(false);
                while (_threats.Count < nodes.Length) _threats.Add(false);
            }

            public void SetNode(int index, HudScanNode node)
            {
                RectTransform box = Get<RectTransform>(Node(index));
                if (box == null) return;
                box.anchoredPosition = node.Centre;
                box.sizeDelta = node.Size;
                Text(Node(index) + "/Header", node.Header);
                Text(Node(index) + "/Sub", node.Sub);
                Show(Node(index), node.Shown && !node.Absorbed);
            }

            public void SetNodeClass(int index, int labelClass)
            {
                TMP_Text header = Get<TMP_Text>(Node(index) + "/Header");
                if (header != null)
                    header.color = labelClass >= 0 && labelClass < _renderer._classColors.Length ? _renderer._classColors[labelClass] : _renderer._ink;
            }

            public void SetNodeThreat(int index, bool threat)
            {
                if (index >= 0 && index < _threats.Count) _threats[index] = threat;
            }

            public void HideNode(int index) => Show(Node(index), false);
            public void CutNode(int index) => Show(Node(index), false);
            public void PlayNodeAppear(int index) { }
            public void SetScreen(Vector2 min, Vector2 max) { }

            public void SetThreatPulse(float pulse)
            {
                for (int i = 0; i < _threats.Count; i++)
                {
                    TMP_Text header = Get<TMP_Text>(Node(i) + "/Header");
                    if (header == null) continue;
                    Color color = header.color;
                    color.a = _threats[i] ? Mathf.Clamp01(pulse) : 1f;
                    header.color = color;
                }
            }

            public void SetSweep(float progress) => Fill("Sweep", progress);

            public void SetTotal(string text, bool shown)
            {
                Text("Total/Text", text);
                Show("Total", shown);
            }

            /// <summary>A negative fill hides the bar.</summary>
            public void SetTotalBar(float fill)
            {
                Show("Total/Bar", fill >= 0f);
                if (fill >= 0f) Fill("Total/Bar", fill);
            }

            public void PlayShow() { }
            public void PlayHide() { }
            public void Advance(float now) { }

            /// <summary>A default pin (no name) hides the slot's marker.</summary>
            public void SetPin(int slot, HudScanPin pin)
            {
                if (slot < 0) return;
                Repeat("Pins/Pin", slot + 1);
                string path = HudPrefabContract.RowPath("Pins/Pin", slot);
                RectTransform marker = Get<RectTransform>(path);
                if (marker == null) return;
                marker.anchoredPosition = pin.Point;
                marker.localRotation = Quaternion.Euler(0f, 0f, pin.Edge ? pin.Angle : 0f);
                Text(path + "/Name", pin.Name);
                Text(path + "/Sub", pin.Sub);
                Show(path, pin.Name != null && pin.Alpha > 0f);
            }
        }
    }

    public sealed class HudPickupRowsPrefabRenderer : HudPrefabRenderer
    {
        readonly float _headAlpha, _dimAlpha;

        /// <param name="headAlpha">The newest row's alpha.</param>
        /// <param name="dimAlpha">The older rows' alpha.</param>
        public HudPickupRowsPrefabRenderer(IHudPrefabSource source, Func<Transform> parent, float headAlpha, float dimAlpha)
            : base(source, parent)
        {
            _headAlpha = headAlpha;
            _dimAlpha = dimAlpha;
        }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(this, instance);

        /// <summary>The newest MaxRows pickups, newest first, each for Seconds; the rows stand on the lane's floor.</summary>
        sealed class Attachment : HudPrefabAttachment, IHudPickupRowsView
        {
            const int MaxRows = 4;
            const float Seconds = 5f;
            readonly HudPickupRowsPrefabRenderer _renderer;
            readonly List<(HudPickupRowItem Item, float Until)> _rows = new List<(HudPickupRowItem, float)>();
            IHudPickupLane _lane;

            internal Attachment(HudPickupRowsPrefabRenderer renderer, Transform instance) : base(null, null, instance)
            {
                _renderer = renderer;
                Draw();
            }

            public void SetLane(IHudPickupLane lane) => _lane = lane;

            public void Post(in HudPickupRowItem item)
            {
                _rows.Insert(0, (item, Time.unscaledTime + Seconds));
                if (_rows.Count > MaxRows) _rows.RemoveAt(MaxRows);
                Draw();
            }

            public void Clear()
            {
                _rows.Clear();
                Draw();
            }

            internal override void Tick()
            {
                if (_rows.RemoveAll(r => Time.unscaledTime >= r.Until) > 0) Draw();
                RectTransform rows = Get<RectTransform>("Rows");
                RectTransform floor = null;
                _lane?.Read(out floor, out _);
                if (rows != null && floor != null)
                    rows.position = new Vector3(rows.position.x, floor.TransformPoint(new Vector3(0f, floor.rect.yMax, 0f)).y, rows.position.z);
            }

            void Draw()
            {
                Transform[] made = Repeat("Rows/Row", MaxRows);
                for (int i = 0; i < made.Length; i++)
                {
                    bool shown = i < _rows.Count;
                    made[i].gameObject.SetActive(shown);
                    if (!shown) continue;
                    string path = HudPrefabContract.RowPath("Rows/Row", i);
                    HudPickupRowItem item = _rows[i].Item;
                    Text(path + "/Name", item.IsBody && item.BodyOf != null ? item.BodyOf : item.Name);
                    Text(path + "/Value", item.IsScrap ? "$" + item.Value : string.Empty);
                    Alpha(path, i == 0 ? _renderer._headAlpha : _renderer._dimAlpha);
                }
            }
        }
    }

    public sealed class HudDeathScreenPrefabRenderer : HudPrefabRenderer
    {
        readonly float _dimAlpha;

        /// <param name="dimAlpha">The lost items' alpha.</param>
        public HudDeathScreenPrefabRenderer(IHudPrefabSource source, Func<Transform> parent, float dimAlpha) : base(source, parent)
        {
            _dimAlpha = dimAlpha;
        }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(this, root, instance);

        /// <summary>Fades in over FadeSeconds, settles the lost items at SettleSeconds and runs for RunSeconds.</summary>
        sealed class Attachment : HudPrefabAttachment, IHudDeathScreenView
        {
            const float FadeSeconds = 0.5f, SettleSeconds = 1.5f, RunSeconds = 3.5f;
            readonly HudDeathScreenPrefabRenderer _renderer;
            readonly Transform _stock;
            HudDeathLog _log;
            int _drawn = -1;
            bool _settled;

            internal Attachment(HudDeathScreenPrefabRenderer renderer, Transform root, Transform instance)
                : base(null, ChildrenOf(root), instance)
            {
                _renderer = renderer;
                _stock = root;
                Alpha("", 0f);
            }

            public bool StockClaimed => Hiding;
            public bool InstanceAlive => Live;
            public bool StockTextShowing => _stock != null && _stock.gameObject.activeInHierarchy && !Hiding;

            public void Play(HudDeathLog log, int generation)
            {
                _log = log;
                _drawn = -1;
                _settled = false;
                Draw();
            }

            /// <summary>Once per play, from SettleSeconds on.</summary>
            public bool SettlementDue(float elapsed) => !_settled && (_settled = elapsed >= SettleSeconds);

            public bool Advance(float elapsed)
            {
                Alpha("", elapsed / FadeSeconds);
                Draw();
                return elapsed < RunSeconds;
            }

            void Draw()
            {
                if (_log == null || _log.Version == _drawn) return;
                _drawn = _log.Version;
                Text("Name", _log.Player);
                Text("Day", _log.Day.ToString());
                Text("Planet", _log.Planet);
                Text("Clock", _log.Clock);
                Text("Cause", _log.Cause);
                Transform[] items = Repeat("Items/Item", _log.Items.Count);
                for (int i = 0; i < items.Length; i++)
                {
                    items[i].gameObject.SetActive(i < _log.Items.Count);
                    if (i >= _log.Items.Count) continue;
                    string path = HudPrefabContract.RowPath("Items/Item", i);
                    HudDeathItem item = _log.Items[i];
                    Text(path + "/Name", item.IsBody && item.BodyOf != null ? item.BodyOf : item.Name);
                    Text(path + "/Value", item.IsScrap ? "$" + item.Value : string.Empty);
                    foreach (TMP_Text text in items[i].GetComponentsInChildren<TMP_Text>(true))
                    {
                        Color color = text.color;
                        color.a = _renderer._dimAlpha;
                        text.color = color;
                    }
                }
            }
        }
    }

    public sealed class HudQuotaBannersPrefabRenderer : HudPrefabRenderer
    {
        public HudQuotaBannersPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base(source, parent) { }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(root, instance);

        /// <summary>Opening shows the days left, DayChange the new quota, Scene neither.</summary>
        sealed class Attachment : HudPrefabAttachment, IHudQuotaBannersView
        {
            internal Attachment(Transform root, Transform instance) : base(null, ChildrenOf(root), instance) => Play(HudMotionCue.Scene);

            public void SetDaysLeft(string value, string label)
            {
                Text("DaysLeft/Value", value);
                Text("DaysLeft/Label", label);
            }

            public void SetUrgent(bool urgent) => Show("DaysLeft/Urgent", urgent);

            public void SetNewQuota(string label, string value)
            {
                Text("NewQuota/Label", label);
                Text("NewQuota/Value", value);
            }

            public void SetOvertime(string text) => Text("Overtime", text);
            public void SetMet(bool shown) => Show("Met", shown);

            public override float Play(HudMotionCue cue)
            {
                if (cue != HudMotionCue.Scene && cue != HudMotionCue.Opening && cue != HudMotionCue.DayChange) return 0f;
                Show("DaysLeft", cue == HudMotionCue.Opening);
                Show("NewQuota", cue == HudMotionCue.DayChange);
                return 0f;
            }
        }
    }

    public sealed class HudControlTipsPrefabRenderer : HudPrefabRenderer
    {
        const int Lines = 12;

        public HudControlTipsPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base(source, parent) { }

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(instance);

        sealed class Attachment : HudPrefabAttachment, IHudControlTipsView
        {
            internal Attachment(Transform instance) : base(null, null, instance)
            {
                foreach (Transform line in Repeat("Lines/Line", Lines)) line.gameObject.SetActive(false);
                Show("Cursor", false);
            }

            static string Line(int index) => HudPrefabContract.ControlTipsPath.Line(index);

            public void SetLine(int index, string text, float alpha, bool active)
            {
                Text(Line(index) + "/Text", text);
                Alpha(Line(index), alpha);
                Show(Line(index), active);
            }

            /// <summary>0 for a hidden or empty line, else the rows its text wraps to at its width.</summary>
            public int LineRows(int index)
            {
                TMP_Text text = Get<TMP_Text>(Line(index) + "/Text");
                if (text == null || !text.gameObject.activeInHierarchy || string.IsNullOrEmpty(text.text)) return 0;
                float width = text.rectTransform.rect.width;
                float height = text.GetPreferredValues(text.text, width > 0f ? width : float.PositiveInfinity, float.PositiveInfinity).y;
                return Mathf.Max(1, Mathf.RoundToInt(height / Mathf.Max(1f, text.fontSize)));
            }

            public void SetCursor(bool visible, Vector2 point, float hold, string text)
            {
                Show("Cursor", visible);
                RectTransform cursor = Get<RectTransform>("Cursor");
                if (cursor != null) cursor.anchoredPosition = point;
                Fill("Cursor/Hold", hold);
                Text("Cursor/Text", text);
            }
        }
    }

    /// <summary>Draws the card prefab inside the card root itself, hiding the card's stock visuals at the given paths.</summary>
    public sealed class HudContractCardPrefabRenderer : HudPrefabRenderer
    {
        const int Objectives = 4;
        readonly string[] _stockVisuals;

        public HudContractCardPrefabRenderer(IHudPrefabSource source, string[] stockVisualPaths) : base(source, null)
        {
            _stockVisuals = stockVisualPaths ?? Array.Empty<string>();
        }

        internal override Transform ParentFor(Transform root) => root;

        internal override HudPrefabAttachment Create(Transform root, Transform instance) => new Attachment(this, root, instance);

        sealed class Attachment : HudPrefabAttachment, IHudContractCardView
        {
            string _side = string.Empty;
            int _sideShown = int.MaxValue;

            internal Attachment(HudContractCardPrefabRenderer renderer, Transform root, Transform instance)
                : base(null, () => renderer._stockVisuals.Select(root.Find), instance)
            {
                Repeat("Rows/Objective", Objectives);
            }

            public RectTransform BeltDock => Get<RectTransform>("BeltDock");
            public float PreferredHeight => Get<RectTransform>("") is RectTransform card ? card.rect.height : 0f;
            public bool HeightIsProvisional => false;

            public void SetTitle(string text, Sprite icon)
            {
                Text("HeaderDock/Header/Title", text);
                Picture("HeaderDock/Header/Icon", icon);
            }

            public void SetObjective(int index, string text, HudCheckState state, bool active) =>
                Row(HudPrefabContract.ContractCardPath.Objective(index), text, state, active);

            public void SetSide(string text, HudCheckState state, bool active)
            {
                _side = text ?? string.Empty;
                Row("Rows/Side", text, state, active);
                SetSideVisibleCharacters(_sideShown);
            }

            public void SetSideVisibleCharacters(int count)
            {
                _sideShown = count;
                Text("Rows/Side/Text", count >= 0 && count < _side.Length ? _side.Substring(0, count) : _side);
            }

            public void SetFault(string text, bool active)
            {
                Text("Fault", text);
                Show("Fault", active);
            }

            public void SetResult(string text, bool active)
            {
                Text("Result", text);
                Show("Result", active);
            }

            public void SetBeltShown(bool shown) => Show("BeltDock", shown);
            public void PlayIntro() => Play(HudMotionCue.Intro);
            public void PlayHide() => Play(HudMotionCue.Hide);

            public override float Play(HudMotionCue cue)
            {
                if (cue == HudMotionCue.Intro || cue == HudMotionCue.Hide) Show("", cue == HudMotionCue.Intro);
                return 0f;
            }

            void Row(string path, string text, HudCheckState state, bool active)
            {
                Text(path + "/Text", text);
                Show(path + "/Done", state == HudCheckState.Done);
                Show(path, active);
            }
        }
    }
}
