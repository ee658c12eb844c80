// The example host: it plays the mod loader (BepInEx's chainloader), the engine's frame loop and the game, and
// no more. It loads SYVADEX.dll from its own folder as the chainloader does, lets the game stand-in build its
// scene, then reads one game or engine event per line from a script file or standard input.
//   dotnet run --project stubs/Host -- [script] [--config <folder>] [--plugin <guid>]...
// Commands (# starts a comment):
//   frames N | seconds S          run frames
//   press KEY                     press a key for one frame (UnityEngine.InputSystem.Key name)
//   hold ACTION | letgo ACTION    hold down or let go of the control bound to one of the game's input actions (e.g. PingScan)
//   rebind ACTION PATH            bind an input action to another control path (e.g. Discard <Keyboard>/x), as the key settings do
//   set [Section] Key = Value     set a config value;   config [Section] Key   print it
//   plugin GUID                   announce another loaded mod
//   damage N [Cause] | heal N | die [Cause]
//   fear X | insanity X           the fear level (as a close monster raises it); the local player's insanity as a share of its maximum
//   gore X Y Z                    an enemy hit bursts BloodVFX gore X right, Y up, Z ahead (metres) of the player's eyes, sprayed at them
//   pickup SLOT NAME | switch SLOT
//   collect VALUE NAME            a scrap item (with its model) of that value reaches the ship: queued and shown as collected
//   terminal open|leave | pause open|close   (the core's terminal signal follows the terminal)
//   turret on|off                 the local player focuses a turret or lets go (the core's turret signal)
//   scannode TYPE VALUE HEADER    put a scan node (1 creature, 2 scrap) beside the player;  scan
//   land | takeoff | report       land the ship; take off (the round ends with its report); the report alone
//   tree PATH                     print the objects under PATH with active state, alpha, text and the clips playing
//   disconnect                    leave the game (the session's local player is gone)
//   destroy NAME                  destroy a root object by name (as another mod's Find-based cleanup does)
//   quit
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

static class Program
{
    static BaseUnityPlugin s_plugin;

    static int Main(string[] args)
    {
        string script = null, config = Path.Combine(Directory.GetCurrentDirectory(), "host-config");
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--config") config = args[++i];
            else if (args[i] == "--plugin") Announce(args[++i]);
            else script = args[i];
        }
        Directory.CreateDirectory(config);
        Paths.ConfigPath = config;

        LoadPlugins();
        GameScene.Load();
        EngineLoop.Frame();

