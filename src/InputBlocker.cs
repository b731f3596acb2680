using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SkinRecolor;

/// <summary>
/// Keeps clicks and moves over the recolor window away from the game's own
/// UI. Harmony patches on UnityEngine.EventSystems.EventSystem.RaycastAll
/// and UnityEngine.UI.GraphicRaycaster.Raycast make UI raycasts hit nothing
/// while menus are blocked. On top of that the game's Menu, Player and Global
/// input actions are switched off while blocked and switched back on
/// afterwards. All switching is reflection-only.
/// </summary>
internal static class InputBlocker
{
    /// <summary>
    /// BlockMenus drives the raycast prefixes and the Menu actions. BlockKeys drives the Player and
    /// Global actions.
    /// </summary>
    public static bool BlockMenus;
    public static bool BlockKeys;

    private static PropertyInfo controlsProperty;
    private static FieldInfo enablePlayerField;
    /// <summary>
    /// The Controls object the action lists were collected from. A different object makes
    /// EnsureActions collect again.
    /// </summary>
    private static object controlsSeen;
    private static PropertyInfo enabledProperty;
    private static MethodInfo enableMethod;
    private static MethodInfo disableMethod;
    /// <summary>
    /// Once set it stays set, and Tick stops touching input actions for the rest of the run.
    /// </summary>
    private static bool actionsBroken;

    /// <summary>True once the EventSystem.RaycastAll hook is in.</summary>
    public static bool RaycastsHooked { get; private set; }

    /// <summary>Harmony hooks blocking every UI raycast; usable for the whole run.</summary>
    public static void Install(Harmony harmony)
    {
        try
        {
            var eventSystem = FindTwoArgMethod(AccessTools.TypeByName("UnityEngine.EventSystems.EventSystem"), "RaycastAll");
            var graphicRaycaster = FindTwoArgMethod(AccessTools.TypeByName("UnityEngine.UI.GraphicRaycaster"), "Raycast");
            if (eventSystem != null) harmony.Patch(eventSystem, prefix: new HarmonyMethod(typeof(InputBlocker), nameof(RaycastAllPrefix)));
            if (graphicRaycaster != null) harmony.Patch(graphicRaycaster, prefix: new HarmonyMethod(typeof(InputBlocker), nameof(RaycasterPrefix)));
            // Only the EventSystem hook counts here. The GraphicRaycaster hook on its own leaves
            // this false.
            RaycastsHooked = eventSystem != null;
            if (RaycastsHooked) SkinRecolorPlugin.Log.LogInfo("Game menus behind the recolor window will ignore the mouse while it's open.");
            else SkinRecolorPlugin.Log.LogWarning("Couldn't find Unity's EventSystem.RaycastAll; game menus may still highlight under the recolor window.");
        }
        catch (Exception ex)
        {
            SkinRecolorPlugin.Log.LogWarning("Couldn't hook UI raycasts (" + ex.Message + "); game menus may still highlight under the recolor window.");
        }
        // Looked up outside the try, so a failed raycast hook does not stop action switching.
        // Either lookup may return null, which EnsureActions and PlayerShouldBeOn allow for.
        controlsProperty = AccessTools.Property(typeof(PlayerInput), "Controls");
        enablePlayerField = AccessTools.Field(typeof(PlayerInput), "enablePlayer");
    }

    /// <summary>Looked up by name, since the UI types are found by name too.</summary>
    private static MethodInfo FindTwoArgMethod(Type type, string name)
    {
        if (type == null) return null;
        // Searches only public instance methods declared on the type itself. The first one with
        // the name and exactly two parameters wins.
        foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            if (method.Name == name && method.GetParameters().Length == 2) return method;
        return null;
    }

    // While menus are blocked the hit list is emptied and the original skipped.
    private static bool RaycastAllPrefix(IList __1)
    {
        // __1 is the second argument of RaycastAll, the result list. Emptying it and returning
        // false skips the original, so nothing below the window is hit.
        if (!BlockMenus) return true;
        __1?.Clear();
        return false;
    }

    // While menus are blocked the raycaster reports no hits.
    private static bool RaycasterPrefix() => !BlockMenus;

    /// <summary>
    /// Called every frame (on the main thread) by the plugin. Switches off the
    /// blocked input actions, and turns them back on once blocking ends where
    /// the game still wants them on.
    /// </summary>
    public static void Tick()
    {
        // Actions still switched off must be restored after both flags clear. Without this check,
        // the early return would leave them off.
        bool wasOff = menuOff.Count > 0 || playerOff.Count > 0 || globalOff.Count > 0;
        if (!BlockMenus && !BlockKeys && !wasOff) return;
        if (actionsBroken || !EnsureActions()) return;
        Apply(BlockMenus, menuActions, menuOff, MenuShouldBeOn());
        Apply(BlockKeys, playerActions, playerOff, PlayerShouldBeOn());
        // Global has no game-side flag to consult, so it is always switched back on.
        Apply(BlockKeys, globalActions, globalOff, true);
    }

