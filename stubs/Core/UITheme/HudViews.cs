// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme surface views: the interfaces a HUD element
// writes its surface's state through (an attachment that draws the surface implements its view), the sources
// an attachment reads from, and the small value types they carry.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public interface IHudVitalsView
    {
        void SetHealth(int hp);
        void SetSprint(float fill);
        void SetDamage(float missing);
        void SetMic(bool on);
        void SetWeight(string text);
        void SetBattery(bool shown, float fill, string percent);
        void SetUtility(bool shown, Sprite icon);
        float Play(HudMotionCue cue);
    }

    public interface IHudHotbarView
    {
        void SetSlotCount(int count);
        void SetSlot(int index, Sprite icon, bool selected);
        void SetHandsFull(bool full);
    }

    public interface IHudClockView
    {
        void SetVisible(bool visible);
        void SetAlpha(float alpha);
        void SetCompassAlpha(float alpha);
        void SetTime(string text);
        void SetShipLeaving(bool shown);
        /// <summary>The compass heading in turns (0..1 from north).</summary>
        void SetHeading(float turns);
    }

    public interface IHudChatView
    {
        void SetLog(string text);
        void SetInput(string text, bool shown);
        void SetChrome(bool shown);
        void SetHint(string text, bool shown);
        void SetAlpha(float alpha);
    }

    public interface IHudPlanetCardView
    {
        void SetHeader(string label, string name);
        void SetSummary(string text);
        void SetSecurity(string text);
        void SetRisk(string label, string value);
        float Play(HudMotionCue cue);
    }

    public interface IHudLoadingView
    {
        void SetStatus(string text);
        void SetHint(string text);
        void SetMoon(string text);
        void SetWeather(string text);
        void SetContract(string text);
        float Play(HudMotionCue cue);
    }

    public enum HudNotificationLane
    {
        Tip,
        Global,
        Status,
    }

    public interface IHudNotificationView
    {
        void SetCard(HudNotificationLane lane, int index, string header, string body, bool warning, bool active);
        /// <summary>The seconds the card takes to show.</summary>
        float PlayShow(HudNotificationLane lane, int index);
        float PlayHide(HudNotificationLane lane, int index);
        float PlayWarning(HudNotificationLane lane, int index);
        void SetLaneAlpha(HudNotificationLane lane, float alpha);
    }

    public readonly struct HudDeskSaleRow
    {
        public HudDeskSaleRow(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public interface IHudDeskSaleView
    {
        void SetHeading(string text);
        void SetRows(ReadOnlySpan<HudDeskSaleRow> rows);
        void SetScroll(float fraction);
        void SetScrollHint(string text);
        void SetTotal(string label, string value);
    }

    public interface IHudQuotaBannersView
    {
        void SetDaysLeft(string value, string label);
        void SetUrgent(bool urgent);
        void SetNewQuota(string label, string value);
        void SetOvertime(string text);
        void SetMet(bool shown);
        float Play(HudMotionCue cue);
    }

    public interface IHudControlTipsView
    {
        void SetLine(int index, string text, float alpha, bool active);
        /// <summary>The rows the line's text takes as last set.</summary>
        int LineRows(int index);
        void SetCursor(bool visible, Vector2 point, float hold, string text);
    }

    /// <summary>A scan lane: its box, texts (header up to HeaderTail is the name), accent span, barcode and state.</summary>
    public readonly struct HudScanNode
    {
        public HudScanNode(Vector2 centre, Vector2 size, string header, int headerTail, string sub, int accentStart,
            int accentEnd, int barcode, bool shown, bool absorbed, float distance)
        {
            Centre = centre;
            Size = size;
            Header = header;
            HeaderTail = headerTail;
            Sub = sub;
            AccentStart = accentStart;
            AccentEnd = accentEnd;
            Barcode = barcode;
            Shown = shown;
            Absorbed = absorbed;
            Distance = distance;
        }

        public Vector2 Centre { get; }
        public Vector2 Size { get; }
        public string Header { get; }
        public int HeaderTail { get; }
        public string Sub { get; }
        public int AccentStart { get; }
        public int AccentEnd { get; }
        public int Barcode { get; }
        public bool Shown { get; }
        public bool Absorbed { get; }
        public float Distance { get; }
    }

    /// <summary>A pinned scan node's marker; default hides the pin.</summary>
    public readonly struct HudScanPin
    {
        public HudScanPin(Vector2 point, string name, string sub, int accentStart, int accentEnd, int barcode,
            float alpha, bool edge, float angle)
        {
            Point = point;
            Name = name;
            Sub = sub;
            AccentStart = accentStart;
            AccentEnd = accentEnd;
            Barcode = barcode;
            Alpha = alpha;
            Edge = edge;
            Angle = angle;
        }

        public Vector2 Point { get; }
        public string Name { get; }
        public string Sub { get; }
        public int AccentStart { get; }
        public int AccentEnd { get; }
        public int Barcode { get; }
        public float Alpha { get; }
        public bool Edge { get; }
        public float Angle { get; }
    }

    public interface IHudScanView
    {
        void SetNodeCount(int count);
        void SetNode(int index, HudScanNode node);
        void SetNodeClass(int index, int labelClass);
        void SetNodeThreat(int index, bool threat);
        void HideNode(int index);
        void CutNode(int index);
        void PlayNodeAppear(int index);
        void SetScreen(Vector2 min, Vector2 max);
        void SetThreatPulse(float pulse);
        void SetSweep(float progress);
        void SetTotal(string text, bool shown);
        void SetTotalBar(float fill);
        void PlayShow();
        void PlayHide();
        void Advance(float now);
        void SetPin(int slot, HudScanPin pin);
    }

    /// <summary>The scan barcodes: a scrap header always gets the same one of Count barcodes.</summary>
    public static class HudBarcode
    {
        const int Count = 8;

        /// <summary>The barcode of a header, -1 for none.</summary>
        public static int IndexFor(string header)
        {
            if (string.IsNullOrEmpty(header)) return -1;
            uint hash = 2166136261;
            foreach (char c in header) hash = (hash ^ c) * 16777619;
            return (int)(hash % Count);
        }
    }

    public readonly struct HudPickupRowItem
    {
        HudPickupRowItem(string name, bool isScrap, int value, bool twoHanded, bool isBody, string bodyOf)
        {
            Name = name;
            IsScrap = isScrap;
            Value = value;
            TwoHanded = twoHanded;
            IsBody = isBody;
            BodyOf = bodyOf;
        }

        public static HudPickupRowItem From(string name, bool isScrap, int value, bool twoHanded, bool isBody, string bodyOf) =>
            new HudPickupRowItem(name, isScrap, value, twoHanded, isBody, bodyOf);

        public string Name { get; }
        public bool IsScrap { get; }
        public int Value { get; }
        public bool TwoHanded { get; }
        public bool IsBody { get; }
        public string BodyOf { get; }
    }

    /// <summary>Where pickup rows may stand: above the floor, below the ceiling (either may be null).</summary>
    public interface IHudPickupLane
    {
        void Read(out RectTransform floor, out RectTransform ceiling);
    }

    public interface IHudPickupRowsView
    {
        void SetLane(IHudPickupLane lane);
        void Post(in HudPickupRowItem item);
        void Clear();
    }

    public readonly struct HudDeathItem
    {
        HudDeathItem(string name, bool isScrap, int value, bool isBody, string bodyOf)
        {
            Name = name;
            IsScrap = isScrap;
            Value = value;
            IsBody = isBody;
            BodyOf = bodyOf;
        }

        public static HudDeathItem From(string name, bool isScrap, int value, bool isBody, string bodyOf) =>
            new HudDeathItem(name, isScrap, value, isBody, bodyOf);

        public string Name { get; }
        public bool IsScrap { get; }
        public int Value { get; }
        public bool IsBody { get; }
        public string BodyOf { get; }
    }

    /// <summary>The suit log of one death: who, when, where, why, and the items lost with the body.</summary>
    public sealed class HudDeathLog
    {
        readonly List<HudDeathItem> _items = new List<HudDeathItem>();

        public string Player { get; private set; }
        public int Day { get; private set; }
        public string Planet { get; private set; }
        public string Clock { get; private set; }
        public int CauseCode { get; private set; }
        public string Cause { get; private set; }
        public IReadOnlyList<HudDeathItem> Items => _items;
        /// <summary>Moves on each Begin and SettleItems.</summary>
        public int Version { get; private set; }

        public void Begin(string player, int day, string planet, string clock, int causeCode, string cause)
        {
            Player = player;
            Day = day;
            Planet = planet;
            Clock = clock;
            CauseCode = causeCode;
            Cause = cause;
            _items.Clear();
            Version++;
        }

        /// <summary>The items the body lost: the first count of these.</summary>
        public void SettleItems(HudDeathItem[] items, int count)
        {
            _items.Clear();
            for (int i = 0; i < count && items != null && i < items.Length; i++) _items.Add(items[i]);
            Version++;
        }

        /// <summary>The time of day as the game's clock shows it ("7:42 PM"); the day starts at 6 AM.</summary>
        public static string FormatClock(float normalizedTimeOfDay, float numberOfHours)
        {
            int minutes = (int)(normalizedTimeOfDay * (60f * numberOfHours)) + 360;
            int hours = minutes / 60 % 24;
            return (hours % 12 == 0 ? 12 : hours % 12) + ":" + (minutes % 60).ToString("00") + (hours < 12 ? " AM" : " PM");
        }
    }

    public interface IHudDeathScreenView
    {
        /// <summary>Whether the attachment took the stock death text over.</summary>
        bool StockClaimed { get; }
        bool InstanceAlive { get; }
        bool StockTextShowing { get; }
        void Play(HudDeathLog log, int generation);
        /// <summary>Whether the lost items should be settled by now.</summary>
        bool SettlementDue(float elapsed);
        /// <summary>Steps the screen; false once it has nothing left to advance.</summary>
        bool Advance(float elapsed);
    }

    public enum HudCheckState
    {
        Upcoming,
        Normal,
        Contained,
        Enhanced,
        Done,
        Failed,
    }

    public struct HudCheckRow
    {
        public string Text;
        public HudCheckState State;
    }

    /// <summary>What a contract card shows; its source (another mod) fills it.</summary>
    public sealed class HudContractCardState
    {
        public string Title { get; set; }
        public Sprite Icon { get; set; }
        public string IconName { get; set; }
        public IReadOnlyList<HudCheckRow> Objectives { get; set; } = Array.Empty<HudCheckRow>();
        public string Goal { get; set; }
        public string GoalContext { get; set; }
        public int MarksDone { get; set; }
        public int MarksTotal { get; set; }
        public string Timer { get; set; }
        public bool HasSide { get; set; }
        public HudCheckRow Side { get; set; }
        public int SideVisibleCharacters { get; set; } = int.MaxValue;
        public string Fault { get; set; }
        public string Result { get; set; }
        public string BeltText { get; set; }
    }

    public interface IHudContractCardSource : IHudSurfaceSource
    {
        HudContractCardState Current { get; }
        event Action Changed;
    }

    public interface IHudContractCardView
    {
        RectTransform BeltDock { get; }
        float PreferredHeight { get; }
        bool HeightIsProvisional { get; }
        void SetTitle(string text, Sprite icon);
        void SetObjective(int index, string text, HudCheckState state, bool active);
        void SetSide(string text, HudCheckState state, bool active);
        void SetSideVisibleCharacters(int count);
        void SetFault(string text, bool active);
        void SetResult(string text, bool active);
        void SetBeltShown(bool shown);
        void PlayIntro();
        void PlayHide();
    }
}
