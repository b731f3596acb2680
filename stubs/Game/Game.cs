// Stand-in for the game's global services (Menu, Online, PlayerInput and its generated input actions) and the
// mod loader's MycoMod attribute: plain replacements so the plug-in runs outside the game.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

[Flags]
public enum ModFlags
{
    None = 0,
    ClientSide = 1,
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class MycoModAttribute : Attribute
{
    public MycoModAttribute(string id, ModFlags flags)
    {
        Id = id;
        Flags = flags;
    }

    public string Id { get; }
    public ModFlags Flags { get; }
}

public class Menu : MonoBehaviour
{
    public static Menu Instance { get; internal set; }

    // stand-in only: the setter.
    public bool IsOpen { get; set; }

    private void Awake() => Instance = this;
}

public static class Online
{
    // stand-in only: the setter.
    public static ulong LobbyID { get; set; }
}

public static class PlayerInput
{
    private static GameControls controls;

    // > 0 while the game wants the Player actions on.
    public static int enablePlayer;

    public static GameControls Controls => controls ??= new GameControls();

    public static bool IsMenuEnabled { get; private set; }

    public static CursorLockMode CursorMenuMode => CursorLockMode.None;

    public static void EnableMenu()
    {
        IsMenuEnabled = true;
        Controls.Menu.Get().Enable();
    }

    public static void DisableMenu()
    {
        IsMenuEnabled = false;
        Controls.Menu.Get().Disable();
    }

    internal static void Reset()
    {
        controls = null;
        enablePlayer = 0;
        IsMenuEnabled = false;
    }
}

// The game's generated input-actions class: one wrapper per action map.
public class GameControls
{
    private readonly InputActionMap menu = new InputActionMap("Menu",
        new InputAction("Point"), new InputAction("Click"), new InputAction("Navigate"), new InputAction("Cancel"));
    private readonly InputActionMap player = new InputActionMap("Player",
        new InputAction("Move"), new InputAction("Look"), new InputAction("Fire"), new InputAction("Jump"));
    private readonly InputActionMap global = new InputActionMap("Global",
        new InputAction("Pause"), new InputAction("Chat"));

    public MapActions Menu => new MapActions(menu);
    public MapActions Player => new MapActions(player);
    public MapActions Global => new MapActions(global);

    public struct MapActions
    {
        private readonly InputActionMap map;

        public MapActions(InputActionMap map) => this.map = map;

        public InputActionMap Get() => map;
    }
}

// Clears the game stand-ins' static state when the host resets the scene.
internal static class GameStandInReset
{
    [ModuleInitializer]
    internal static void Init() => StandIn.ResetHooks += () =>
    {
        Pigeon.Movement.Player.LocalPlayer = null;
        Online.LobbyID = 0;
        Menu.Instance = null;
        PlayerInput.Reset();
        Upgrade.Registry.Clear();
        SkinUpgradeProperty.addChance = 0;
    };
}
