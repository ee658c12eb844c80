// Stand-in for the game's HUDManager (the player's HUD) and its HUDElement, ScrapItemHUDDisplay and
// EndOfGameStatUIElements: Awake sets the instance and builds the HUD scene (HUDManagerScene.cs); the methods the
// plug-in patches do the game's part on that scene.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>A HUD part that fades: its CanvasGroup eases toward targetAlpha.</summary>
public class HUDElement
{
    public CanvasGroup canvasGroup;
    public float targetAlpha = 1f;
}

/// <summary>One "collected" box of the scrap pop-up.</summary>
public class ScrapItemHUDDisplay
{
    public RectTransform UIContainer;
    public Transform itemObjectContainer;
    public TextMeshProUGUI headerText, valueText;
}

/// <summary>The texts and graphics of the end-of-round report.</summary>
public class EndOfGameStatUIElements
{
    public TextMeshProUGUI[] playerNamesText, playerNotesText;
    public Image[] playerStates;
    public TextMeshProUGUI gradeLetter, quotaNumerator, quotaDenominator, penaltyAddition, penaltyTotal, challengeCollectedText, challengeRankText;
}

public partial class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    public GameObject HUDContainer;
    public HUDElement[] HUDElements;
    public HUDElement Inventory, Chat, PlayerInfo, Tooltips, InstabilityCounter, Clock, Compass;

    public Image[] itemSlotIcons, itemSlotIconFrames;
    public Image itemOnlySlotIcon, itemOnlySlotIconFrame, batteryIcon, batteryMeter, clockIcon, shipLeavingEarlyIcon, PTTIcon;
    public Image holdInteractionFillAmount, holdButtonToEndGameEarlyMeter, playerLevelMeter;
    public TextMeshProUGUI utilitySlotKeyText, holdingTwoHandedItem, batteryInventoryNumber, weightCounter, clockNumber;
    public TextMeshProUGUI chatText, typingIndicator;
    public TextMeshProUGUI[] controlTipLines;
    public TMP_InputField chatTextField;
    public TextMeshProUGUI instabilityCounterNumber, instabilityCounterText, statusEffectText, globalNotificationText;
    public TextMeshProUGUI tipsPanelHeader, tipsPanelBody, dialogeBoxHeaderText, dialogeBoxText, signalTranslatorText;
    public TextMeshProUGUI planetInfoHeaderText, planetInfoSummaryText, planetRiskLevelText, loadingText, totalValueText;
    public TextMeshProUGUI HUDQuotaNumerator, HUDQuotaDenominator, newProfitQuotaText, profitQuotaDaysLeftText, profitQuotaDaysLeftText2, reachedProfitQuotaBonusText;
    public TextMeshProUGUI moneyRewardsListText, moneyRewardsTotalText, EndOfRunStatsText, playerLevelText, playerLevelXPCounter;
    public TextMeshProUGUI holdButtonToEndGameEarlyText, holdButtonToEndGameEarlyVotesText, spectatingPlayerText, spectatorTipText;
    public TextMeshProUGUI advertTopText, advertBottomText, buildModeControlTip, deviceChangeText, debugText, errorLogText;
    public Animator weightCounterAnimator, planetIntroAnimator, quotaAnimator, reachedProfitQuotaAnimator, playersFiredAnimator;
    public Animator endgameStatsAnimator, gameOverAnimator, playerLevelBoxAnimator, moneyRewardsAnimator, LoadingScreen;
    public Animator tipsPanelAnimator, globalNotificationAnimator, statusEffectAnimator, dialogueBoxAnimator, scanEffectAnimator, scanInfoAnimator;
    public CanvasGroup selfRedCanvasGroup, holdInteractionCanvasGroup;
    public float holdFillAmount, playerPingingScan;
    public RawImage compassImage, playerScreenTexture;
    public RectTransform playerScreenRectTransform;
    public RectTransform[] scanElements;
    public Dictionary<RectTransform, ScanNodeProperties> scanNodes = new Dictionary<RectTransform, ScanNodeProperties>();
    public int totalScrapScanned;
    public ScrapItemHUDDisplay[] ScrapItemBoxes;
    public List<GrabbableObject> itemsToBeDisplayed = new List<GrabbableObject>();
    public EndOfGameStatUIElements statsUIElements;
    public Scrollbar rewardsScrollbar;
    public GameObject visorCracksObject;
    public Material helmetCondensationMaterial;
    public bool increaseHelmetCondensation;
    public Volume insanityScreenFilter;
    public AudioSource UIAudio, dialogueBoxSFX;
    public AudioLowPassFilter audioListenerLowPass;
    public AudioClip scanSFX, tipsSFX, warningSFX, globalNotificationSFX, newProfitQuotaSFX, reachedQuotaSFX, OneDayToMeetQuotaSFX;
    public AudioClip profitQuotaDaysLeftCalmSFX, displayCollectedScrapSFX, displayCollectedScrapSFXSmall, addToScrapTotalSFX;
    public AudioClip finishAddingToTotalSFX, radiationWarningAudio, meteorShowerWarningAudio;

    const float ScanRange = 80f;

    int nextBoxIndex, bottomBoxIndex;
    bool hudHidden;
    Terminal terminalScript;
    int previousHours;

    void Awake()
    {
        Instance = this;
        BuildScene();
    }

    /// <summary>The HUD starts: the terminal is found and the hidden pop-ups are laid out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        terminalScript = FindObjectOfType<Terminal>();
        foreach (RectTransform element in scanElements) element.gameObject.SetActive(false);
        foreach (ScrapItemHUDDisplay box in ScrapItemBoxes) box.UIContainer.gameObject.SetActive(false);
        ClearControlTips();
    }

    /// <summary>Each frame: elements ease toward their target alpha, the helmet mists, scan markers follow their nodes, the
    /// insanity filter follows the round's fear level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        foreach (HUDElement element in HUDElements)
            element.canvasGroup.alpha = Mathf.MoveTowards(element.canvasGroup.alpha, element.targetAlpha, Time.deltaTime * 4f);
        Color mist = helmetCondensationMaterial.color;
        mist.a = Mathf.Clamp01(mist.a + (increaseHelmetCondensation ? 1f : -1f) * Time.deltaTime * 0.2f);
        helmetCondensationMaterial.color = mist;
        playerPingingScan = Mathf.Max(0f, playerPingingScan - Time.deltaTime);
        UnderwaterScreenFilters();
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local == null) return;
        UpdateScanNodes(local);
        insanityScreenFilter.weight = StartOfRound.Instance != null ? Mathf.Clamp01(StartOfRound.Instance.fearLevel) : 0f;
    }

    /// <summary>Lowers the listener's low-pass cutoff while the local player is under water.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnderwaterScreenFilters()
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        bool under = local != null && local.isUnderwater;
        audioListenerLowPass.enabled = under;
        audioListenerLowPass.cutoffFrequency = under ? 700f : 20000f;
    }

    /// <summary>Hides or shows the whole HUD (death, cut-scenes).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideHUD(bool hide)
    {
        hudHidden = hide;
        HUDContainer.GetComponent<CanvasGroup>().alpha = hide ? 0f : 1f;
    }

    /// <summary>The health display: the self figure reddens, and hits or a heal out of danger play the vitals animation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
        Animator vitals = PlayerInfo.canvasGroup.GetComponent<Animator>();
        if (hurtPlayer && health > 0) vitals.SetTrigger(health < 20 ? "CriticalHit" : "SmallHit");
        else if (!hurtPlayer && health >= 20 && selfRedCanvasGroup.alpha > 0.5f) vitals.SetTrigger("HealFromCritical");
        selfRedCanvasGroup.alpha = Mathf.Clamp01((100 - health) / 100f);
        SetCracksOnVisor(health);
    }

    /// <summary>The visor cracks show while health is low.</summary>
    public void SetCracksOnVisor(float health) => visorCracksObject.SetActive(health < 50f);

    /// <summary>Writes the carried weight in pounds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeightCounter()
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local == null) return;
        int pounds = Mathf.RoundToInt(Mathf.Clamp(local.carryWeight - 1f, 0f, 100f) * 105f);
        weightCounter.text = pounds + " lb";
    }

    /// <summary>Writes the clock text for the time of day ("7:42 PM").</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string SetClock(float timeNormalized, float numberOfHours, bool createNewLine = true)
    {
        int minutes = (int)(timeNormalized * (60f * numberOfHours)) + 360;
        int hours = minutes / 60 % 24;
        previousHours = hours;
        string text = (hours % 12 == 0 ? 12 : hours % 12) + ":" + (minutes % 60).ToString("00") + (createNewLine ? "\n" : " ") + (hours < 12 ? "AM" : "PM");
        clockNumber.text = text;
        return text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetClockVisible(bool visible)
    {
        Clock.targetAlpha = visible ? 1f : 0f;
    }

    /// <summary>Shows an element at once, then fades it to endAlpha after the delay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PingHUDElement(HUDElement element, float delay = 2f, float startAlpha = 1f, float endAlpha = 0.2f)
    {
        element.targetAlpha = startAlpha;
        StartCoroutine(FadeUIElement(element, delay, endAlpha));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator FadeUIElement(HUDElement element, float delay, float endAlpha)
    {
        yield return new WaitForSeconds(delay);
        element.targetAlpha = endAlpha;
    }

    /// <summary>Whether a tip may show (a saved tip shows once).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanTipDisplay(bool isWarning, bool useSave, string prefsKey)
    {
        return !useSave || shownTips.Add(prefsKey);
    }

    readonly HashSet<string> shownTips = new HashSet<string>();

    /// <summary>Shows a tip (or warning) in the tips panel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (!CanTipDisplay(isWarning, useSave, prefsKey)) return;
        tipsPanelHeader.text = headerText;
        tipsPanelBody.text = bodyText;
        tipsPanelAnimator.SetTrigger(isWarning ? "TriggerWarning" : "TriggerHint");
        UIAudio.PlayOneShot(isWarning ? warningSFX : tipsSFX);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayGlobalNotification(string displayText)
    {
        globalNotificationText.text = displayText;
        globalNotificationAnimator.SetTrigger("TriggerNotif");
        UIAudio.PlayOneShot(globalNotificationSFX);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayStatusEffect(string statusEffect)
    {
        statusEffectText.text = statusEffect;
        statusEffectAnimator.SetTrigger("IndicateStatus");
    }

    /// <summary>Control tip lines: one line, several at once, or none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeControlTip(int toolTipNumber, string changeTo, bool clearAllOther = false)
    {
        if (clearAllOther) ClearControlTips();
        controlTipLines[toolTipNumber].text = changeTo;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        ClearControlTips();
        int first = holdingItem ? 1 : 0;
        if (holdingItem && itemProperties != null) controlTipLines[0].text = "Drop " + itemProperties.itemName + " : [G]";
        for (int i = 0; i < allLines.Length && first + i < controlTipLines.Length; i++) controlTipLines[first + i].text = allLines[i];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearControlTips()
    {
        foreach (TextMeshProUGUI line in controlTipLines) line.text = "";
    }

    /// <summary>The scan key: every scan node in range gets a marker, creatures are logged, the scrap total shows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PingScan_performed()
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local == null || local.isPlayerDead || playerPingingScan > 0f) return;
        playerPingingScan = 0.3f;
        scanEffectAnimator.SetTrigger("scan");
        UIAudio.PlayOneShot(scanSFX);
        totalScrapScanned = 0;
        foreach (ScanNodeProperties node in FindObjectsOfType<ScanNodeProperties>())
        {
            if (Vector3.Distance(node.transform.position, local.transform.position) > ScanRange) continue;
            AssignNodeToUIElement(node);
            if (node.nodeType == 1) AttemptScanNewCreature(node.creatureScanID);
            if (node.nodeType == 2) totalScrapScanned += node.scrapValue;
        }
        totalValueText.text = "$" + totalScrapScanned;
        scanInfoAnimator.SetBool("display", totalScrapScanned > 0);
    }

    /// <summary>Gives a scan node the first free marker, with its header and sub text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignNodeToUIElement(ScanNodeProperties node)
    {
        if (scanNodes.ContainsValue(node)) return;
        foreach (RectTransform element in scanElements)
        {
            if (scanNodes.ContainsKey(element)) continue;
            scanNodes.Add(element, node);
            TextMeshProUGUI[] texts = element.GetComponentsInChildren<TextMeshProUGUI>(true);
            texts[0].text = node.headerText;
            texts[1].text = node.nodeType == 2 ? "Value: $" + node.scrapValue : "";
            element.gameObject.SetActive(true);
            return;
        }
    }

    /// <summary>Markers follow their nodes; a node gone or out of range frees its marker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateScanNodes(PlayerControllerB playerScript)
    {
        foreach (RectTransform element in scanElements)
        {
            if (!scanNodes.TryGetValue(element, out ScanNodeProperties node)) continue;
            if (node == null || Vector3.Distance(node.transform.position, playerScript.transform.position) > ScanRange)
            {
                scanNodes.Remove(element);
                element.gameObject.SetActive(false);
                continue;
            }
            Camera camera = playerScript.gameplayCamera;
            Vector3 view = camera != null ? camera.WorldToViewportPoint(node.transform.position) : Vector3.zero;
            element.anchoredPosition = new Vector2(view.x * Screen.width, view.y * Screen.height);
        }
    }

    /// <summary>A creature scanned for the first time goes into the terminal's bestiary.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttemptScanNewCreature(int enemyID)
    {
        if (terminalScript == null || terminalScript.scannedEnemyIDs.Contains(enemyID)) return;
        terminalScript.scannedEnemyIDs.Add(enemyID);
        DisplayGlobalNotification("New creature data sent to terminal!");
    }

    /// <summary>Shows the next collected item in the next scrap box, with a copy of its model in place of the last one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayNewScrapFound()
    {
        if (itemsToBeDisplayed.Count == 0) return;
        GrabbableObject item = itemsToBeDisplayed[0];
        itemsToBeDisplayed.RemoveAt(0);
        ScrapItemHUDDisplay box = ScrapItemBoxes[nextBoxIndex];
        box.headerText.text = (item.itemProperties != null ? item.itemProperties.itemName : item.name) + " collected!";
        box.valueText.text = "Value: $" + item.scrapValue;
        foreach (Transform shown in box.itemObjectContainer) Destroy(shown.gameObject);
        if (item.itemProperties != null && item.itemProperties.spawnPrefab != null) Instantiate(item.itemProperties.spawnPrefab, box.itemObjectContainer);
        box.UIContainer.gameObject.SetActive(true);
        UIAudio.PlayOneShot(item.scrapValue >= 80 ? displayCollectedScrapSFX : displayCollectedScrapSFXSmall);
        bottomBoxIndex = nextBoxIndex;
        nextBoxIndex = (nextBoxIndex + 1) % ScrapItemBoxes.Length;
    }

    /// <summary>The company's payment for items sold at the desk.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayCreditsEarning(int creditsEarned, GrabbableObject[] objectsSold, int newGroupCredits)
    {
        var lines = new System.Text.StringBuilder();
        foreach (GrabbableObject item in objectsSold)
            lines.Append(item.itemProperties != null ? item.itemProperties.itemName : item.name).Append(" : $").Append(item.scrapValue).Append('\n');
        moneyRewardsListText.text = lines.ToString();
        moneyRewardsTotalText.text = "TOTAL: $" + creditsEarned;
        moneyRewardsAnimator.SetTrigger("showRewards");
    }

    /// <summary>Fills the end-of-round report.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillEndGameStats(EndOfGameStats stats, int scrapCollected = 0)
    {
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : new PlayerControllerB[0];
        for (int i = 0; i < statsUIElements.playerNamesText.Length; i++)
        {
            PlayerControllerB player = i < players.Length ? players[i] : null;
            statsUIElements.playerNamesText[i].text = player != null ? player.playerUsername : "";
            statsUIElements.playerNotesText[i].text = player != null && player.isPlayerDead ? "Deceased" : "";
            statsUIElements.playerStates[i].enabled = player != null;
        }
        int quota = TimeOfDay.Instance != null ? TimeOfDay.Instance.profitQuota : 0;
        statsUIElements.quotaNumerator.text = scrapCollected.ToString();
        statsUIElements.quotaDenominator.text = quota.ToString();
        statsUIElements.gradeLetter.text = scrapCollected >= quota ? "A" : scrapCollected > 0 ? "C" : "F";
        statsUIElements.penaltyAddition.text = "";
        statsUIElements.penaltyTotal.text = "";
    }

    /// <summary>The fine for bodies left behind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPenalty(int playersDead, int bodiesInsured)
    {
        int percent = (playersDead - bodiesInsured) * 20 + bodiesInsured * 8;
        statsUIElements.penaltyAddition.text = playersDead + " casualties: -" + percent + "%";
        statsUIElements.penaltyTotal.text = "DUE: -" + percent + "%";
    }

    /// <summary>The rank box after the report.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerLevel(bool isDead, bool mostProfitable, bool allPlayersDead)
    {
        playerLevelText.text = "Intern";
        playerLevelXPCounter.text = (isDead ? 0 : mostProfitable ? 20 : 10) + " XP";
        playerLevelMeter.fillAmount = isDead ? 0f : 0.1f;
        playerLevelBoxAnimator.SetTrigger(allPlayersDead ? "LevelDown" : "LevelUp");
    }

    /// <summary>The days left to meet the quota.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayDaysLeft(int daysLeft)
    {
        if (daysLeft < 0) return;
        profitQuotaDaysLeftText.text = daysLeft + " DAYS LEFT";
        profitQuotaDaysLeftText2.text = daysLeft + " DAYS LEFT";
        reachedProfitQuotaAnimator.Play(daysLeft <= 1 ? "NewQuotaDaysLeft" : "DaysLeft");
        UIAudio.PlayOneShot(daysLeft <= 1 ? OneDayToMeetQuotaSFX : profitQuotaDaysLeftCalmSFX);
    }

    /// <summary>The quota was met: the new quota and the overtime bonus show.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayNewDeadline(int overtimeBonus)
    {
        int quota = TimeOfDay.Instance != null ? TimeOfDay.Instance.profitQuota : 0;
        reachedProfitQuotaBonusText.text = "Overtime bonus: $" + overtimeBonus;
        newProfitQuotaText.text = "$" + quota;
        reachedProfitQuotaAnimator.SetBool("display", true);
        UIAudio.PlayOneShot(reachedQuotaSFX);
    }

    /// <summary>The crew was fired (or the fired screen closes).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPlayersFiredScreen(bool show)
    {
        playersFiredAnimator.SetBool("gameOver", show);
        playersFiredAnimator.GetComponent<CanvasGroup>().alpha = show ? 1f : 0f;
    }
}