    /// <summary>Re-enable everything SkinRecolor switched off.</summary>
    public static void Release()
    {
        BlockMenus = false;
        BlockKeys = false;
        // With both flags cleared, one Tick restores whatever is still recorded as off.
        try { Tick(); }
        catch (Exception ex) { SkinRecolorPlugin.Log.LogDebug("Releasing game input failed: " + ex.Message); }
    }

    private static void Apply(bool block, List<object> actions, List<object> off, bool shouldBeOn)
    {
        if (block)
        {
            for (int i = 0; i < actions.Count; i++)
            {
                var action = actions[i];
                // Only actions that were enabled are disabled and recorded, so ones the game had
                // off stay off after release.
                if ((bool)enabledProperty.GetValue(action, null))
                {
                    disableMethod.Invoke(action, null);
                    // Contains keeps an action listed once when the game re-enables it and it is
                    // disabled again on a later frame.
                    if (!off.Contains(action)) off.Add(action);
                }
            }
        }
        else if (off.Count > 0)
        {
            // When the game no longer wants the map on, the actions stay off. The record is
            // cleared either way.
            if (shouldBeOn)
            {
                for (int i = 0; i < off.Count; i++)
                    if (!(bool)enabledProperty.GetValue(off[i], null)) enableMethod.Invoke(off[i], null);
            }
            off.Clear();
        }
    }

    /// <summary>Whether the game currently wants the Menu actions enabled.</summary>
    private static bool MenuShouldBeOn()
    {
        try { return PlayerInput.IsMenuEnabled; }
        catch { return true; }
    }

    /// <summary>Whether the game currently wants the Player actions enabled.</summary>
    private static bool PlayerShouldBeOn()
    {
        // The field is a count, and above zero means the game wants Player on. A missing field, a
        // non-int value or a read failure all count as on.
        try { return enablePlayerField == null || (int)enablePlayerField.GetValue(null) > 0; }
        catch { return true; }
    }

    private static bool EnsureActions()
    {
        object controls;
        try { controls = controlsProperty?.GetValue(null, null); }
        catch { return false; }
        if (controls == null) return false;
        // Same Controls as before, so the collected actions and off lists still apply.
        if (ReferenceEquals(controls, controlsSeen)) return true;
        controlsSeen = controls;
        // The off lists belong to the old Controls, so they are dropped without re-enabling
        // anything.
        menuOff.Clear();
        playerOff.Clear();
        globalOff.Clear();
        try
        {
            // The Menu map's Point action stays on so the cursor keeps moving.
            Collect(controls, "Menu", menuActions, keepOn: "Point");
            Collect(controls, "Player", playerActions, keepOn: null);
            Collect(controls, "Global", globalActions, keepOn: null);
            // Only Menu or Player can supply the probe. The enabled, Enable and Disable members
            // found on its type are then used for the actions of all three maps.
            var probe = menuActions.Count > 0 ? menuActions[0]
                : playerActions.Count > 0 ? playerActions[0]
                : null;
            if (probe == null) throw new InvalidOperationException("no input actions found");
            var actionType = probe.GetType();
            enabledProperty = actionType.GetProperty("enabled", BindingFlags.Public | BindingFlags.Instance);
            enableMethod = actionType.GetMethod("Enable", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            disableMethod = actionType.GetMethod("Disable", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (enabledProperty == null || enableMethod == null || disableMethod == null)
                throw new InvalidOperationException("InputAction.enabled/Enable/Disable not found");
            return true;
        }
        catch (Exception ex)
        {
            actionsBroken = true;
            SkinRecolorPlugin.Log.LogWarning("Couldn't reach the game's input actions (" + ex.Message + "); clicks may still reach menus behind the recolor window.");
            return false;
        }
    }

    /// <summary>Collect the actions of one map, skipping the one name that must stay on.</summary>
    private static void Collect(object controls, string mapName, List<object> into, string keepOn)
    {
        into.Clear();
        var mapProperty = controls.GetType().GetProperty(mapName, BindingFlags.Public | BindingFlags.Instance);
        if (mapProperty == null) return;
        var map = mapProperty.GetValue(controls, null);
        // The map property's Get() gives the instance whose actions are listed. Any missing step
        // leaves the list empty.
        var get = map?.GetType().GetMethod("Get", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        var mapInstance = get?.Invoke(map, null);
        var actions = mapInstance?.GetType().GetProperty("actions", BindingFlags.Public | BindingFlags.Instance)?.GetValue(mapInstance, null);
        if (!(actions is IEnumerable enumerable)) return;
        foreach (var action in enumerable)
        {
            if (action == null) continue;
            // The kept action is matched by its exact, case-sensitive name.
            if (keepOn != null && string.Equals(action.GetType().GetProperty("name")?.GetValue(action, null) as string, keepOn,
                StringComparison.Ordinal))
                continue;
            into.Add(action);
        }
    }

    private static readonly List<object> menuActions = new List<object>();
    private static readonly List<object> playerActions = new List<object>();
    private static readonly List<object> globalActions = new List<object>();
    private static readonly List<object> menuOff = new List<object>();
    private static readonly List<object> playerOff = new List<object>();
    private static readonly List<object> globalOff = new List<object>();
}
