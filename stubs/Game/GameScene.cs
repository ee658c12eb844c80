// Stand-in for the game's gameplay scene as a whole: not a class of the game, but the stand-in's way to load it.
// Load makes the scene active under the game's scene name and creates the game's objects in the order the scene
// holds them; each one's Awake sets its instance, as in the game. The game's input actions asset holds the five actions
// src resolves, with their default keyboard and mouse bindings.
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public static class GameScene
{
    public const string Name = "SampleSceneRelay";

    /// <summary>Loads the gameplay scene: input actions, network manager, settings, ship and round (with the local
    /// player), day clock, terminal, then the HUD. Returns the HUD.</summary>
    public static HUDManager Load()
    {
        SceneManager.LoadScene(Name);
        InputSystem.actions = new InputActionAsset(new InputActionMap("Player",
            new InputAction("Discard", "<Keyboard>/g"), new InputAction("ActivateItem", "<Mouse>/leftButton"),
            new InputAction("ItemSecondaryUse", "<Keyboard>/q"), new InputAction("ItemTertiaryUse", "<Keyboard>/e"),
            new InputAction("PingScan", "<Mouse>/rightButton")));
        if (GameNetworkManager.Instance == null) new GameObject("NetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        new GameObject("Terminal").AddComponent<Terminal>();
        return new GameObject("Systems").AddComponent<HUDManager>();
    }
}
