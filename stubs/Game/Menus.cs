// Stand-in for the game's network manager (GameNetworkManager), terminal (Terminal), pause menu (QuickMenuManager, with
// its settings panel), main menu (MenuManager, with the same panel),
// settings (IngamePlayerSettings), signal translator (SignalTranslator) and scan nodes
// (ScanNodeProperties): the fields the plug-in reads and the methods it patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake()
    {
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>Leaves the game: the session's local player is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        localPlayerController = null;
    }
}

public class Terminal : NetworkBehaviour
{
    public List<int> scannedEnemyIDs = new List<int>();

    /// <summary>The local player sits at the terminal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUsingTerminal() => SetInTerminal(true);

    /// <summary>The local player leaves the terminal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal() => SetInTerminal(false);

    static void SetInTerminal(bool at)
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null) local.inTerminalMenu = at;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;

    void Awake() => SettingsPanel(transform);

    /// <summary>A menu's settings panel, as the menu prefabs hold it: a DISPLAY box (its frame, title, one button and one
    /// dropdown with its caption).</summary>
    internal static void SettingsPanel(Transform menu)
    {
        Transform panel = Rect<RectTransform>(menu, "SettingsPanel", Vector2.zero, new Vector2(800f, 600f)).transform;
        Rect<Image>(panel, "DisplayBox", new Vector2(-200f, 100f), new Vector2(240f, 150f));
        Rect<TextMeshProUGUI>(panel, "DisplayTitle", new Vector2(-200f, 160f), new Vector2(200f, 20f)).text = "DISPLAY";
        Button fullscreen = Rect<Button>(panel, "FullscreenButton", new Vector2(-200f, 110f), new Vector2(200f, 30f));
        Rect<TextMeshProUGUI>(fullscreen.transform, "Label", Vector2.zero, new Vector2(200f, 30f)).text = "Fullscreen";
        TMP_Dropdown dropdown = Rect<TMP_Dropdown>(panel, "Dropdown", new Vector2(-200f, 60f), new Vector2(200f, 30f));
        dropdown.captionText = Rect<TextMeshProUGUI>(dropdown.transform, "Label", Vector2.zero, new Vector2(200f, 30f));
    }

    static T Rect<T>(Transform parent, string name, Vector2 position, Vector2 size) where T : Component
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect.gameObject.AddComponent<T>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => CloseQuickMenu();

    /// <summary>The pause menu opens (its container is in the HUD canvas, drawn over the HUD).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu() => SetOpen(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseQuickMenu() => SetOpen(false);

    void SetOpen(bool open)
    {
        isMenuOpen = open;
        if (menuContainer != null) menuContainer.SetActive(open);
    }
}

public class MenuManager : MonoBehaviour
{
    /// <summary>The main menu starts with the same settings panel as the pause menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => QuickMenuManager.SettingsPanel(transform);
}

public class IngamePlayerSettings : MonoBehaviour
{
    public class Settings
    {
        public bool micEnabled = true, pushToTalk;
    }

    public static IngamePlayerSettings Instance;
    public Settings settings = new Settings();
    public bool flipCamera;
    Settings unsavedSettings = new Settings();
    bool changesNotApplied;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveChangedSettings()
    {
        settings = new Settings { micEnabled = unsavedSettings.micEnabled, pushToTalk = unsavedSettings.pushToTalk };
        SetChangesNotAppliedTextVisible(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DiscardChangedSettings()
    {
        unsavedSettings = new Settings { micEnabled = settings.micEnabled, pushToTalk = settings.pushToTalk };
        SetChangesNotAppliedTextVisible(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSettingsToDefault()
    {
        settings = new Settings();
        unsavedSettings = new Settings();
        SetChangesNotAppliedTextVisible(false);
    }

    /// <summary>Shows or hides the "changes not applied" mark of the settings page.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChangesNotAppliedTextVisible(bool visible = true) => changesNotApplied = visible;
}

public class SignalTranslator : NetworkBehaviour
{
    public AudioClip startTransmissionSFX = AudioClip.Create("StartTransmission", 4410, 1, 44100, false);
    public AudioClip finishTypingSFX = AudioClip.Create("FinishTyping", 4410, 1, 44100, false);
    public AudioClip[] typeTextClips = { AudioClip.Create("TypeText1", 4410, 1, 44100, false), AudioClip.Create("TypeText2", 4410, 1, 44100, false) };
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "Object";
    public int nodeType;
    public int scrapValue;
    public int creatureScanID = -1;
}
