// Stand-in for the game's StartOfRound (the ship and the round: landing, takeoff, end of round), with the
// current moon (SelectableLevel), its weather (LevelWeatherType) and the run's stats (EndOfGameStats).
using System.Collections;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class SelectableLevel
{
    public string PlanetName = "41 Experimentation";
    public int levelID;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public class EndOfGameStats
{
    public int daysSpent;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, shipDoorsEnabled, isChallengeFile, localPlayerUsingController;
    public SelectableLevel currentLevel = new SelectableLevel();
    public EndOfGameStats gameStats = new EndOfGameStats();
    public float companyBuyingRate = 0.3f, fearLevel;
    public AudioClip HUDSystemAlertSFX;
    public DissonanceComms voiceChatModule;

    /// <summary>Sets the instance and spawns the local player, the ship's voice chat and its sounds.</summary>
    void Awake()
    {
        Instance = this;
        IsServer = true;
        HUDSystemAlertSFX = AudioClip.Create("HUDSystemAlert", 4410, 1, 44100, false);
        voiceChatModule = gameObject.AddComponent<DissonanceComms>();
        var player = new GameObject("Player");
        localPlayerController = player.AddComponent<PlayerControllerB>();
        allPlayerScripts = new[] { localPlayerController };
    }

    /// <summary>The host pulls the lever: the ship leaves orbit and lands on the current moon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (!inShipPhase) return;
        inShipPhase = false;
        ResetPlayersLoadedValueClientRpc(true);
        StartCoroutine(openingDoorsSequence());
    }

    /// <summary>Every client starts loading the moon: the loading screen shows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetPlayersLoadedValueClientRpc(bool landingShip = false)
    {
        HUDManager hud = HUDManager.Instance;
        if (!landingShip || hud == null) return;
        hud.loadingText.enabled = true;
        hud.loadingText.text = "Random seed: " + Random.Range(1, 100000000);
        hud.LoadingScreen.SetBool("IsLoading", true);
    }

    /// <summary>The landing: loading ends, the ship touches down, the planet card and quota show, the doors open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator openingDoorsSequence()
    {
        HUDManager hud = HUDManager.Instance;
        yield return new WaitForSeconds(1f);
        hud.LoadingScreen.SetBool("IsLoading", false);
        hud.loadingText.text = "";
        yield return new WaitForSeconds(2f);
        shipHasLanded = true;
        hud.planetInfoHeaderText.text = "CELESTIAL BODY: " + currentLevel.PlanetName;
        hud.planetIntroAnimator.SetTrigger("introAnimation");
        hud.planetIntroAnimator.Play("PlanetIntro"); // the game's controller takes the trigger into its intro state
        hud.quotaAnimator.SetBool("visible", true);
        hud.SetClockVisible(true);
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentDayTimeStarted = true;
        OnShipLandedMiscEvents();
        yield return new WaitForSeconds(3f);
        shipDoorsEnabled = true;
        hud.HideHUD(false);
        // The helmet boots: "SYSTEMS ONLINE" shows for a few seconds.
        GameObject systemsOnline = hud.HUDContainer.transform.Find("BottomMiddle/SystemsOnline").gameObject;
        systemsOnline.SetActive(true);
        yield return new WaitForSeconds(4f);
        systemsOnline.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
        if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Landed", "The ship has landed on " + currentLevel.PlanetName + ".");
    }

    /// <summary>The ship takes off; the round ends once it is in orbit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        if (inShipPhase || shipIsLeaving) return;
        shipIsLeaving = true;
        shipDoorsEnabled = false;
        if (HUDManager.Instance != null) HUDManager.Instance.SetClockVisible(false);
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentDayTimeStarted = false;
        EndOfGameClientRpc(0, 1, 0);
    }

    /// <summary>The server tells every client the round is over: the end-of-round sequence runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndOfGameClientRpc(int bodiesInsured, int connectedPlayersOnServer, int scrapCollected)
    {
        StartCoroutine(EndOfGame(bodiesInsured, connectedPlayersOnServer, scrapCollected));
    }

    /// <summary>The end of the round: the quota hides, the stats card shows its report page, then the rank box in its
    /// place, dead players come back, the ship is back in orbit and the card is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator EndOfGame(int bodiesInsured = 0, int connectedPlayersOnServer = 0, int scrapCollected = 0)
    {
        HUDManager hud = HUDManager.Instance;
        CanvasGroup card = hud.endgameStatsAnimator.GetComponent<CanvasGroup>();
        GameObject reportPage = hud.endgameStatsAnimator.transform.Find("Text").gameObject;
        hud.quotaAnimator.SetBool("visible", false);
        yield return new WaitForSeconds(1f);
        int dead = 0;
        foreach (PlayerControllerB player in allPlayerScripts) if (player.isPlayerDead) dead++;
        hud.FillEndGameStats(gameStats, scrapCollected);
        hud.endgameStatsAnimator.SetTrigger("displayStats");
        card.alpha = 1f;
        reportPage.SetActive(true);
        yield return new WaitForSeconds(1f);
        hud.SetPlayerLevel(localPlayerController.isPlayerDead, false, dead == allPlayerScripts.Length);
        reportPage.SetActive(false);
        if (dead > 0) hud.ApplyPenalty(dead, bodiesInsured);
        yield return new WaitForSeconds(1f);
        gameStats.daysSpent++;
        ReviveDeadPlayers();
        SetShipReadyToLand();
        card.alpha = 0f;
    }

    /// <summary>Brings every dead player back with full health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.health = 100;
            player.isInsideFactory = false;
            player.isInHangarShipRoom = true;
        }
        if (HUDManager.Instance == null) return;
        HUDManager.Instance.UpdateHealthUI(100, false);
        HUDManager.Instance.HideHUD(false);
    }

    /// <summary>The ship is in orbit and may land again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipHasLanded = false;
        shipIsLeaving = false;
    }

    /// <summary>Fired: the quota was missed, so the run starts over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        gameStats.daysSpent = 0;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.quotaFulfilled = 0;
        if (HUDManager.Instance != null) HUDManager.Instance.ShowPlayersFiredScreen(false);
    }
}