        TextReader input = script == null ? Console.In : new StreamReader(script);
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try
            {
                if (!Run(line)) return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("  ! " + e.Message);
            }
        }
        EngineLoop.Quit();
        return 0;
    }

    /// <summary>As the chainloader: every [BepInPlugin] class of the plug-in assemblies beside the host goes onto one manager object
    /// (of the game stand-in's assembly, only the stand-ins of mods announced with --plugin).</summary>
    static void LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ZENRIRIXBloodFX.dll")); // BloodVFX's assembly, a mod beside it
        foreach (Type type in typeof(GameScene).Assembly.GetTypes()
            .Where(t => t.GetCustomAttribute<BepInPlugin>() is BepInPlugin p && Chainloader.PluginInfos.ContainsKey(p.GUID)))
            manager.AddComponent(type);
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SYVADEX.dll"));
        foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            s_plugin = (BaseUnityPlugin)manager.AddComponent(type);
    }

    static void Announce(string guid) =>
        Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };

    static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;

    static bool Run(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(w[0].Length).Trim();
        switch (w[0])
        {
            case "frames": EngineLoop.RunFrames(int.Parse(w[1])); break;
            case "seconds": EngineLoop.RunSeconds(float.Parse(w[1])); break;
            case "press":
                Key key = Enum.Parse<Key>(w[1], true);
                Keyboard.current.Press(key);
                EngineLoop.Frame();
                Keyboard.current.Release(key);
                EngineLoop.Frame();
                break;
            case "hold": case "letgo": InputSystem.actions.FindAction(w[1], true).Held = w[0] == "hold"; break;
            case "rebind":
                InputAction action = InputSystem.actions.FindAction(w[1], true);
                action.ApplyBindingOverride(0, w[2]);
                Console.WriteLine("  " + action.name + " = " + action.GetBindingDisplayString(0));
                break;
            case "set":
                ConfigEntryOf(rest.Substring(0, rest.IndexOf('=')), out var entry).SetSerializedValue(rest.Substring(rest.IndexOf('=') + 1).Trim());
                Console.WriteLine("  " + entry.Definition.Key + " = " + entry.GetSerializedValue());
                break;
            case "config":
                ConfigEntryOf(rest, out var shown);
                Console.WriteLine("  " + shown.Definition.Key + " = " + shown.GetSerializedValue());
                break;
            case "plugin": Announce(w[1]); break;
            case "damage": Player.DamagePlayer(int.Parse(w[1]), w.Length > 2 ? Enum.Parse<CauseOfDeath>(w[2], true) : CauseOfDeath.Unknown); break;
            case "heal":
                Player.health = Math.Min(100, Player.health + int.Parse(w[1]));
                HUDManager.Instance.UpdateHealthUI(Player.health, false);
                break;
            case "fear": StartOfRound.Instance.fearLevel = float.Parse(w[1]); break;
            case "insanity": Player.insanityLevel = Player.maxInsanityLevel * float.Parse(w[1]); break;
            case "die": Player.KillPlayer(w.Length > 1 ? Enum.Parse<CauseOfDeath>(w[1], true) : CauseOfDeath.Unknown); break;
            case "gore":
                Transform eyes = Player.gameplayCamera.transform;
                Vector3 at = eyes.TransformPoint(new Vector3(float.Parse(w[1]), float.Parse(w[2]), float.Parse(w[3])));
                ZENRIRIXCompany.Experience.BloodFX.BloodFXGoreSignal.Raise(at, eyes.position - at, 1f, false, new Color(0.5f, 0f, 0f, 1f));
                break;
            case "pickup":
                string name = string.Join(" ", w.Skip(2));
                var item = new GameObject(name).AddComponent<GrabbableObject>();
                item.itemProperties = new Item { itemName = name };
                Player.SwitchToItemSlot(int.Parse(w[1]), item);
                break;
            case "collect":
                string scrapName = string.Join(" ", w.Skip(2));
                var scrap = new GameObject(scrapName).AddComponent<GrabbableObject>();
                scrap.itemProperties = new Item { itemName = scrapName, isScrap = true, spawnPrefab = new GameObject(scrapName + " model") };
                scrap.scrapValue = int.Parse(w[1]);
                HUDManager.Instance.itemsToBeDisplayed.Add(scrap);
                HUDManager.Instance.DisplayNewScrapFound();
                break;
            case "switch": Player.SwitchToItemSlot(int.Parse(w[1])); break;
            case "terminal":
                if (w[1] == "open") UnityEngine.Object.FindObjectOfType<Terminal>().BeginUsingTerminal();
                else UnityEngine.Object.FindObjectOfType<Terminal>().QuitTerminal();
                ZENRIRIXCore.Modules.Hud.TerminalUseSignal.Set(w[1] == "open");
                break;
            case "turret": ZENRIRIXCore.Modules.Hud.TurretFocusSignal.Set(w[1] == "on"); break;
            case "pause":
                if (w[1] == "open") Player.quickMenuManager.OpenQuickMenu();
                else Player.quickMenuManager.CloseQuickMenu();
                break;
            case "scannode":
                var node = new GameObject("ScanNode " + w[3]).AddComponent<ScanNodeProperties>();
                node.nodeType = int.Parse(w[1]);
                node.scrapValue = int.Parse(w[2]);
                node.headerText = string.Join(" ", w.Skip(3));
                node.transform.position = Player.transform.position + Vector3.forward * 3f;
                break;
            case "scan": HUDManager.Instance.PingScan_performed(); break;
            case "land": StartOfRound.Instance.StartGame(); break;
            case "takeoff": StartOfRound.Instance.ShipLeave(); break;
            case "report": HUDManager.Instance.FillEndGameStats(StartOfRound.Instance.gameStats); break;
            case "tree": Print(GameObject.Find(rest)?.transform ?? FindRoot(rest), 1); break;
            case "disconnect": GameNetworkManager.Instance.Disconnect(); break;
            case "destroy": UnityEngine.Object.Destroy(GameObject.Find(rest)); break;
            case "quit":
                EngineLoop.Quit();
                int left = HarmonyLib.Harmony.GetAllPatchedMethods()
                    .Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(s_plugin.Info.Metadata.GUID));
                Console.WriteLine($"  patched methods left under {s_plugin.Info.Metadata.GUID}: {left}");
                return false;
            default: Console.WriteLine("  ! unknown command"); break;
        }
        return true;
    }

    static BepInEx.Configuration.ConfigEntryBase ConfigEntryOf(string text, out BepInEx.Configuration.ConfigEntryBase entry)
    {
        int close = text.IndexOf(']');
        string section = text.Substring(1, close - 1).Trim(), key = text.Substring(close + 1).Trim();
        entry = s_plugin.Config[section, key] ?? throw new ArgumentException($"no setting [{section}] {key}");
        return entry;
    }

    static Transform FindRoot(string path)
    {
        foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.root.gameObject).Distinct())
        {
            if (go.name == path) return go.transform;
            if (path.StartsWith(go.name + "/") && go.transform.Find(path.Substring(go.name.Length + 1)) is Transform t) return t;
        }
        throw new ArgumentException("no object at " + path);
    }

    static void Print(Transform t, int depth)
    {
        string text = t.GetComponent<TMP_Text>() is TMP_Text tmp && !string.IsNullOrEmpty(tmp.text) ? $" \"{tmp.text.Replace("\n", "\\n")}\"" : "";
        string alpha = t.GetComponent<CanvasGroup>() is CanvasGroup g ? $" alpha={g.alpha:0.##}"
            : t.GetComponent<Graphic>() is Graphic gr ? $" alpha={gr.canvasRenderer.GetInheritedAlpha() * gr.color.a:0.##}" : "";
        string sound = string.Concat(t.GetComponents<AudioSource>().Where(a => a.isPlaying && a.clip != null).Select(a => " playing=" + a.clip.name));
        Console.WriteLine(new string(' ', depth * 2) + t.name + (t.gameObject.activeInHierarchy ? "" : " (inactive)") + alpha + text + sound);
        foreach (Transform child in t) Print(child, depth + 1);
    }
}
