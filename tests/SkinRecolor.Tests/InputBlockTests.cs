/*
 * Checks how opening the recolor window takes input from the game and how closing gives it back:
 * UI raycasts, the Menu, Player and Global action maps, look and fire locks, and the cursor.
 * GameInWorld sets the game's starting state, and each test opens the window through Host and
 * reads the results.
 */
using System.Collections.Generic;
using System.Linq;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace SkinRecolor.Tests
{
    public class InputBlockTests
    {
        // What the game has on in the world: a UI event system over one raycaster, Player and Global actions on,
        // the cursor locked.
        private static EventSystem GameInWorld()
        {
            var eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
            new GameObject("Canvas").AddComponent<GraphicRaycaster>();
            PlayerInput.enablePlayer = 1;
            PlayerInput.Controls.Player.Get().Enable();
            PlayerInput.Controls.Global.Get().Enable();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            return eventSystem;
        }

        /// <summary>
        /// Returns how many results RaycastAll leaves in the list; the tests read 1 as the game's
        /// UI raycaster still answering and 0 as it being blocked.
        /// </summary>
        private static int Hits(EventSystem eventSystem)
        {
            var hits = new List<RaycastResult> { default };
            eventSystem.RaycastAll(new PointerEventData(eventSystem), hits);
            return hits.Count;
        }

        private static IEnumerable<InputAction> Actions(GameControls.MapActions map) => map.Get().actions;

        [Fact]
        public void OpeningBlocksTheGameAndClosingGivesEverythingBack()
        {
            using var host = new Host(scene: true);
            EventSystem eventSystem = GameInWorld();
            PlayerLook look = host.Scene.Player.PlayerLook;
            Assert.Equal(1, Hits(eventSystem));

            // After opening, UI raycasts stop and the Menu map is on with only its Point action
            // enabled. Player actions stay on, look X, look Y and firing each hold one lock, and
            // the cursor is freed.
            host.OpenWindow();
            Assert.Equal(0, Hits(eventSystem));
            Assert.True(PlayerInput.IsMenuEnabled);
            Assert.All(Actions(PlayerInput.Controls.Menu), a => Assert.Equal(a.name == "Point", a.enabled));
            Assert.True(Actions(PlayerInput.Controls.Player).All(a => a.enabled));
            Assert.Equal((1, 1, 1), (look.RotationLocksX, look.RotationLocksY, host.Scene.Player.FiringLocks));
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

            // Typing in the look-name text field turns every Player and Global action off after
            // one more frame.
            host.Type("lookName", "x");
            host.Frames(1);
            Assert.True(Actions(PlayerInput.Controls.Player).All(a => !a.enabled));
            Assert.True(Actions(PlayerInput.Controls.Global).All(a => !a.enabled));

            // Closing undoes every change: raycasts answer again, Menu is off, Player and Global
            // are back on, all locks return to 0, and the cursor is locked and hidden again.
            host.Press(Key.F8);
            Assert.False(host.Plugin.Window.IsOpen);
            Assert.Equal(1, Hits(eventSystem));
            Assert.False(PlayerInput.IsMenuEnabled);
            Assert.True(Actions(PlayerInput.Controls.Menu).All(a => !a.enabled));
            Assert.True(Actions(PlayerInput.Controls.Player).All(a => a.enabled));
            Assert.True(Actions(PlayerInput.Controls.Global).All(a => a.enabled));
            Assert.Equal((0, 0, 0), (look.RotationLocksX, look.RotationLocksY, host.Scene.Player.FiringLocks));
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        }

        [Fact]
        public void WithoutBlockGameMenusOnlyTheMouseOverTheWindowBlocksMenus()
        {
            using var host = new Host(scene: true);
            EventSystem eventSystem = GameInWorld();
            // With BlockGameMenus off, an open window alone leaves raycasts and Menu actions
            // untouched; only the mouse position decides.
            host.Settings.BlockGameMenus.Value = false;

            host.OpenWindow();
            Assert.Equal(1, Hits(eventSystem));
            Assert.True(Actions(PlayerInput.Controls.Menu).All(a => a.enabled));

            // (100, 100) counts as over the window and (1900, 1000) as off it. Two frames run
            // after each move before the check.
            StandIn.MousePosition = new Vector2(100f, 100f);
            host.Frames(2);
            Assert.Equal(0, Hits(eventSystem));
            Assert.All(Actions(PlayerInput.Controls.Menu), a => Assert.Equal(a.name == "Point", a.enabled));

            StandIn.MousePosition = new Vector2(1900f, 1000f);
            host.Frames(2);
            Assert.Equal(1, Hits(eventSystem));
            Assert.True(Actions(PlayerInput.Controls.Menu).All(a => a.enabled));
        }

        [Fact]
        public void ClosingTurnsBackOnlyWhatItTurnedOffAndTheGameStillWants()
        {
            using var host = new Host(scene: true);
            GameInWorld();
            // Chat is off before the window opens, and enablePlayer is set to 0 while it is open.
            // After closing, both stay off, while Pause, which the window had turned off, comes
            // back on.
            InputAction chat = Actions(PlayerInput.Controls.Global).First(a => a.name == "Chat");
            chat.Disable();

            host.OpenWindow();
            host.Type("lookName", "x");
            host.Frames(1);
            PlayerInput.enablePlayer = 0; // the game wants its Player actions off now
            host.Press(Key.F8);

            Assert.False(host.Plugin.Window.IsOpen);
            Assert.True(Actions(PlayerInput.Controls.Player).All(a => !a.enabled));
            Assert.False(chat.enabled);
            Assert.True(Actions(PlayerInput.Controls.Global).First(a => a.name == "Pause").enabled);
        }

        [Fact]
        public void TheCursorStaysFreeWhenAnotherMenuIsOpenOrNoPlayerIsInTheWorld()
        {
            using (var host = new Host(scene: true))
            {
                GameInWorld();
                // An open game Menu keeps the cursor free after the window closes; the second
                // block, with no scene and so no player, expects the same.
                new GameObject("Menu").AddComponent<Menu>().IsOpen = true;
                host.OpenWindow();
                host.Press(Key.F8);
                Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            }
            using (var host = new Host())
            {
                GameInWorld();
                host.OpenWindow();
                host.Press(Key.F8);
                Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            }
        }
    }
}
