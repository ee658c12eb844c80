// Stand-in for the game's TimeOfDay (the day clock, weather and quota) and its WeatherEffect entries: while the
// day runs, the clock advances and writes the HUD clock.
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Each frame while the day runs, Update enables only the weather effect whose index equals the
/// level's weather, then advances the clock, which reaches its cap of 1 after 720 seconds, and
/// sends it to the HUD.
/// </summary>
public class WeatherEffect
{
    public bool effectEnabled;
}

public class TimeOfDay : NetworkBehaviour
{
    const float DaySeconds = 720f;

    public static TimeOfDay Instance;
    public bool currentDayTimeStarted, insideLighting;
    public float normalizedTimeOfDay, numberOfHours = 18f;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public WeatherEffect[] effects = { new WeatherEffect(), new WeatherEffect(), new WeatherEffect(), new WeatherEffect(), new WeatherEffect(), new WeatherEffect() };
    public int profitQuota = 130, quotaFulfilled;
    public Light sunDirect;

    void Awake()
    {
        Instance = this;
        sunDirect = new GameObject("SunDirect").AddComponent<Light>();
    }

    void Update()
    {
        if (!currentDayTimeStarted) return;
        if (StartOfRound.Instance != null) SetWeather(StartOfRound.Instance.currentLevel.currentWeather);
        normalizedTimeOfDay = Mathf.Min(1f, normalizedTimeOfDay + Time.deltaTime / DaySeconds);
        if (HUDManager.Instance != null) HUDManager.Instance.SetClock(normalizedTimeOfDay, numberOfHours);
    }

    void SetWeather(LevelWeatherType weather)
    {
        currentLevelWeather = weather;
        for (int i = 0; i < effects.Length; i++) effects[i].effectEnabled = i == (int)weather;
    }
}
