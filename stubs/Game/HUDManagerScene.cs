// Stand-in for the game's HUD scene: the objects HUDManager's fields point at and the nodes the plug-in finds by
// name or path, built by HUDManager.Awake. Each node is a named child with a RectTransform and the component it needs.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public partial class HUDManager
{
    static TMP_FontAsset s_font;

    void BuildScene()
    {
        s_font = s_font != null ? s_font : new TMP_FontAsset { name = "HUD Font SDF" };
        UIAudio = gameObject.AddComponent<AudioSource>();
        audioListenerLowPass = gameObject.AddComponent<AudioLowPassFilter>();
        insanityScreenFilter = gameObject.AddComponent<Volume>();
        insanityScreenFilter.weight = 0f;
        helmetCondensationMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "HelmetCondensation" };
        helmetCondensationMaterial.color = new Color(1f, 1f, 1f, 0f);
        // Every sound here is a silent mono clip of 4410 samples at 44100 Hz, a tenth of a second
        // long, rather than the game's recorded audio, so anything timed by a clip's length gets
        // 0.1 s.
        scanSFX = Clip("Scan"); tipsSFX = Clip("Tip"); warningSFX = Clip("Warning"); globalNotificationSFX = Clip("GlobalNotification");
        newProfitQuotaSFX = Clip("NewProfitQuota"); reachedQuotaSFX = Clip("ReachedQuota"); OneDayToMeetQuotaSFX = Clip("OneDayLeft");
        profitQuotaDaysLeftCalmSFX = Clip("DaysLeftCalm"); displayCollectedScrapSFX = Clip("CollectedScrap"); displayCollectedScrapSFXSmall = Clip("CollectedScrapSmall");
        addToScrapTotalSFX = Clip("AddToTotal"); finishAddingToTotalSFX = Clip("FinishTotal"); radiationWarningAudio = Clip("RadiationWarning");
        meteorShowerWarningAudio = Clip("MeteorWarning");

        Canvas canvas = Make<Canvas>(transform, "Canvas");
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = Make<Camera>(transform, "UICamera");
        Transform root = canvas.transform;
        playerScreenTexture = Make<RawImage>(root, "PlayerScreen");
        playerScreenRectTransform = playerScreenTexture.rectTransform;
        HUDContainer = Make<CanvasGroup>(playerScreenTexture.transform, "HUDContainer").gameObject;
        HUDContainer.AddComponent<AspectRatioFitter>();
        Transform hud = HUDContainer.transform;
        visorCracksObject = Make<Image>(hud, "VisorCracks").gameObject;
        visorCracksObject.SetActive(false);

        // Top left: the player's vitals, the planet card and the status line.
        PlayerInfo = Element(hud, "TopLeftCorner");
        Transform corner = PlayerInfo.canvasGroup.transform;
        corner.gameObject.AddComponent<Animator>();
        Make<Image>(corner, "Self");
        selfRedCanvasGroup = Make<CanvasGroup>(corner, "SelfRed");
        selfRedCanvasGroup.gameObject.AddComponent<Image>();
        selfRedCanvasGroup.alpha = 0f;
        Make<Image>(corner, "SprintMeter").type = Image.Type.Filled;
        weightCounterAnimator = Make<Animator>(corner, "WeightUI");
        weightCounter = Text(weightCounterAnimator.transform, "Weight", "0 lb");
        PTTIcon = Make<Image>(corner, "PTTIcon");
        PTTIcon.sprite = Icon("PTTIcon");
        batteryIcon = Make<Image>(corner, "BatteryIcon");
        batteryMeter = Make<Image>(corner, "BatteryMeter");
        batteryMeter.type = Image.Type.Filled;
        Make<Image>(corner, "BatteriesOff").enabled = false;
        batteryInventoryNumber = Text(corner, "BatteryNumber", "");
        statusEffectAnimator = Make<Animator>(corner, "StatusEffects");
        statusEffectText = Text(statusEffectAnimator.transform, "StatusEffectText", "");
        planetIntroAnimator = Make<Animator>(corner, "CinematicGraphics");
        planetInfoHeaderText = Text(planetIntroAnimator.transform, "PlanetHeader", "");
        Transform infoRow = Make<RectTransform>(planetIntroAnimator.transform, "InfoRow");
        Text(infoRow, "HazardLevel", "HAZARD LEVEL:");
        planetRiskLevelText = Text(infoRow, "RiskLevel", "");
        planetInfoSummaryText = Text(planetIntroAnimator.transform, "PlanetSummary", "");

        // Bottom middle: the hotbar, the systems-online line, the control tips (a column with a small tilt).
        Inventory = Element(hud, "Inventory");
        Transform slots = Inventory.canvasGroup.transform;
        itemSlotIconFrames = new Image[4];
        itemSlotIcons = new Image[4];
        for (int i = 0; i < 4; i++)
        {
            itemSlotIconFrames[i] = Make<Image>(slots, "Slot" + i);
            itemSlotIconFrames[i].gameObject.AddComponent<Animator>();
            itemSlotIcons[i] = Make<Image>(itemSlotIconFrames[i].transform, "Icon");
            itemSlotIcons[i].enabled = false;
        }
        itemOnlySlotIconFrame = Make<Image>(slots, "UtilitySlot");
        itemOnlySlotIconFrame.gameObject.AddComponent<Animator>();
        itemOnlySlotIcon = Make<Image>(itemOnlySlotIconFrame.transform, "Icon");
        itemOnlySlotIcon.enabled = false;
        utilitySlotKeyText = Text(itemOnlySlotIconFrame.transform, "KeyText", "[Q]");
        holdingTwoHandedItem = Text(slots, "HandsFull", "Hands full");
        holdingTwoHandedItem.enabled = false;
        Transform systemsOnline = Make<RectTransform>(Make<RectTransform>(hud, "BottomMiddle"), "SystemsOnline");
        Text(systemsOnline, "TipLeft1", "SYSTEMS ONLINE");
        Make<Image>(systemsOnline, "Image (1)");
        systemsOnline.gameObject.SetActive(false);
        Tooltips = Element(hud, "Tooltips");
        Tooltips.canvasGroup.transform.localRotation = Quaternion.Euler(0f, 0f, 8f);
        controlTipLines = new TextMeshProUGUI[4];
        for (int i = 0; i < controlTipLines.Length; i++) controlTipLines[i] = Text(Tooltips.canvasGroup.transform, "Tip" + (i + 1), "");
        holdInteractionCanvasGroup = Make<CanvasGroup>(hud, "HoldInteraction");
        holdInteractionFillAmount = Make<Image>(holdInteractionCanvasGroup.transform, "FillAmount");
        holdInteractionFillAmount.type = Image.Type.Filled;

        // Special graphics: the critical-injury caption.
        Transform injury = Make<RectTransform>(Make<RectTransform>(hud, "SpecialHUDGraphics"), "CriticalInjury");
        Text(injury, "TipLeft1", "CRITICAL INJURY");
        Make<Image>(injury, "Image (1)");

        // Bottom left: the chat.
        Chat = Element(hud, "Chat");
        Make<Image>(Chat.canvasGroup.transform, "Plate");
        chatText = Text(Chat.canvasGroup.transform, "ChatText", "");
        chatTextField = Make<TMP_InputField>(Chat.canvasGroup.transform, "InputField");
        chatTextField.textComponent = Text(chatTextField.transform, "Text", "");
        typingIndicator = Text(Chat.canvasGroup.transform, "TypingIndicator", "");

        // Top right and around: clock, compass, instability counter, quota.
        Clock = Element(hud, "ProfitQuota");
        clockNumber = Text(Clock.canvasGroup.transform, "ClockNumber", "");
        clockIcon = Make<Image>(Clock.canvasGroup.transform, "ClockIcon");
        shipLeavingEarlyIcon = Make<Image>(Clock.canvasGroup.transform, "ShipLeavingEarlyIcon");
        shipLeavingEarlyIcon.enabled = false;
        Clock.targetAlpha = Clock.canvasGroup.alpha = 0f;
        Compass = Element(hud, "Compass");
        compassImage = Make<RawImage>(Compass.canvasGroup.transform, "CompassImage");
        InstabilityCounter = Element(hud, "InstabilityCounter");
        instabilityCounterNumber = Text(InstabilityCounter.canvasGroup.transform, "Number", "0");
        instabilityCounterText = Text(InstabilityCounter.canvasGroup.transform, "Text", "INSTABILITY");
        InstabilityCounter.targetAlpha = InstabilityCounter.canvasGroup.alpha = 0f;
        quotaAnimator = Make<Animator>(hud, "Quota");
        HUDQuotaNumerator = Text(quotaAnimator.transform, "Numerator", "0");
        HUDQuotaDenominator = Text(quotaAnimator.transform, "Denominator", "130");
        HUDElements = new[] { Inventory, Chat, PlayerInfo, Tooltips, InstabilityCounter, Clock, Compass };

        // Pop-ups: tips, notifications, dialogue, signal translator, loading.
        tipsPanelAnimator = Make<Animator>(hud, "TipsPanel");
        tipsPanelHeader = Text(tipsPanelAnimator.transform, "Header", "");
        tipsPanelBody = Text(tipsPanelAnimator.transform, "Body", "");
        globalNotificationAnimator = Make<Animator>(hud, "GlobalNotification");
        globalNotificationText = Text(globalNotificationAnimator.transform, "Text", "");
        dialogueBoxAnimator = Make<Animator>(hud, "DialogueBox");
        dialogueBoxSFX = dialogueBoxAnimator.gameObject.AddComponent<AudioSource>();
        dialogeBoxHeaderText = Text(dialogueBoxAnimator.transform, "Header", "");
        dialogeBoxText = Text(dialogueBoxAnimator.transform, "Text", "");
        signalTranslatorText = Text(hud, "SignalTranslatorText", "");
        LoadingScreen = Make<Animator>(root, "LoadingScreen");
        LoadingScreen.gameObject.AddComponent<CanvasGroup>();
        loadingText = Text(LoadingScreen.transform, "LoadText", "");

        // Scan: the markers, the total and the effect.
        scanEffectAnimator = Make<Animator>(root, "ScanEffect");
        scanEffectAnimator.gameObject.AddComponent<MeshRenderer>().sharedMaterial =
            new Material(Shader.Find("HDRP/Lit") ?? Shader.Create("HDRP/Lit", null, new[] { "_BaseColor" })) { name = "ScanSphere" };
        Transform scan = Make<RectTransform>(hud, "ScanNodes");
        scanElements = new RectTransform[13];
        for (int i = 0; i < scanElements.Length; i++)
        {
            scanElements[i] = Make<RectTransform>(scan, "ScanObject" + i);
            Make<Image>(scanElements[i], "Circle");
            Text(scanElements[i], "Header", "");
            Text(scanElements[i], "SubText", "");
        }
        scanInfoAnimator = Make<Animator>(hud, "ScanInfo");
        totalValueText = Text(scanInfoAnimator.transform, "TotalValue", "$0");

        // The scrap-collected boxes.
        Transform boxes = Make<RectTransform>(hud, "ScrapItems");
        ScrapItemBoxes = new ScrapItemHUDDisplay[3];
        for (int i = 0; i < ScrapItemBoxes.Length; i++)
        {
            RectTransform box = Make<RectTransform>(boxes, "ScrapItemBox" + i);
            ScrapItemBoxes[i] = new ScrapItemHUDDisplay
            {
                UIContainer = box,
                itemObjectContainer = Make<RectTransform>(box, "ItemObjectContainer"),
                headerText = Text(box, "Header", ""),
                valueText = Text(box, "Value", ""),
            };
        }

        // End of round: quota panels, report, rank, fired screen, desk sale, hold-to-leave.
        reachedProfitQuotaAnimator = Make<Animator>(hud, "ProfitQuotaPanels");
        Transform daysMask = Make<RectTransform>(Make<RectTransform>(Make<Image>(reachedProfitQuotaAnimator.transform, "DaysLeft").transform, "Viewport"), "Mask");
        profitQuotaDaysLeftText = Text(daysMask, "Text", "");
        profitQuotaDaysLeftText2 = Text(daysMask, "Text2", "");
        Transform quotaMask = Make<RectTransform>(Make<Image>(reachedProfitQuotaAnimator.transform, "NewQuota").transform, "Mask");
        newProfitQuotaText = Text(quotaMask, "Text", "");
        Text(quotaMask, "MetQuotaText", "QUOTA REACHED");
        Transform met = Make<RectTransform>(reachedProfitQuotaAnimator.transform, "MetQuota");
        reachedProfitQuotaBonusText = Text(Make<Image>(met, "Image").transform, "BonusText", "");
        endgameStatsAnimator = Make<Animator>(root, "EndgameStats");
        endgameStatsAnimator.gameObject.AddComponent<CanvasGroup>().alpha = 0f; // shown by the end-of-round sequence
        Transform card = endgameStatsAnimator.transform;
        Make<Image>(card, "BGBoxes");
        Make<Image>(card, "Lines");
        Transform report = Make<Image>(card, "Text").transform;
        Transform penalty = Make<RectTransform>(card, "Penalty");
        Make<Image>(penalty, "Image");
        Text(penalty, "Header", "FINES");
        Make<Image>(penalty, "DividingLine");
        Transform totals = Make<RectTransform>(penalty, "PointTotalsContainer");
        Make<Image>(penalty, "Image (1)");
        statsUIElements = new EndOfGameStatUIElements
        {
            playerNamesText = new TextMeshProUGUI[4],
            playerNotesText = new TextMeshProUGUI[4],
            playerStates = new Image[4],
            gradeLetter = Text(report, "GradeLetter", ""),
            quotaNumerator = Text(report, "QuotaNumerator", ""),
            quotaDenominator = Text(report, "QuotaDenominator", ""),
            penaltyAddition = Text(totals, "PenaltyAddition", ""),
            penaltyTotal = Text(totals, "PenaltyTotal", ""),
            challengeCollectedText = Text(report, "ChallengeCollected", ""),
            challengeRankText = Text(report, "ChallengeRank", ""),
        };
        for (int i = 0; i < 4; i++)
        {
            Transform row = Make<RectTransform>(report, "PlayerSlot" + i);
            statsUIElements.playerNamesText[i] = Text(row, "Name", "");
            statsUIElements.playerNotesText[i] = Text(row, "Notes", "");
            statsUIElements.playerStates[i] = Make<Image>(row, "State");
        }
        Text(report, "AllDead", "").enabled = false;
        EndOfRunStatsText = Text(report, "EndOfRunStats", "");
        playerLevelBoxAnimator = Make<Animator>(card, "LevelUp");
        Transform level = playerLevelBoxAnimator.transform;
        Make<Image>(level, "Image");
        Make<Image>(level, "Image (2)");
        playerLevelMeter = Make<Image>(level, "LevelUpMeter");
        playerLevelMeter.type = Image.Type.Filled;
        playerLevelText = Text(level, "Header (1)", "");
        playerLevelXPCounter = Text(level, "Total", "");
        Make<Image>(level, "LevelUpBox");
        gameOverAnimator = Make<Animator>(root, "GameOverScreen");
        playersFiredAnimator = Make<Animator>(root, "PlayersFired");
        playersFiredAnimator.gameObject.AddComponent<CanvasGroup>().alpha = 0f; // shown by ShowPlayersFiredScreen
        Transform fired = Make<Image>(playersFiredAnimator.transform, "MaskImage").transform;
        Text(fired, "Title", "YOU ARE FIRED");
        Text(fired, "Body", "The crew did not meet the profit quota by the deadline.");
        Make<RectTransform>(playersFiredAnimator.transform, "Stats");
        moneyRewardsAnimator = Make<Animator>(hud, "MoneyRewards");
        moneyRewardsListText = Text(moneyRewardsAnimator.transform, "ListText", "");
        moneyRewardsTotalText = Text(moneyRewardsAnimator.transform, "TotalText", "");
        rewardsScrollbar = Make<Scrollbar>(moneyRewardsAnimator.transform, "Scrollbar");
        holdButtonToEndGameEarlyText = Text(hud, "HoldToLeaveText", "");
        holdButtonToEndGameEarlyVotesText = Text(hud, "HoldToLeaveVotes", "");
        holdButtonToEndGameEarlyMeter = Make<Image>(holdButtonToEndGameEarlyText.transform, "Meter");

        // Spectating, adverts, build mode, device change and debug lines.
        spectatingPlayerText = Text(root, "SpectatingPlayer", "");
        spectatorTipText = Text(root, "SpectatorTip", "");
        advertTopText = Text(root, "AdvertTop", "");
        advertBottomText = Text(root, "AdvertBottom", "");
        buildModeControlTip = Text(hud, "BuildModeControlTip", "");
        deviceChangeText = Text(root, "DeviceChange", "");
        debugText = Text(root, "DebugText", "");
        errorLogText = Text(root, "ErrorLog", "");

        // The cursor and tip under the crosshair belong to the player; the HUD holds them.
        Transform cursor = Make<RectTransform>(hud, "PlayerCursor");
        cursorIcon = Make<Image>(cursor, "Cursor");
        cursorIcon.enabled = false;
        cursorTip = Text(cursor, "CursorTip", "");
        sprintMeter = corner.Find("SprintMeter").GetComponent<Image>();
        quickMenu = Make<RectTransform>(Make<RectTransform>(root, "QuickMenu"), "MenuContainer").gameObject;
        quickMenu.SetActive(false);
        // The game's scene already holds these player references; here they are wired at run time.
        // This call wires them when the local player exists before the HUD, and the player's Awake
        // wires them when the player is built after it.
        LinkPlayer(StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null);
    }

    Image cursorIcon, sprintMeter;
    GameObject quickMenu;
    TextMeshProUGUI cursorTip;

    /// <summary>Points the local player's HUD fields (cursor, tip, sprint meter, pause menu) at this HUD, as the scene does.</summary>
    internal void LinkPlayer(PlayerControllerB player)
    {
        if (player == null) return;
        player.cursorIcon = cursorIcon;
        player.cursorTip = cursorTip;
        player.sprintMeterUI = sprintMeter;
        player.quickMenuManager.menuContainer = quickMenu;
    }

    /// <summary>A blank 4x4 sprite standing in for a HUD icon.</summary>
    internal static Sprite Icon(string name)
    {
        Sprite sprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

    static T Make<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    static HUDElement Element(Transform parent, string name) => new HUDElement { canvasGroup = Make<CanvasGroup>(parent, name) };

    static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        TextMeshProUGUI label = Make<TextMeshProUGUI>(parent, name);
        label.font = s_font;
        label.text = text;
        return label;
    }
}
