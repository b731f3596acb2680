/*
 * Draws and runs an immediate-mode (IMGUI) editor window for the recolor settings: per-target hue,
 * tint, accent, glow, shine, neon, effects, texture regions and shader overrides, plus saved looks
 * and multiplayer toggles. Open and Close move the game into and out of its menu input mode, lock
 * and unlock the local player's look and firing, and free or restore the cursor, while Update and
 * LateUpdate keep those states and the InputBlocker flags current each frame. OnGUI scales the GUI
 * matrix and lays out the window, whose callback draws the content inside a scroll view. IMGUI
 * runs the draw code once per event (Layout, then Repaint and input), so decisions that change
 * which controls exist are frozen at Layout through Stable and StableString. Number and hex boxes
 * go through EditField, which keeps per-id text state so typing isn't overwritten, and ConfigEntry
 * values are written only when a control yields a value that differs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.Rendering;

namespace SkinRecolor
{
    // The in-game recolor window: per-target color sections, saved looks and multiplayer toggles.
    internal sealed class RecolorWindow
    {
        /// <summary>
        /// Per-text-box state, stored in the fields dictionary under the control id and created by
        /// EditField with both Text and Source set to the value first shown.
        /// </summary>
        private sealed class FieldState
        {
            // What the user sees in the box: tracks the settings only when the box is unfocused.
            public string Text;
            // The value behind the displayed text: tells outside changes (saved looks) apart from echoes of what we wrote ourselves.
            public string Source;
            // Text diverged from Source but was never committed (bad number): shown tinted.
            public bool Dirty;
            /// <summary>
            /// Whether this box held keyboard focus when it was last drawn; EditField checks it
            /// together with the live focused-control name before it resyncs Text from the
            /// settings.
            /// </summary>
            public bool Focused;
        }

        // Base color and intensity last written for an HDR color property.
        private sealed class HdrEdit
        {
            /// <summary>
            /// The color with the intensity divided out; multiplied by Intensity it gives the
            /// channels that were written.
            /// </summary>
            public Color Base;
            public float Intensity;
            /// <summary>
            /// The value produced last time; ShaderColorEditor reuses Base and Intensity only while
            /// the incoming value still equals this, so a change from elsewhere (such as loading a
            /// look) recomputes the split.
            /// </summary>
            public ShaderValue Written;
        }

        /// <summary>
        /// Passed to GUILayout.Window as the window's id; IMGUI uses it to recognise the same
        /// window from frame to frame.
        /// </summary>
        private const int WindowId = 86769927;
        /// <summary>
        /// WindowWidth is the outer width in unscaled GUI units; ContentWidth is the inner column,
        /// and DrawHueColor derives how many swatches fit on a row from it.
        /// </summary>
        private const float WindowWidth = 520f;
        private const float ContentWidth = 486f;

        /// <summary>
        /// The toolbar index is cast straight to HueMode and back in DrawHue, so the order of these
        /// labels has to follow the enum's values.
        /// </summary>
        private static readonly string[] ModeLabels = { "Shift skin's hue", "Override hue", "Color code" };
        /// <summary>
        /// Eight preset buttons, 45 degrees apart, each setting the hue to its exact value.
        /// </summary>
        private static readonly float[] HuePresets = { 0f, 45f, 90f, 135f, 180f, 225f, 270f, 315f };
        /// <summary>
        /// Drawn as a row of swatch buttons under every color editor; clicking one passes that
        /// color to the editor's setter.
        /// </summary>
        private static readonly Color[] ColorPresets =
        {
            new Color(1f, 1f, 1f),
            new Color(0.08f, 0.08f, 0.08f),
            new Color(0.85f, 0.1f, 0.12f),
            new Color(1f, 0.5f, 0.05f),
            new Color(1f, 0.85f, 0.1f),
            new Color(0.15f, 0.8f, 0.25f),
            new Color(0.1f, 0.8f, 0.85f),
            new Color(0.15f, 0.35f, 1f),
            new Color(0.55f, 0.2f, 0.9f),
            new Color(1f, 0.4f, 0.75f)
        };
        /// <summary>
        /// Set as GUI.color around a text box whose Dirty flag is on, so uncommitted text stands
        /// out.
        /// </summary>
        private static readonly Color PendingFieldTint = new Color(1f, 0.62f, 0.62f, 1f);

        /// <summary>
        /// Source of Settings, Engine, Textures, Net, Lobby, Vanilla and the profile lookups used
        /// throughout the drawing code.
        /// </summary>
        private readonly SkinRecolorPlugin plugin;
        /// <summary>
        /// Keys are the ids passed to EditField; they carry the target index prefix (such as
        /// "2.tintStrength"), so each target tab keeps its own boxes.
        /// </summary>
        private readonly Dictionary<string, FieldState> fields = new Dictionary<string, FieldState>();

        // Section ids (indices into sectionOpen): which tool groups are expanded.
        private const int SecHue = 0, SecTint = 1, SecAccent = 2, SecGlow = 3, SecShine = 4, SecNeon = 5, SecEffects = 6, SecRegions = 7, SecShader = 8;
        // First two open by default: hue and tint.
        private readonly bool[] sectionOpen = { true, true, false, false, false, false, false, false, false };
        private const float LabelWidth = 96f;

        /// <summary>
        /// Position and size in the scaled coordinate space; OnGUI resets the height to 0 before
        /// each layout so the window sizes itself to its content.
        /// </summary>
        private Rect rect = new Rect(80f, 80f, WindowWidth, 10f);
        /// <summary>
        /// The tab picked on the toolbar; drawing uses shownTab, which copies this only at Layout.
        /// </summary>
        private int tab;
        /// <summary>
        /// Scroll offset of the content view, kept between frames by IMGUI's BeginScrollView return
        /// value.
        /// </summary>
        private Vector2 scroll;
        /// <summary>
        /// Height of the content as measured on the last Repaint; 0 until the first Repaint, in
        /// which case the view falls back to 650 units.
        /// </summary>
        private float contentHeight;

        /// <summary>
        /// Styles and textures built lazily in EnsureResources, since GUI.skin can only be read
        /// inside OnGUI.
        /// </summary>
        private GUIStyle foldout;
        private Texture2D hueStrip;
        private Texture2D white;
        private Texture2D windowBackground;
        private GUIStyle windowStyle;
        private GUIStyle header;
        private GUIStyle note;
        private GUIStyle richToggle;
        private GUIStyle playerLine;

        /// <summary>
        /// Raw text of the look-name box; Settings.CleanLookName decides whether it is usable.
        /// </summary>
        private string lookName = string.Empty;
        private List<string> looks = new List<string>();
        /// <summary>
        /// Forces DrawLooks to re-list the saved looks at the next Layout; starts true so the first
        /// draw lists them.
        /// </summary>
        private bool looksDirty = true;
        private string lookStatus = string.Empty;
        /// <summary>
        /// Unscaled time after which the list of looks is read again even without a save or delete.
        /// </summary>
        private float looksRefreshAt;
        /// <summary>
        /// Name of the look whose Delete button was clicked once; a second click before
        /// confirmDeleteUntil deletes it.
        /// </summary>
        private string confirmDelete;
        private float confirmDeleteUntil;

        /// <summary>
        /// Set only when this window's own EnableMenu call succeeded, so UnlockGameInput turns menu
        /// mode off only if this window turned it on.
        /// </summary>
        private bool menuEnabledByUs;
        /// <summary>
        /// The player whose locks are held, plus which of the two lock steps succeeded;
        /// ReleasePlayer undoes exactly those.
        /// </summary>
        private Player lockedPlayer;
        private bool lookLocked, fireLocked;

        // Screen size in the window's scaled coordinate space.
        private float virtualWidth = 1920f, virtualHeight = 1080f;
        /// <summary>
        /// Computed in OnGUI on non-Layout events and read by UpdateInputBlock to decide whether
        /// game menus should ignore the mouse.
        /// </summary>
        private bool mouseOverWindow;

        // Strings frozen at Layout so Layout and Repaint always draw the same controls.
        private readonly Dictionary<string, string> layoutStrings = new Dictionary<string, string>();
        // Scratch: the skin's color textures and their hues (from Engine.CollectLocalTextures), refilled each draw.
        private readonly List<Texture> regionTextures = new List<Texture>();
        private readonly List<float> regionHues = new List<float>();
        private readonly List<Texture> hueTextures = new List<Texture>();
        private readonly List<float> hueHues = new List<float>();

        /// <summary>
        /// Values frozen by Stable: written at Layout and replayed by later events of the same
        /// frame.
        /// </summary>
        private readonly Dictionary<string, bool> layoutFlags = new Dictionary<string, bool>();
        private string selectedRegion; // the skin-region row currently open for editing
        private bool regionsFull;      // a save was refused because the slot holds the most regions: warn about it
        private int shownTab;          // the target tab as of the last Layout

        // Shader settings: the materials of the skin whose shader properties are listed.
        private readonly List<Material> shaderMaterials = new List<Material>();
        // Property names already drawn this pass: different materials may use the same properties.
        private readonly HashSet<string> shownShaderProps = new HashSet<string>();
        // Which parts of the skin (per target) the shader overrides apply to.
        private readonly List<RecolorEngine.PartInfo> skinParts = new List<RecolorEngine.PartInfo>();
        private readonly Dictionary<int, string> shaderPartWanted = new Dictionary<int, string>(); // the part the user picked (empty = every part)
        private readonly Dictionary<int, string> shaderPartShown = new Dictionary<int, string>();  // the part the controls below show this pass
        // HDR color editors remember the base color and intensity last written per property.
        private readonly Dictionary<string, HdrEdit> hdrEdits = new Dictionary<string, HdrEdit>();
        private bool showHiddenShaderProps;
        // Lines describing what players without the mod see.
        private readonly List<string> vanillaLines = new List<string>();

        // The game locks its own aim and firing while a menu is open, so without this the cursor pointed at the world behind the window.
        private void LockGameInput()
        {
            // EnableMenu and the flag are in one try, so a throw leaves menuEnabledByUs false and
            // nothing is undone later.
            try { PlayerInput.EnableMenu(); menuEnabledByUs = true; }
            catch (Exception ex) { SkinRecolorPlugin.Log.LogDebug("PlayerInput.EnableMenu failed: " + ex.Message); }

            // A null player (not spawned, or the lookup threw) still clears the lock fields inside
            // LockPlayer.
            LockPlayer(SafeLocalPlayer());
            FreeCursor();
        }

        private void UnlockGameInput()
        {
            if (menuEnabledByUs)
            {
                menuEnabledByUs = false;
                // Only disable if menu mode is still on (or can't be read).
                if (MenuEnabledOrUnknown())
                {
                    try { PlayerInput.DisableMenu(); }
                    catch (Exception ex) { SkinRecolorPlugin.Log.LogDebug("PlayerInput.DisableMenu failed: " + ex.Message); }
                }
            }
            ReleasePlayer();
            RestoreCursor();
        }

        /// <summary>
        /// Called every Update while open: moves the look and fire locks to the current local
        /// player when the object returned by Player.LocalPlayer changes, then turns menu mode back
        /// on if it was switched off.
        /// </summary>
        private void RefreshLocks()
        {
            Player lp = SafeLocalPlayer();
            // Reference comparison, so a different player object (or null) releases the old locks
            // before taking new ones.
            if (!ReferenceEquals(lp, lockedPlayer))
            {
                ReleasePlayer();
                LockPlayer(lp);
            }

            // Only menu mode this window turned on is re-asserted; exceptions here are swallowed
            // because it runs every frame.
            if (menuEnabledByUs)
            {
                // Re-assert in case something turned menu mode off while the window is up.
                try { if (!PlayerInput.IsMenuEnabled) PlayerInput.EnableMenu(); }
                catch { }
            }
        }

        /// <summary>
        /// Records the player first and clears both flags, so a failed step below leaves its flag
        /// false and ReleasePlayer skips it.
        /// </summary>
        private void LockPlayer(Player lp)
        {
            lockedPlayer = lp;
            lookLocked = false;
            fireLocked = false;
            if (lp == null) return;

            try
            {
                if (lp.PlayerLook != null)
                {
                    // The rotation locks are counters: incrementing rather than setting lets any
                    // other holder of the lock keep it, and ReleasePlayer takes back just this
                    // one.
                    lp.PlayerLook.RotationLocksX++;
                    lp.PlayerLook.RotationLocksY++;
                    lookLocked = true;
                }
            }
            catch (Exception ex) { SkinRecolorPlugin.Log.LogDebug("Locking player look failed: " + ex.Message); }

            try
            {
                // Firing is locked in its own try so a failure here doesn't undo the look lock
                // above.
                lp.LockFiring(true);
                fireLocked = true;
            }
            catch (Exception ex) { SkinRecolorPlugin.Log.LogDebug("Locking player fire failed: " + ex.Message); }
        }

        /// <summary>
        /// Copies the state into locals and clears the fields before touching the player, so a
        /// second call or an exception below leaves no stale lock recorded.
        /// </summary>
        private void ReleasePlayer()
        {
            Player lp = lockedPlayer;
            bool look = lookLocked;
            bool fire = fireLocked;
            lockedPlayer = null;
            lookLocked = false;
            fireLocked = false;
            if (lp == null) return;

            if (look)
            {
                try
                {
                    if (lp.PlayerLook != null)
                    {
                        // Math.Max keeps the counter from going below zero if something else
                        // already lowered it.
                        lp.PlayerLook.RotationLocksX = Math.Max(0, lp.PlayerLook.RotationLocksX - 1);
                        lp.PlayerLook.RotationLocksY = Math.Max(0, lp.PlayerLook.RotationLocksY - 1);
                    }
                }
                catch (Exception ex) { SkinRecolorPlugin.Log.LogDebug("Unlocking player look failed: " + ex.Message); }
            }
            if (fire)
            {
                try { lp.LockFiring(false); }
                catch (Exception ex) { SkinRecolorPlugin.Log.LogDebug("Unlocking player fire failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// An unreadable menu state counts as enabled, so UnlockGameInput still attempts
        /// DisableMenu rather than leaving menu mode on.
        /// </summary>
        private static bool MenuEnabledOrUnknown()
        {
            try { return PlayerInput.IsMenuEnabled; }
            catch { return true; }
        }

        /// <summary>
        /// Any exception from the game's lookup yields null, which every caller treats as no local
        /// player.
        /// </summary>
        private static Player SafeLocalPlayer()
        {
            try { return Player.LocalPlayer; }
            catch { return null; }
        }

        /// <summary>
        /// Runs in Open, Update and LateUpdate while the window is up, so any re-locking of the
        /// cursor between those points is undone within the frame; falls back to
        /// CursorLockMode.None if the game's menu mode can't be read.
        /// </summary>
        private static void FreeCursor()
        {
            try { Cursor.lockState = PlayerInput.CursorMenuMode; }
            catch { Cursor.lockState = CursorLockMode.None; }
            Cursor.visible = true;
        }

        /// <summary>
        /// Hands the cursor back to the game only when no menu wants it and a local player exists;
        /// each check is wrapped so an exception just moves on to the next.
        /// </summary>
        private static void RestoreCursor()
        {
            try
            {
                if (PlayerInput.IsMenuEnabled) return; // another menu still wants the cursor
            }
            catch { }
            try
            {
                if (Menu.Instance != null && Menu.Instance.IsOpen) return;
            }
            catch { }

            Player p = null;
            try { p = Player.LocalPlayer; }
            catch { }
            // Without a local player the cursor is left as it is rather than locked and hidden.
            if (p == null) return; // e.g. the title screen's own UI drives the cursor
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        public RecolorWindow(SkinRecolorPlugin plugin)
        {
            this.plugin = plugin;
        }

        public bool IsOpen { get; private set; }

        public void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        /// <summary>
        /// Repeated calls are ignored; mouseOverWindow is cleared so the first frame doesn't use a
        /// hover result from the last time the window was open.
        /// </summary>
        public void Open()
        {
            if (IsOpen) return;
            IsOpen = true;
            mouseOverWindow = false;
            LockGameInput();
            UpdateInputBlock();
        }

        /// <summary>
        /// Close and ForceClose undo the same input changes; only Close schedules a settings save.
        /// </summary>
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            UnlockGameInput();
            UpdateInputBlock();
            plugin.SaveSoon();
        }

        /// <summary>
        /// Same as Close without plugin.SaveSoon.
        /// </summary>
        public void ForceClose()
        {
            if (!IsOpen) return;
            IsOpen = false;
            UnlockGameInput();
            UpdateInputBlock();
        }

        /// <summary>
        /// UpdateInputBlock runs before the IsOpen test so that on frames after closing the block
        /// flags are cleared.
        /// </summary>
        public void Update()
        {
            UpdateInputBlock();
            if (!IsOpen) return;
            RefreshLocks();
            FreeCursor();
        }

        /// <summary>
        /// Sets the static InputBlocker flags from the window state: both off when closed; keys
        /// blocked only while a text box has focus.
        /// </summary>
        private void UpdateInputBlock()
        {
            if (!IsOpen)
            {
                InputBlocker.BlockMenus = false;
                InputBlocker.BlockKeys = false;
                return;
            }
            // keyboardControl and hotControl are IMGUI's focused and pressed control ids, 0 when
            // none; many buttons below set keyboardControl to 0 to drop focus.
            bool typing = GUIUtility.keyboardControl != 0;
            bool dragging = GUIUtility.hotControl != 0;
            InputBlocker.BlockKeys = typing;
            // Menus only ignore the mouse when it's over the window (or the user opted into "always block"); typing/dragging always.
            InputBlocker.BlockMenus = plugin.Settings.BlockGameMenus.Value || mouseOverWindow || dragging || typing;
        }

        public void LateUpdate()
        {
            if (IsOpen) FreeCursor();
        }

        /// <summary>
        /// Each event: build resources, work out the scale, test hover, then draw the window under
        /// a scale matrix and keep it on screen.
        /// </summary>
        public void OnGUI()
        {
            if (!IsOpen) return;
            EnsureResources();

            // UI scale setting; 0 scales with the screen height (1080p reference).
            float configured = plugin.Settings.UiScale.Value;
            // A setting above 0.01 is used as is; otherwise the screen height decides, never below
            // 1. For example 1440 pixels high gives 1.333, while 720 gives max(1, 0.667) = 1.
            float scale = configured > 0.01f ? configured : Mathf.Max(1f, Screen.height / 1080f);

            // Hover test in screen space against the window as last laid out.
            Event ev = Event.current;
            // rect is in scaled units, so it is multiplied by the scale to compare with the mouse
            // in screen space, with a 4-unit margin on each side; for example x 80 at scale 1.5
            // starts the test at 116.
            if (ev != null && ev.type != EventType.Layout)
            {
                Rect virt = new Rect(rect.x * scale - 4f, rect.y * scale - 4f, rect.width * scale + 8f, rect.height * scale + 8f);
                mouseOverWindow = virt.Contains(ev.mousePosition);
            }

            // The screen in scaled units; for example 2560 pixels wide at scale 1.333 gives 1920,
            // which DrawWindowContents and the clamps below use.
            virtualWidth = Screen.width / scale;
            virtualHeight = Screen.height / scale;
            Matrix4x4 previous = GUI.matrix;
            // Every GUI coordinate from here on is multiplied by the scale, so the window is laid
            // out in the fixed units above.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                rect.width = WindowWidth;
                // No GUILayout.Height: the window fits its content, which scrolls when taller than the screen.
                rect.height = 0f;
                // GUILayout.Window returns the rect after layout and any dragging, which is stored
                // back for the next frame.
                rect = GUILayout.Window(WindowId, rect, DrawWindow, "Skin Recolor", windowStyle, GUILayout.Width(WindowWidth));
                // Keep the window on screen horizontally and at least 40 units of it vertically.
                rect.x = Mathf.Clamp(rect.x, 0f, Mathf.Max(0f, virtualWidth - rect.width));
                rect.y = Mathf.Clamp(rect.y, 0f, Mathf.Max(0f, virtualHeight - 40f));
            }
            finally
            {
                // The matrix is restored in finally so a throw from the draw callback,
                // ExitGUIException included, doesn't leave later GUI code scaled.
                GUI.matrix = previous;
            }
        }

        private readonly HashSet<string> loggedGuiErrors = new HashSet<string>();

        // Logs each distinct GUI error once; ExitGUIException passes through untouched.
        private void DrawWindow(int id)
        {
            // The key is the exception type name plus message, so the same failure repeating every
            // event logs once.
            try { DrawWindowContents(); }
            catch (ExitGUIException) { throw; }
            catch (Exception ex)
            {
                if (loggedGuiErrors.Add(ex.GetType().Name + ex.Message)) SkinRecolorPlugin.Log.LogWarning("Recolor window error (shown once): " + ex);
                // Rethrown after logging so IMGUI still aborts the draw as it would without the
                // wrapper.
                throw;
            }
        }
        /// <summary>
        /// Everything inside the window, top to bottom: target tabs and the current target's
        /// sections, global toggles, looks, multiplayer, notes and Close, inside a scroll view
        /// sized from the last measured content height.
        /// </summary>
        private void DrawWindowContents()
        {
            var settings = plugin.Settings;
            // The window grows with its content up to the screen; beyond that it scrolls (never off the top).
            float available = Mathf.Max(200f, virtualHeight - rect.y - 60f);
            // For example a measured height of 900 gives a view of min(906, 940) = 906; before the
            // first measurement the view is 650 or the room available, whichever is smaller.
            float viewHeight = contentHeight > 1f ? Mathf.Min(contentHeight + 6f, available) : Mathf.Min(650f, available);
            scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(viewHeight));
            GUILayout.BeginVertical(GUILayout.Width(ContentWidth));

            // Frozen so the toolbar and the note don't swap places between Layout and Repaint when
            // the setting changes mid-frame.
            bool all = Stable("all", settings.UseCharacterForAll.Value);
            if (all)
            {
                tab = 0; // character colors apply to everything, so the target tabs would have no effect: edit Character and say so
                GUILayout.Label("Editing <b>Character</b>. These colors also apply to your weapons and gear.", note);
            }
            else tab = GUILayout.Toolbar(tab, Settings.TargetNames);

            // The shown tab only changes at Layout, so Layout and Repaint draw the same target.
            if (Event.current.type == EventType.Layout) shownTab = tab;
            // Targets is indexed by the same number as Settings.TargetNames, which also labels the
            // toolbar.
            DrawTarget(settings.Targets[shownTab], shownTab);

            GUILayout.Space(6f);
            bool allChanged = GUILayout.Toggle(all, " Use Character colors for weapons & gear", richToggle);
            // This and the other toggles write the setting only when the returned value differs
            // from the stored one.
            if (allChanged != all) settings.UseCharacterForAll.Value = allChanged;
            bool block = GUILayout.Toggle(settings.BlockGameMenus.Value, " Game menus behind this window can't be clicked or hovered while it's open", richToggle);
            if (block != settings.BlockGameMenus.Value) settings.BlockGameMenus.Value = block;
            GUILayout.Label(settings.BlockGameMenus.Value
                ? "Close this window (F8) to use the game's menus again. Your edits still show on the menu previews."
                : "Game menus only ignore the mouse while it's over this window (or while you drag/type in it).", note);

            GUILayout.Space(10f);
            DrawLooks(settings);

            GUILayout.Space(10f);
            DrawMultiplayer(settings);

            GUILayout.Space(8f);
            GUILayout.Label("Shift mode at 0° = the skin's original colors. Drag the hue slider to rotate every color on the skin. Works on every skin for you and other modded players. Press <b>" + settings.ToggleKey.Value + "</b> to close.", note);

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(110f))) Close();
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();

            if (Event.current.type == EventType.Repaint)
            {
                // The content's height, measured on Repaint where the last rect is valid.
                float measured = GUILayoutUtility.GetLastRect().height;
                // Small changes under half a unit are ignored so the view height doesn't keep
                // nudging itself from frame to frame.
                if (measured > 1f && Mathf.Abs(measured - contentHeight) > 0.5f) contentHeight = measured;
            }

            GUILayout.EndScrollView();

            // The drag area is the top 22 units across the full width; the oversized width simply
            // covers the whole title bar.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f)); // whole title bar drags
        }

        /// <summary>
        /// Draws one target's sections; the key prefix k (such as "0.") keeps every field id and
        /// frozen flag separate per target.
        /// </summary>
        private void DrawTarget(TargetConfig tc, int index)
        {
            string name = Settings.TargetNames[index];
            string k = index + ".";

            bool enabled = GUILayout.Toggle(tc.Enabled.Value, " Recolor " + name, richToggle);
            if (enabled != tc.Enabled.Value) tc.Enabled.Value = enabled;

            // prev is the enabled state before this target, and on is it combined with the
            // target's own toggle; each section narrows GUI.enabled to on plus its own toggle and
            // then restores on.
            bool prev = GUI.enabled;
            GUI.enabled = prev && enabled;
            bool on = GUI.enabled;

            // The "on" badge shows when the mode isn't Shift or the hue isn't 0 degrees;
            // DeltaAngle(0, 360) is 0, so 360 counts as untouched too.
            if (Section(SecHue, "Hue", tc.Mode.Value != HueMode.Shift || Mathf.Abs(Mathf.DeltaAngle(0f, tc.Hue.Value)) > 0.005f))
                DrawHue(tc, k, index);

            if (Section(SecTint, "Tint", tc.TintEnabled.Value))
            {
                Toggle(tc.TintEnabled, " Tint (multiplies the skin's base & shadow colors: white becomes this color)");
                GUI.enabled = on && tc.TintEnabled.Value;
                ColorEditor(k + "tint", tc.TintColor);
                SliderRow(k + "tintStrength", "Strength", tc.TintStrength, 0f, 1f, 100f, "%", 0.001f);
                GUI.enabled = on;
            }

            if (Section(SecAccent, "Accent (trim)", tc.AccentEnabled.Value))
            {
                Toggle(tc.AccentEnabled, " Accent color (the skin's trim layer)");
                GUI.enabled = on && tc.AccentEnabled.Value;
                ColorEditor(k + "accent", tc.AccentColor);
                SliderRow(k + "accentAmount", "Amount", tc.AccentAmount, 0f, 1f, 100f, "%", 0.001f);
                Toggle(tc.AccentShineMatch, " Highlights use the accent color");
                // Frozen so the highlight editor doesn't appear or vanish between Layout and
                // Repaint when the toggle above flips.
                if (!Stable(k + "shineMatch", tc.AccentShineMatch.Value))
                {
                    GUILayout.Label("Highlight color", note);
                    ColorEditor(k + "accentShine", tc.AccentShineColor);
                }
                Toggle(tc.AccentFlip, " Flip which areas are accent");
                Toggle(tc.AccentAltMask, " Alternate accent mask");
                GUI.enabled = on;
            }

            if (Section(SecGlow, "Glow", tc.GlowEnabled.Value))
            {
                Toggle(tc.GlowEnabled, " Glow (emissive parts light up in this color)");
                GUI.enabled = on && tc.GlowEnabled.Value;
                ColorEditor(k + "glow", tc.GlowColor);
                SliderRow(k + "glowIntensity", "Intensity", tc.GlowIntensity, 0f, 20f, 1f, "x", 0.01f);
                GUI.enabled = on;
            }

            if (Section(SecShine, "Shine", tc.ShineEnabled.Value))
            {
                Toggle(tc.ShineEnabled, " Shine (highlight color and glossiness)");
                GUI.enabled = on && tc.ShineEnabled.Value;
                ColorEditor(k + "shine", tc.ShineColor);
                SliderRow(k + "smooth", "Smoothness", tc.ShineSmoothness, 0f, 1f, 100f, "%", 0.001f);
                GUI.enabled = on;
            }

            if (Section(SecNeon, "Neon", tc.NeonEnabled.Value))
            {
                Toggle(tc.NeonEnabled, " Neon (the game's Neon effect, per channel)");
                GUI.enabled = on && tc.NeonEnabled.Value;
                // One slider per neon name; tc.Neon is indexed in step with Effects.NeonNames.
                for (int i = 0; i < Effects.NeonNames.Length; i++)
                    SliderRow(k + "neon" + i, Effects.NeonNames[i], tc.Neon[i], 0f, 1f, 100f, "%", 0.001f);
                GUI.enabled = on;
            }

            // Counts ticked effects for the section title, for example "Effects (2 on)".
            int effectsOn = 0;
            for (int i = 0; i < Effects.Sliders.Length; i++)
                if (tc.EffectOn[i].Value) effectsOn++;
            if (Section(SecEffects, effectsOn > 0 ? string.Format("Effects ({0} on)", effectsOn) : "Effects", effectsOn > 0))
            {
                for (int i = 0; i < Effects.Sliders.Length; i++)
                {
                    GUILayout.BeginHorizontal();
                    // Each effect row holds its own toggle in a fixed 116-unit column and the
                    // slider controls beside it on the same line.
                    bool fx = GUILayout.Toggle(tc.EffectOn[i].Value, " " + Effects.Sliders[i].Label, GUILayout.Width(116f));
                    if (fx != tc.EffectOn[i].Value) tc.EffectOn[i].Value = fx;
                    GUI.enabled = on && fx;
                    SliderControls(k + "fx" + i, tc.EffectValue[i], 0f, 1f, 100f, "%", 0.001f);
                    GUI.enabled = on;
                    GUILayout.EndHorizontal();
                }
                // Only the first effect's help text is shown, under the whole list.
                GUILayout.Label(Effects.Sliders[0].Help, note);
            }

            // The badge shows only when texture editing is on and there is either a region mapping
            // or a whole-texture adjustment in effect.
            if (Section(SecRegions, "Texture", tc.RegionsEnabled.Value && (tc.RegionMap.Value.Length > 0 || !tc.Adjust.IsNone)))
                DrawRegions(tc, k, index, on);

            if (Section(SecShader, ShaderSectionTitle(tc), tc.ShaderValues.Value.Length > 0))
                DrawShaderSettings(tc, k, index, on);

            GUILayout.Space(4f);
            Toggle(tc.ExactColors, " Color codes are exact (the hue rotation won't shift tint/accent/glow/shine/regions)");

            GUI.enabled = prev;

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Dropping keyboard focus lets a focused text box resync to the defaults, since
            // EditField only refreshes unfocused boxes.
            if (GUILayout.Button("Reset " + name, GUILayout.Width(140f)))
            {
                tc.ResetToDefaults();
                regionsFull = false;
                GUIUtility.keyboardControl = 0;
            }
            GUILayout.EndHorizontal();
        }

        // The color-regions + whole-texture editor (Texture section).
        private void DrawRegions(TargetConfig tc, string key, int index, bool inner)
        {
            // Texture section: whole-texture sliders, then one row per palette color of each skin
            // texture with a swatch of its current color, its target, a hex box and Edit/Reset
            // buttons. inner is the enabled state to restore on every exit.
            Toggle(tc.RegionsEnabled, " Edit the skin's texture (whole-texture sliders + color regions)");
            GUI.enabled = inner && tc.RegionsEnabled.Value;

            GUILayout.Label("<b>Whole texture</b>", note);
            // Whole-texture adjust, applied before the region colors.
            SliderRow(key + "texBright", "Brightness", tc.TexBrightness, TexAdjust.MinBrightness, TexAdjust.MaxBrightness, 100f, "%", 0.001f);
            SliderRow(key + "texContrast", "Contrast", tc.TexContrast, TexAdjust.MinContrast, TexAdjust.MaxContrast, 100f, "%", 0.001f);
            SliderRow(key + "texSat", "Saturation", tc.TexSaturation, TexAdjust.MinSaturation, TexAdjust.MaxSaturation, 100f, "%", 0.001f);
            SliderRow(key + "texMid", "Midtones", tc.TexMidtones, TexAdjust.MinMidtones, TexAdjust.MaxMidtones, 1f, "x", 0.01f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Applied to every pixel first. Region colors you set below stay exactly as typed.", note);
            if (GUILayout.Button("Reset sliders", GUILayout.Width(110f)))
            {
                // The neutral values: brightness 0, contrast, saturation and midtones 1.
                tc.TexBrightness.Value = 0f; tc.TexContrast.Value = 1f; tc.TexSaturation.Value = 1f; tc.TexMidtones.Value = 1f;
                GUIUtility.keyboardControl = 0;
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            GUILayout.Label("<b>Color regions</b>", note);
            // Color regions: the main colors found per skin texture; each can be mapped to another color, and hue/tint/effects then work on top.
            int centerCount = tc.RegionCount.Value;
            IntSliderRow(key + "regionCount", "Regions", tc.RegionCount, PaletteMath.MinRegions, PaletteMath.MaxRegions);
            TexAdjust adjust = tc.Adjust;
            // Fills regionTextures and regionHues in parallel, the hue at each index belonging to
            // the texture at the same index.
            plugin.Engine.CollectLocalTextures(plugin.Settings.UseCharacterForAll.Value, index, regionTextures, regionHues, true);
            // Nothing to show before the character exists; GUI.enabled is restored before the
            // early return.
            if (regionTextures.Count == 0)
            {
                GUILayout.Label("Your skin's textures show up here once your character is spawned (hub or mission).", note);
                GUI.enabled = inner;
                return;
            }
            List<PaletteConfigEntry> entries = PaletteMath.Parse(tc.RegionMap.Value);
            // Frozen so the open editor appears under the same row in both passes even if Edit is
            // clicked mid-frame.
            string open = StableString("regionSel", selectedRegion);
            bool exactRegions = tc.ExactColors.Value;
            for (int ti = 0; ti < regionTextures.Count; ti++)
            {
                Texture texture = regionTextures[ti];
                float texHue = regionHues[ti];
                string texName = texture.name;
                GUILayout.Space(2f);
                // A zero-width space after each "<" keeps a name containing tag-like text from
                // being read as rich-text markup by the note style.
                GUILayout.Label("<b>" + texName.Replace("<", "<\u200B") + "</b>", note);
                // GetPalette returns null while a texture is still being read or has failed;
                // IsFailed tells the two apart for the message.
                PaletteResult colors = plugin.Textures.GetPalette(texture, centerCount);
                if (colors == null)
                {
                    GUILayout.Label(plugin.Textures.IsFailed(texture) ? "Couldn't read this texture." : "Reading texture...", note);
                    continue;
                }
                for (int ci = 0; ci < colors.Centers.Length; ci++)
                {
                    Color32 center = colors.Centers[ci];
                    // Index of the saved mapping for this texture and center, negative when the
                    // region keeps its own color.
                    int entry = PaletteMath.FindEntry(entries, texName, center);
                    Color32 target = entry >= 0 ? entries[entry].Target : center;
                    // Unique per row: target prefix, the texture's instance id and the center's
                    // hex. It is both the field-id base and the value kept in selectedRegion.
                    string rk = key + "rg." + texture.GetInstanceID() + "." + PaletteMath.Hex(center);
                    bool show = string.Equals(open, rk, StringComparison.Ordinal);
                    // The region's color as it looks now: the center after the whole-texture
                    // adjustment, rotated by the texture's hue.
                    Color32 shownOriginal = (Color32)ColorUtil.RotateHue(PaletteMath.Adjust(center, adjust), texHue);
                    GUILayout.BeginHorizontal();
                    Swatch(shownOriginal, 24f);
                    GUILayout.Label("→", GUILayout.Width(16f));
                    // Unchanged regions show the skin's real color (hue included); exact codes show the code untouched.
                    Swatch(entry >= 0 ? (exactRegions ? (Color)target : ColorUtil.RotateHue(target, texHue)) : shownOriginal, 24f);
                    // Shows the mapped target when there is one, otherwise the current color;
                    // EditField returns the text only when it changed or is pending.
                    string typed = EditField(rk + ".hex", "#" + PaletteMath.Hex(entry >= 0 ? target : shownOriginal), 80f, 9);
                    GUILayout.Label(string.Format("{0:0.#}%", colors.Coverage[ci] * 100f), GUILayout.Width(44f));
                    // Edit opens this row and closes any other; Done clears the selection, so one
                    // region editor is open at most.
                    if (GUILayout.Button(show ? "Done" : "Edit", GUILayout.Width(50f))) selectedRegion = show ? null : rk;
                    bool wasEnabled = GUI.enabled;
                    GUI.enabled = wasEnabled && entry >= 0;
                    // Reset is only enabled for a mapped region; passing null removes its entry.
                    if (GUILayout.Button("Reset", GUILayout.Width(52f))) SetRegion(tc, texName, center, null);
                    GUI.enabled = wasEnabled;
                    GUILayout.EndHorizontal();
                    // Only a complete hex code is applied; partial typing stays pending in the
                    // box. SetSource records the normalised code so the box isn't treated as
                    // changed from outside.
                    if (typed != null && ColorUtil.IsFullHex(typed))
                    {
                        Color32 typedColor = (Color32)ColorUtil.ParseHex(typed, shownOriginal);
                        SetSource(rk + ".hex", "#" + PaletteMath.Hex(typedColor));
                        SetRegion(tc, texName, center, typedColor);
                    }
                    // The editor reads the live mapping each time, so edits from the hex box show up at once.
                    if (show)
                    {
                        // The getter re-parses RegionMap on every call rather than using the row's
                        // entry, so a value written by the hex box earlier in this pass is what
                        // the editor shows.
                        ColorEditor(rk + ".ed",
                            () =>
                            {
                                List<PaletteConfigEntry> live = PaletteMath.Parse(tc.RegionMap.Value);
                                int at = PaletteMath.FindEntry(live, texName, center);
                                return at >= 0 ? (Color)live[at].Target : (Color)shownOriginal;
                            },
                            c => SetRegion(tc, texName, center, (Color32)c));
                    }
                }
            }
            // Set by SetRegion when the list is at PaletteMath.MaxEntries; frozen so the warning
            // line is the same in both passes.
            if (Stable(key + "regionsFull", regionsFull))
                GUILayout.Label("<color=#FF8080>You've saved 1024 region colors, the most one slot can hold. " +
                    "\"Reset all regions\" clears them.</color>", note);
            GUILayout.Space(2f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Left = the region's color now (after the sliders), right = what it becomes. Detail and shading are kept.", note);
            if (GUILayout.Button("Reset all regions", GUILayout.Width(130f)))
            {
                // An empty map removes every mapping for this target at once.
                tc.RegionMap.Value = string.Empty;
                regionsFull = false;
                GUIUtility.keyboardControl = 0;
            }
            GUILayout.EndHorizontal();
            GUI.enabled = inner;
        }

        /// <summary>
        /// Parses the stored values to count them, for example "Shader settings (3 set)"; an empty
        /// or unparseable string gives the plain title.
        /// </summary>
        private static string ShaderSectionTitle(TargetConfig tc)
        {
            string raw = tc.ShaderValues.Value;
            if (string.IsNullOrEmpty(raw)) return "Shader settings";
            int count = ShaderSettings.Parse(raw).Count;
            if (count <= 0) return "Shader settings";
            return string.Format("Shader settings ({0} set)", count);
        }

        // "Shader settings": the skin's own shader properties.
        // Writes the shader-values config only when the user changed something this pass.
        private void DrawShaderSettings(TargetConfig tc, string key, int index, bool inner)
        {
            // Shader section: pick a part (or every part), then list each non-texture property of
            // the relevant materials with a tick to take it over. Edits go into the local values
            // list and are written back once at the end, only when changed.
            GUILayout.Label("Every setting of your skin's shader, including ones the game never rolls. Tick one to take it over (it starts at the skin's current value), then slide or type. Colors follow \"Color codes are exact\". Up to 96 are shared with modded friends (all slots together; the same settings on several slots count once).", note);
            // Hidden properties (flagged HideInInspector / PerRendererData) are off by default.
            bool hidden = GUILayout.Toggle(showHiddenShaderProps, " Show hidden properties", richToggle);
            if (hidden != showHiddenShaderProps) showHiddenShaderProps = hidden;
            // The toggle takes effect at once, but the rows below follow the value frozen at
            // Layout so both passes draw the same property list.
            bool showHidden = Stable(key + "shaderHidden", showHiddenShaderProps);
            bool global = plugin.Settings.UseCharacterForAll.Value;
            plugin.Engine.CollectLocalShaderMaterials(global, index, shaderMaterials);
            if (shaderMaterials.Count == 0)
            {
                GUILayout.Label("Your skin's shader shows up here once your character is spawned (hub, mission or the loadout screen).", note);
                return;
            }
            // Parsed once per pass; ticking, editing and resetting all mutate this list, and the
            // config string is rebuilt from it at the end.
            List<ShaderValue> values = ShaderSettings.Parse(tc.ShaderValues.Value);
            bool changed = false;

            // One skin part at a time (or every part at once).
            shownShaderProps.Clear();
            plugin.Engine.CollectLocalParts(global, index, skinParts);
            string face = plugin.Engine.FaceLightPart();
            string wanted;
            if (!shaderPartWanted.TryGetValue(index, out wanted)) wanted = string.Empty;
            // The shown part changes only at Layout (or on first use), and falls back to "every
            // part" when the wanted part is no longer among this skin's parts.
            if (Event.current.type == EventType.Layout || !shaderPartShown.ContainsKey(index))
                shaderPartShown[index] = skinParts.Exists(x => x.Name == wanted) ? wanted : string.Empty;
            string partName = shaderPartShown[index];
            RecolorEngine.PartInfo part = partName.Length > 0 ? skinParts.Find(x => x.Name == partName) : null;
            // Part key 0 stands for every part; values whose Part is 0 are the whole-skin
            // settings.
            uint partKey = part != null ? part.Key : 0;
            GUILayout.Label("<b>Apply to</b>", note);
            // A toggle drawn as a button acts as a radio button: it returns true while selected,
            // so the extra test makes only a click on an unselected choice change
            // shaderPartWanted, which applies at the next Layout.
            if (GUILayout.Toggle(partKey == 0, "Every part of the skin", GUI.skin.button) && partKey != 0)
                shaderPartWanted[index] = string.Empty;
            foreach (RecolorEngine.PartInfo info in skinParts)
            {
                string label = PartLabel(info) + ": " + info.MaterialName.Replace("<", "<\u200B") + (info.Name == face ? "  (face light)" : string.Empty);
                if (GUILayout.Toggle(partKey == info.Key, label, GUI.skin.button) && partKey != info.Key)
                    shaderPartWanted[index] = info.Name;
            }
            // How many saved values belong to the part being shown, for the count beside the
            // shader name.
            int partCount = 0;
            foreach (ShaderValue v in values)
                if (v.Part == partKey) partCount++;
            GUILayout.Label(partKey == 0 ? "Settings here change every part. Pick a part to change just that one (they win over these)."
                : "Settings here change only this part, wherever it's shown (your model, menus, other players' screens).", note);
            // With a single part picked, only that part's material is listed, replacing the
            // materials collected above.
            if (part != null)
            {
                shaderMaterials.Clear();
                if (part.Material != null) shaderMaterials.Add(part.Material);
            }

            foreach (Material m in shaderMaterials)
            {
                Shader shader = m.shader;
                if (shader == null) continue;
                GUILayout.Space(3f);
                GUILayout.Label("<b>" + shader.name.Replace("<", "<\u200B") + "</b>" +
                    (part != null ? string.Format("  <color=#9a9a9a>{0}, {1} set</color>", PartLabel(part), partCount) : string.Empty), note);
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    ShaderPropertyType type = shader.GetPropertyType(i);
                    // Texture properties are never offered here.
                    if (type == ShaderPropertyType.Texture) continue; // the skin's own maps: the region editor covers those
                    string name = shader.GetPropertyName(i);
                    // _HueShift and names that ShaderSettings.ValidName rejects are left out of
                    // the list.
                    if (name == "_HueShift" || !ShaderSettings.ValidName(name)) continue;
                    ShaderPropertyFlags flags = shader.GetPropertyFlags(i);
                    // Properties flagged HideInInspector or PerRendererData are skipped unless the
                    // frozen show-hidden flag is on.
                    if ((flags & (ShaderPropertyFlags.HideInInspector | ShaderPropertyFlags.PerRendererData)) != 0 && !showHidden) continue;
                    // When several materials share a property name, only the first one draws it.
                    if (!shownShaderProps.Add(name)) continue; // drawn already for an earlier material this pass
                    // |= collects whether any row changed the list without letting a later row
                    // reset it.
                    changed |= DrawShaderProperty(key, m, shader, i, name, type, flags, values, partKey, part != null ? part.Name : null);
                }
            }
            // Shows the warning when more values are set than ShaderSettings.MaxWireTotal.
            if (Stable(key + "shaderOverWire", values.Count > ShaderSettings.MaxWireTotal))
                GUILayout.Label("<color=#FFB080>" + values.Count + " set: modded friends get the first 96.</color>", note);
            GUILayout.Space(2f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Reset all shader settings", GUILayout.Width(180f)))
            {
                values.Clear();
                changed = true;
                GUIUtility.keyboardControl = 0;
            }
            GUILayout.EndHorizontal();
            if (changed)
            {
                // The config is only written when the formatted text differs from what is stored.
                string written = ShaderSettings.Format(values);
                if (!string.Equals(written, tc.ShaderValues.Value, StringComparison.Ordinal)) tc.ShaderValues.Value = written;
            }
        }

        // One shader property row: tick to take over, then the edit controls for its type. Returns true if the user changed the list.
        private bool DrawShaderProperty(string key, Material m, Shader shader, int i, string name, ShaderPropertyType type, ShaderPropertyFlags flags, List<ShaderValue> values, uint part, string partName)
        {
            // Draws the tick and, for owned properties, the edit controls; the values list is
            // changed in place and true is returned when it was.
            bool changed = false;
            // Index of the value for this name and part, negative when the property isn't taken
            // over.
            int owned = ShaderSettings.Find(values, name, part);
            // The property's description with its technical name beside it.
            string description = shader.GetPropertyDescription(i);
            string title = string.IsNullOrEmpty(description) || description == name
                ? name
                : description.Replace("<", "<\u200B") + "  <color=#9a9a9a>" + name + "</color>";
            // The title shows the description with the technical name in gray beside it, or just
            // the name when the description is empty or the same.
            bool own = GUILayout.Toggle(owned >= 0, " " + title, richToggle);
            if (own != (owned >= 0))
            {
                if (own)
                {
                    // Ticking seeds the value from the material's current setting, tagged with the
                    // part being shown.
                    ShaderValue v = CurrentShaderValue(m, shader, i, name, type);
                    v.Part = part;
                    v.PartName = partName;
                    ShaderSettings.Set(values, v);
                }
                else ShaderSettings.Remove(values, name, part);
                changed = true;
                GUIUtility.keyboardControl = 0;
            }
            // The row key includes the part, so the same property keeps separate boxes and frozen
            // state per part.
            string rowKey = key + "sp." + part + "." + name;
            // Frozen per pass so Layout and Repaint draw the same rows.
            if (!Stable(rowKey, owned >= 0)) return changed;

            // Re-find: the toggle above may have added or removed it.
            owned = ShaderSettings.Find(values, name, part);
            // If a just-unticked row is still drawn because of the frozen flag, its controls read
            // from the material and, since owned is then negative, nothing is written back.
            ShaderValue v2 = owned >= 0 ? values[owned] : CurrentShaderValue(m, shader, i, name, type);
            v2.Part = part;
            v2.PartName = partName;
            // Kept to compare against after the controls run; the value is written back only when
            // they differ.
            ShaderValue original = v2;
            int id = shader.GetPropertyNameId(i);
            GUILayout.BeginHorizontal();
            GUILayout.Space(18f);
            GUILayout.BeginVertical();
            switch (type)
            {
                case ShaderPropertyType.Range:
                {
                    // Range limits are sorted, so a shader declaring them in either order gives a
                    // valid slider.
                    Vector2 range = shader.GetPropertyRangeLimits(i);
                    v2.Kind = ShaderValueKind.Float;
                    v2.X = FloatRow(rowKey + ".x", "Value", v2.X, Mathf.Min(range.x, range.y), Mathf.Max(range.x, range.y));
                    break;
                }
                case ShaderPropertyType.Float:
                {
                    // Unbounded floats get a soft range around their current and default values (type anything to exceed it).
                    float current = m.GetFloat(id);
                    float @default = shader.GetPropertyDefaultFloatValue(i);
                    // For example current 3 and default 0.5: min is min(0, 0.5) = 0 and max is
                    // max(1, 6, 1) = 6; the range is then widened to include the saved value, so
                    // -2 would lower min to -2.
                    float min = Mathf.Min(0f, Mathf.Min(current, @default));
                    float max = Mathf.Max(1f, Mathf.Max(Mathf.Abs(current) * 2f, Mathf.Abs(@default) * 2f));
                    v2.Kind = ShaderValueKind.Float;
                    v2.X = FloatRow(rowKey + ".x", "Value", v2.X, Mathf.Min(min, v2.X), Mathf.Max(max, v2.X));
                    break;
                }
                case ShaderPropertyType.Int:
                {
                    // Ints get 0 to at least 10 or twice the current value (current 8 gives 16),
                    // widened to the saved value, and the result is rounded to a whole number.
                    float current = m.GetInteger(id);
                    float max = Mathf.Max(10f, Mathf.Abs(current) * 2f);
                    v2.Kind = ShaderValueKind.Int;
                    v2.X = Mathf.Round(FloatRow(rowKey + ".x", "Value", v2.X, Mathf.Min(0f, v2.X), Mathf.Max(max, v2.X)));
                    break;
                }
                case ShaderPropertyType.Color:
                {
                    // HDR colors get the intensity split in ShaderColorEditor; others are treated
                    // as plain 0..1 colors.
                    bool hdr = (flags & ShaderPropertyFlags.HDR) != 0;
                    v2 = ShaderColorEditor(rowKey, v2, hdr);
                    break;
                }
                case ShaderPropertyType.Vector:
                {
                    v2.Kind = ShaderValueKind.Vector;
                    VectorRow(rowKey, ref v2);
                    break;
                }
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // Only taken-over properties are written back, and only when the controls actually
            // changed something.
            if (owned >= 0 && !ShaderSettings.Same(v2, original))
            {
                ShaderSettings.Set(values, v2);
                changed = true;
            }
            return changed;
        }

        // "Body, material 1" and the like: which renderer and material slot a part is.
        private static string PartLabel(RecolorEngine.PartInfo info)
        {
            // Maps the role to a readable name: "tp0" gives "Body", "tp3" gives "Body model 3",
            // "n:Helmet" gives "Helmet" (with "<" defused), anything else stays as is; ",
            // material" and the slot follow.
            string role = info.Role == "tp0" ? "Body"
                : info.Role.StartsWith("tp", StringComparison.Ordinal) ? "Body model " + info.Role.Substring(2)
                : info.Role.StartsWith("n:", StringComparison.Ordinal) ? info.Role.Substring(2).Replace("<", "<\u200B")
                : info.Role;
            return role + ", material " + info.Slot;
        }

        /// <summary>
        /// Builds a value from the material's live setting, read by the property's name id, with
        /// the name's hash filled in; the kind follows the property type, Range read as Float.
        /// </summary>
        private static ShaderValue CurrentShaderValue(Material m, Shader shader, int i, string name, ShaderPropertyType type)
        {
            int id = shader.GetPropertyNameId(i);
            ShaderValue v = new ShaderValue { Name = name, Hash = ShaderSettings.HashName(name) };
            switch (type)
            {
                case ShaderPropertyType.Color:
                { Color c = m.GetColor(id); v.Kind = ShaderValueKind.Color; v.X = c.r; v.Y = c.g; v.Z = c.b; v.W = c.a; break; }
                case ShaderPropertyType.Vector:
                { Vector4 c = m.GetVector(id); v.Kind = ShaderValueKind.Vector; v.X = c.x; v.Y = c.y; v.Z = c.z; v.W = c.w; break; }
                case ShaderPropertyType.Int:
                    v.Kind = ShaderValueKind.Int; v.X = m.GetInteger(id); break;
                default: // Float/Range
                    v.Kind = ShaderValueKind.Float; v.X = m.GetFloat(id); break;
            }
            return ShaderSettings.Sanitize(v);
        }

        // Color property: hex field + channel rows + alpha, plus an intensity slider for HDR colors (channels are stored as color * intensity).
        // For HDR colors the split into base color and intensity is remembered per property, so it survives the round trip.
        private ShaderValue ShaderColorEditor(string key, ShaderValue v, bool hdr)
        {
            // Edits a color value as a base color plus, for HDR, an intensity; the result carries
            // the edited base times the intensity in X, Y and Z and alpha in W.
            ShaderValue result = v;
            result.Kind = ShaderValueKind.Color;
            Color @base;
            float intensity;
            HdrEdit keep = null;
            // The remembered split is used only for HDR and only when the value coming in is
            // exactly what was written last time.
            if (hdr && hdrEdits.TryGetValue(key, out keep) && ShaderSettings.Same(keep.Written, v))
            {
                @base = keep.Base;
                intensity = keep.Intensity;
            }
            else
            {
                // Without a remembered split the largest channel sets the intensity, at least 1:
                // (2, 1, 0.5) gives intensity 2 and base (1, 0.5, 0.25), while (0.4, 0.2, 0) gives
                // intensity 1. Non-HDR colors use 1.
                intensity = hdr ? Mathf.Max(1f, Mathf.Max(v.X, v.Y, v.Z)) : 1f;
                @base = new Color(v.X / intensity, v.Y / intensity, v.Z / intensity, v.W);
            }
            Color edited = @base;
            float editedIntensity = intensity;
            // The setter keeps the base's alpha because alpha has its own row below; the callback
            // only assigns the local copy.
            ColorEditor(key + ".c", () => @base, c => edited = new Color(c.r, c.g, c.b, @base.a));
            edited.a = ChannelRow(key + ".a", "A", @base.a);
            // The intensity slider runs from 0 to 20, or further when the current intensity is
            // higher.
            if (hdr) editedIntensity = Mathf.Max(0f, FloatRow(key + ".i", "Intensity", intensity, 0f, Mathf.Max(20f, intensity)));
            // With nothing moved, the original value is returned as is, since dividing and
            // re-multiplying might not give the same floats back and would look like a change to
            // the caller.
            if (edited.r == @base.r && edited.g == @base.g && edited.b == @base.b && edited.a == @base.a && editedIntensity == intensity) result = v;
            else
            {
                // For example base (1, 0.5, 0.25) at intensity 3 is written as (3, 1.5, 0.75).
                result.X = edited.r * editedIntensity;
                result.Y = edited.g * editedIntensity;
                result.Z = edited.b * editedIntensity;
                result.W = edited.a;
                result = ShaderSettings.Sanitize(result);
            }
            // Remembering the split keeps it stable: base (0.5, 0.5, 0.5) at intensity 2 is
            // written as (1, 1, 1), which recomputed from scratch would become base (1, 1, 1) at
            // intensity 1.
            if (hdr)
            {
                if (keep == null)
                {
                    keep = new HdrEdit();
                    hdrEdits[key] = keep;
                }
                keep.Base = edited;
                keep.Intensity = editedIntensity;
                keep.Written = result;
            }
            return result;
        }

        /// <summary>
        /// Four number boxes on one line, one per component; only typed values change them.
        /// </summary>
        private void VectorRow(string key, ref ShaderValue v)
        {
            GUILayout.BeginHorizontal();
            v.X = VectorField(key + ".vx", "X", v.X);
            v.Y = VectorField(key + ".vy", "Y", v.Y);
            v.Z = VectorField(key + ".vz", "Z", v.Z);
            v.W = VectorField(key + ".vw", "W", v.W);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Commits a parsed number immediately and records its 4-decimal form as the box's source;
        /// unparseable text stays pending and the old value is returned.
        /// </summary>
        private float VectorField(string id, string label, float value)
        {
            GUILayout.Label(label, GUILayout.Width(14f));
            string typed = EditField(id, FormatPrecise(value), 70f, 14);
            if (typed != null && ColorUtil.TryParseNumber(typed, out float parsed))
            {
                SetSource(id, FormatPrecise(parsed));
                return parsed;
            }
            return value;
        }

        // Slider + number box row for shader float/int properties; the slider snaps to 0.0001 steps, typed numbers may go past its range.
        private float FloatRow(string id, string label, float value, float min, float max)
        {
            // A range with max at or below min is widened to one unit so the slider stays usable.
            if (max <= min) max = min + 1f;
            float clamped = Mathf.Clamp(value, min, max);
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(LabelWidth));
            float slider = GUILayout.HorizontalSlider(clamped, min, max);
            string typed = EditField(id, FormatPrecise(value), 70f, 14);
            GUILayout.EndHorizontal();
            // A moved slider wins over typed text and is rounded to 4 decimals, for example
            // 0.123456 becomes 0.1235.
            if (Mathf.Abs(slider - clamped) > 1e-6f) return Mathf.Round(slider * 10000f) / 10000f;
            // Typed numbers are taken as is, outside the slider's range too.
            if (typed != null && ColorUtil.TryParseNumber(typed, out float parsed))
            {
                SetSource(id, FormatPrecise(parsed));
                return parsed;
            }
            return value;
        }

        // Shader values round-trip through their own string fields too: same cleanup as FormatNumber, but 4 decimals.
        private static string FormatPrecise(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        // Applies a per-target region edit and writes the config only when the setting changed.
        private void SetRegion(TargetConfig tc, string texture, Color32 center, Color32? target)
        {
            // Re-parses the stored map so the change is applied to the latest value, then writes
            // it only if the formatted text changed.
            List<PaletteConfigEntry> entries = PaletteMath.Parse(tc.RegionMap.Value);
            int existing = PaletteMath.FindEntry(entries, texture, center);
            // A target equal to the center in RGB counts as no mapping and removes the entry;
            // alpha is ignored.
            bool same = target == null || (target.Value.r == center.r && target.Value.g == center.g && target.Value.b == center.b);
            if (target == null || same)
            {
                // Back to original / color-to-itself shrinks the saved set.
                if (existing >= 0) entries.RemoveAt(existing);
            }
            else if (existing >= 0 && PaletteMath.ScopeOf(entries[existing].Texture) != 0u)
            {
                // A texture-specific entry is updated in place.
                PaletteConfigEntry e = entries[existing];
                // An entry that already names a texture is updated in place; one that matched
                // without a texture scope is kept, and a new entry naming this texture is added in
                // the last branch instead. Alpha is stored as 255.
                e.Target = new Color32(target.Value.r, target.Value.g, target.Value.b, 255);
                entries[existing] = e;
            }
            else if (entries.Count >= PaletteMath.MaxEntries)
                // Full: warn instead of adding.
                regionsFull = true;
            else entries.Add(new PaletteConfigEntry { Texture = PaletteMath.CleanName(texture), Source = center, Target = new Color32(target.Value.r, target.Value.g, target.Value.b, 255) });

            // When the list was full nothing changed, so the text matches and nothing is written.
            string written = PaletteMath.Format(entries);
            if (!string.Equals(written, tc.RegionMap.Value, StringComparison.Ordinal)) tc.RegionMap.Value = written;
        }

        /// <summary>
        /// Draws a swatch as a black rectangle with the color inset one unit, giving a thin border.
        /// </summary>
        private void Swatch(Color c, float width)
        {
            Rect r = GUILayoutUtility.GetRect(width, 18f, GUILayout.Width(width));
            Color prev = GUI.color;
            GUI.color = Color.black;
            GUI.DrawTexture(r, white);
            GUI.color = c;
            GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), white);
            GUI.color = prev;
        }

        // Integer slider + box row for region count; both are clamped to the range.
        private void IntSliderRow(string id, string label, ConfigEntry<int> entry, int min, int max)
        {
            // The slider takes priority; typed text is applied only when the slider didn't move,
            // clamped to the range, so typing 99 above the maximum stores the maximum.
            int value = entry.Value;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(LabelWidth));
            float raw = GUILayout.HorizontalSlider(value, min, max);
            string typed = EditField(id, value.ToString(CultureInfo.InvariantCulture), 58f, 3);
            GUILayout.Label("", GUILayout.Width(16f)); // unit placeholder keeps the columns aligned with the float rows
            GUILayout.EndHorizontal();
            int next = Mathf.Clamp(Mathf.RoundToInt(raw), min, max);
            if (next != value) entry.Value = next;
            else if (typed != null && int.TryParse(typed.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int exact))
            {
                exact = Mathf.Clamp(exact, min, max);
                SetSource(id, exact.ToString(CultureInfo.InvariantCulture));
                entry.Value = exact;
            }
        }

        /// <summary>
        /// The string twin of Stable: at Layout, or for a key not seen before, the live value is
        /// stored and returned; other events get the stored value.
        /// </summary>
        private string StableString(string key, string live)
        {
            string held;
            if (Event.current.type == EventType.Layout || !layoutStrings.TryGetValue(key, out held)) { layoutStrings[key] = live; return live; }
            return held;
        }

        /// <summary>
        /// Draws the hue tools: the mode toolbar, then either the color-code editor or the rotation
        /// box, rainbow strip, slider, step buttons and presets.
        /// </summary>
        private void DrawHue(TargetConfig tc, string key, int index)
        {
            int mode = (int)tc.Mode.Value;
            int picked = GUILayout.Toolbar(mode, ModeLabels);
            if (picked != mode)
            {
                // Switching to the color-code mode seeds the code from the part's own hue when
                // PeekHueReference finds one, so the skin starts unchanged.
                Color32 reference;
                if (picked == (int)HueMode.Color && plugin.PeekHueReference(index, tc, out reference))
                    tc.HueColor.Value = "#" + PaletteMath.Hex(reference); // seed with the part's own hue
                tc.Mode.Value = (HueMode)picked;
                GUIUtility.keyboardControl = 0;
            }
            if (Stable(key + "hueColorMode", tc.Mode.Value == HueMode.Color))
            {
                DrawHueColor(tc, key, index);
                return;
            }
            float hue = tc.Hue.Value;

            GUILayout.BeginHorizontal();
            GUILayout.Label("Rotation", GUILayout.Width(LabelWidth));
            string text = EditField(key + "hue", FormatNumber(hue), 70f, 8);
            GUILayout.Label("°  (type any value, e.g. 252.5)", note);
            GUILayout.EndHorizontal();
            if (text != null && ColorUtil.TryParseNumber(text, out float parsed))
            {
                // Typed values wrap into [0,360); typing exactly 360 keeps 360.
                float set = Mathf.Repeat(parsed, 360f);
                // Repeat wraps typed values: 370 becomes 10, -30 becomes 330 and 720 becomes 0,
                // while exactly 360 is kept as 360.
                if (Mathf.Approximately(parsed, 360f)) set = 360f;
                SetSource(key + "hue", FormatNumber(set));
                tc.Hue.Value = set;
                hue = set;
            }

            // Rainbow strip with a position marker; the slider below is the fine control.
            Rect strip = GUILayoutUtility.GetRect(10f, 12f, GUILayout.ExpandWidth(true));
            GUI.DrawTexture(strip, hueStrip);
            // The marker's position along the strip; 90 degrees puts it a quarter of the way
            // across.
            float markerX = strip.x + strip.width * Mathf.Clamp01(hue / 360f);
            Color prev = GUI.color;
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(markerX - 2f, strip.y - 2f, 4f, strip.height + 4f), white);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(markerX - 1f, strip.y - 1f, 2f, strip.height + 2f), white);
            GUI.color = prev;

            float slider = GUILayout.HorizontalSlider(hue, 0f, 360f);
            // The slider snaps to tenths, for example 123.46 becomes 123.5.
            if (Mathf.Abs(slider - hue) > 0.0001f) tc.Hue.Value = Mathf.Clamp(Mathf.Round(slider * 10f) / 10f, 0f, 360f); // 0.1 steps

            GUILayout.BeginHorizontal();
            HueStep(tc, "-10", -10f);
            HueStep(tc, "-1", -1f);
            HueStep(tc, "-0.1", -0.1f);
            HueStep(tc, "+0.1", 0.1f);
            HueStep(tc, "+1", 1f);
            HueStep(tc, "+10", 10f);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            foreach (float preset in HuePresets)
            {
                if (GUILayout.Button(string.Format("{0:0}°", preset), GUILayout.MinWidth(20f)))
                    tc.Hue.Value = preset;
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Color-code mode: the code editor, then per texture a grid of clickable swatches for its
        /// colorful palette centers, the produced color and a hint line.
        /// </summary>
        private void DrawHueColor(TargetConfig tc, string key, int index)
        {
            GUILayout.Label("Type a color code. The part of your skin picked below turns that color and the rest of the skin shifts along with it (still a hue rotation, so players without the mod see it too).", note);
            ColorEditor(key + "huecolor", tc.HueColor);

            GUILayout.Space(2f);
            GUILayout.Label("<b>Part of the skin that becomes this color</b>", note);
            bool auto = string.IsNullOrEmpty(tc.HueColorChoice.Value);
            // Ticking Auto clears the choice; unticking it does nothing, because the state comes
            // from whether a choice is stored.
            if (GUILayout.Toggle(auto, " Auto (the skin's most prominent color)", richToggle) && !auto)
                tc.HueColorChoice.Value = string.Empty;
            SkinRecolorPlugin.HueMatchState match = plugin.GetHueMatch(index);
            // A stored choice gives the texture scope and the reference color of the swatch the
            // user clicked.
            bool chosen = HueMatch.TryParseChoice(tc.HueColorChoice.Value, out uint chosenScope, out Color32 chosenRef);
            // Clamped so an out-of-range stored count still samples a valid number of centers.
            int centerCount = Mathf.Clamp(tc.RegionCount.Value, PaletteMath.MinRegions, PaletteMath.MaxRegions);
            // With the 486-unit column and 162 units for the label and margins this is floor(324 /
            // 32) = 10 swatches per row, never fewer than 4.
            int swatchSize = Mathf.Max(4, Mathf.FloorToInt((ContentWidth - 162f) / 32f));
            plugin.Engine.CollectLocalTextures(plugin.Settings.UseCharacterForAll.Value, index, hueTextures, hueHues, false);
            if (hueTextures.Count == 0)
                GUILayout.Label("Your skin's colors show up here once your character is spawned (hub or mission).", note);
            for (int ti = 0; ti < hueTextures.Count; ti++)
            {
                Texture texture = hueTextures[ti];
                float texHue = hueHues[ti];
                string texName = texture.name;
                PaletteResult colors = plugin.Textures.GetPalette(texture, centerCount);
                GUILayout.BeginHorizontal();
                GUILayout.Label(texName.Replace("<", "<\u200B"), note, GUILayout.Width(150f));
                if (colors == null)
                {
                    GUILayout.Label(plugin.Textures.IsFailed(texture) ? "couldn't read this texture" : "reading...", note);
                }
                else
                {
                    // Drawn as a wrapping grid of swatches; colorless centers (white/gray/black) can't choose a hue, so they're left out.
                    uint texScope = PaletteMath.ScopeOf(PaletteMath.CleanName(texName));
                    // Scope of this texture, compared with the scope of the chosen or matched
                    // swatch to decide which one is highlighted.
                    int shown = 0;
                    for (int ci = 0; ci < colors.Centers.Length; ci++)
                    {
                        Color32 center = colors.Centers[ci];
                        if (!HueMatch.IsColorful(center)) continue;
                        // After each full row the line is closed and a new one started, indented
                        // past the 150-unit name column so swatches line up.
                        if (shown > 0 && shown % swatchSize == 0)
                        {
                            GUILayout.FlexibleSpace();
                            GUILayout.EndHorizontal();
                            GUILayout.BeginHorizontal();
                            GUILayout.Space(150f + 4f);
                        }
                        shown++;
                        Rect r = GUILayoutUtility.GetRect(30f, 22f, GUILayout.Width(30f));
                        if (GUI.Button(r, GUIContent.none))
                        {
                            tc.HueColorChoice.Value = HueMatch.FormatChoice(texName, center);
                            GUIUtility.keyboardControl = 0;
                        }
                        // An explicit choice decides the highlight when one parses; otherwise the
                        // plugin's automatic match does, if it has a reference.
                        bool selected = chosen ? texScope == chosenScope && SameRgb(center, chosenRef)
                                               : match.HasReference && texScope == match.Scope && SameRgb(center, match.Reference);
                        Color prevColor = GUI.color;
                        if (selected)
                        {
                            GUI.color = Color.white;
                            GUI.DrawTexture(r, white);
                            GUI.color = Color.black;
                            GUI.DrawTexture(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), white);
                        }
                        // Swatches are shown rotated by the texture's hue, like the region editor,
                        // so they match what the skin shows.
                        GUI.color = ColorUtil.RotateHue(center, texHue);
                        GUI.DrawTexture(new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f), white);
                        GUI.color = prevColor;
                    }
                    if (shown == 0) GUILayout.Label("no colored areas", note);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            // An unreadable code falls back to red for the hint checks below.
            Color target = ColorUtil.ParseHex(tc.HueColor.Value, Color.red);
            if (Stable(key + "hueColorResult", match.HasReference && match.TargetHasHue))
            {
                // What the rotation actually produces for the matched color.
                Color produced = ColorUtil.RotateHue(match.Reference, match.Turns);
                // Shown only when a reference was found and the target has a hue; the degrees
                // shown are Turns × 360, so 0.25 turns reads 90°.
                GUILayout.BeginHorizontal();
                GUILayout.Label("You get", GUILayout.Width(LabelWidth));
                Swatch(produced, 40f);
                GUILayout.Label("#" + PaletteMath.Hex((Color32)produced) + "   (rotation " + FormatNumber(match.Turns * 360f) + "°)", note);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            // The first matching case wins: target disabled, then a colorless code, then a found
            // match, then textures still pending, and otherwise a skin with no colorful areas.
            string hint;
            if (!tc.Enabled.Value) hint = "Turn on \"Recolor\" above for this to apply.";
            else if (!HueMatch.HasHue(target)) hint = "<color=#FF8080>That code is a gray/white/black: it has no hue to match.</color> For white or black parts use Texture regions (or Desaturate in Effects).";
            else if (match.HasReference) hint = "Hue only changes WHICH color: how light and how vivid it is stays the skin's own. For an exact shade use Texture regions.";
            else if (match.Pending) hint = "Waiting for your skin's textures (spawn in the hub or a mission)...";
            else hint = "<color=#FF8080>This skin has no colored areas for hue to change.</color> Use Tint or Texture regions instead.";
            GUILayout.Label(hint, note);
        }

        private static bool SameRgb(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b;

        /// <summary>
        /// Steps wrap and round to tenths: 355 + 10 gives 5, and 0 - 0.1 gives 359.9.
        /// </summary>
        private static void HueStep(TargetConfig tc, string label, float delta)
        {
            if (GUILayout.Button(label, GUILayout.MinWidth(36f)))
                tc.Hue.Value = Mathf.Round(Mathf.Repeat(tc.Hue.Value + delta, 360f) * 10f) / 10f;
        }

        // Collapsible tool group: a "[-]/[+] Title" button; open state lives in sectionOpen for this session.
        // Returns the open state as frozen at Layout, so both passes draw the same controls.
        private bool Section(int index, string title, bool on)
        {
            // Draws a header button that flips this section's open state; the "on" badge follows
            // the caller's flag.
            string mark = sectionOpen[index] ? "[-]" : "[+]";
            string badge = on ? "   <color=#8fe08f>on</color>" : "";
            // Button, not Label: no vertical stretch, the section tucks right under the row above.
            GUILayout.Space(2f);
            bool wasEnabled = GUI.enabled;
            // Forced enabled so sections can be opened and closed even while the target or parent
            // group is disabled.
            GUI.enabled = true;
            if (GUILayout.Button(mark + "  <b>" + title + "</b>" + badge, foldout)) sectionOpen[index] = !sectionOpen[index];
            GUI.enabled = wasEnabled;
            // Returned frozen, so a click reshapes the content from the next Layout on and both
            // passes of a frame agree.
            return Stable("section" + index, sectionOpen[index]);
        }

        // Frozen at Layout and replayed at Repaint so the pair always builds the same controls.
        private bool Stable(string key, bool live)
        {
            // On Layout, or the first time a key is seen in any event, the live value is stored
            // and returned; later events in the frame get what was stored.
            bool held;
            if (Event.current.type == EventType.Layout || !layoutFlags.TryGetValue(key, out held)) { layoutFlags[key] = live; return live; }
            return held;
        }

        /// <summary>
        /// A rich-text toggle bound to a bool setting, writing it only when the value flips.
        /// </summary>
        private void Toggle(ConfigEntry<bool> entry, string label)
        {
            bool value = GUILayout.Toggle(entry.Value, label, richToggle);
            if (value != entry.Value) entry.Value = value;
        }

        // Hex field + R/G/B rows + swatch for a color setting: accepts both hex codes and channel numbers.
        private void ColorEditor(string id, ConfigEntry<string> entry)
        {
            // Stored colors are hex strings: an unreadable value shows as white and every change
            // is written back through ColorUtil.ToHex.
            ColorEditor(id,
                () => ColorUtil.ParseHex(entry.Value, Color.white),
                c => entry.Value = ColorUtil.ToHex(c));
        }

        // Core editor: get/set a base color (0..1).
        private void ColorEditor(string id, Func<Color> get, Action<Color> set)
        {
            // Draws a hex box with a swatch, R/G/B rows and the preset row; each can call set, and
            // later controls see the color the earlier ones produced.
            Color current = get();
            string hex = ColorUtil.ToHex(current);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Hex", GUILayout.Width(34f));
            string text = EditField(id + ".hex", hex, 90f, 9);
            Rect swatchRect = GUILayoutUtility.GetRect(40f, 20f, GUILayout.ExpandWidth(true));
            Color prev = GUI.color;
            GUI.color = current;
            GUI.DrawTexture(swatchRect, white);
            GUI.color = prev;
            GUILayout.EndHorizontal();
            if (text != null && ColorUtil.IsFullHex(text))
            {
                // Parsing and re-formatting gives the canonical form, which becomes the box's
                // source so it isn't seen as an outside change.
                string full = ColorUtil.ToHex(ColorUtil.ParseHex(text, current));
                SetSource(id + ".hex", full);
                current = ColorUtil.ParseHex(full, current);
                set(current); // apply the typed code even when it equals the current color
            }

            // Channel rows start from the color after any hex commit, so a code typed this event
            // isn't overwritten by stale channel values.
            Color fromChannels = current;
            fromChannels.r = ChannelRow(id + ".r", "R", current.r);
            fromChannels.g = ChannelRow(id + ".g", "G", current.g);
            fromChannels.b = ChannelRow(id + ".b", "B", current.b);
            // Written only when a channel actually moved.
            if (fromChannels.r != current.r || fromChannels.g != current.g || fromChannels.b != current.b)
                set(fromChannels);

            GUILayout.BeginHorizontal();
            foreach (Color preset in ColorPresets)
            {
                Rect r = GUILayoutUtility.GetRect(22f, 18f, GUILayout.ExpandWidth(true));
                // Clicking a preset also drops keyboard focus so the hex and channel boxes refresh
                // to it.
                if (GUI.Button(r, GUIContent.none))
                {
                    set(preset);
                    GUIUtility.keyboardControl = 0;
                }
                prev = GUI.color;
                GUI.color = preset;
                GUI.DrawTexture(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), white);
                GUI.color = prev;
            }
            GUILayout.EndHorizontal();
        }

        // One channel row: label, slider and 0..255 box; the slider snaps to 8-bit values, typed numbers are clamped.
        private float ChannelRow(string id, string label, float value)
        {
            // Shows the channel as 0..255: 0.5 shows 128. A moved slider snaps to the nearest
            // 255th (0.2 stays 51/255); a typed 300 is clamped to 255.
            int num = Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(16f));
            float slider = GUILayout.HorizontalSlider(value, 0f, 1f);
            string typed = EditField(id, num.ToString(CultureInfo.InvariantCulture), 44f, 3);
            GUILayout.EndHorizontal();
            // The slider is compared with the incoming value, so it only counts as moved when the
            // user dragged it.
            if (Mathf.Abs(slider - value) > 0.0001f) return Mathf.Round(Mathf.Clamp01(slider) * 255f) / 255f;
            if (typed != null && int.TryParse(typed.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                parsed = Mathf.Clamp(parsed, 0, 255);
                SetSource(id, parsed.ToString(CultureInfo.InvariantCulture));
                return parsed / 255f;
            }
            return value;
        }

        private void SliderRow(string id, string label, ConfigEntry<float> entry, float min, float max, float displayScale, string suffix, float step)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(LabelWidth));
            SliderControls(id, entry, min, max, displayScale, suffix, step);
            GUILayout.EndHorizontal();
        }

        // Slider, number box and unit label for a float setting; the slider snaps to step, typed numbers are clamped to the range.
        private void SliderControls(string id, ConfigEntry<float> entry, float min, float max, float displayScale, string suffix, float step)
        {
            // Shows the value times displayScale, so 0.25 with a scale of 100 shows 25; the slider
            // snaps to step and clamps, for example 0.12345 with step 0.001 gives 0.123.
            float value = entry.Value;
            float raw = GUILayout.HorizontalSlider(value, min, max);
            string typed = EditField(id, FormatNumber(value * displayScale), 58f, 9);
            GUILayout.Label(suffix, GUILayout.Width(16f));

            if (Mathf.Abs(raw - value) > 0.00001f) entry.Value = Mathf.Clamp(Mathf.Round(raw / step) * step, min, max);
            else if (typed != null && ColorUtil.TryParseNumber(typed, out float exact))
            {
                // Typed numbers are divided back by the scale and clamped: typing 40 for a
                // percentage stores 0.4, and the box then shows the clamped result.
                float back = Mathf.Clamp(exact / displayScale, min, max);
                SetSource(id, FormatNumber(back * displayScale));
                entry.Value = back;
            }
        }

        /// <summary>
        /// Returns the text when it changed this event, or during Layout while an edit is pending;
        /// otherwise null. Callers commit text they can parse and call SetSource, which clears
        /// Dirty; text they reject stays pending and tinted until the box loses focus, when it is
        /// reset to the current value.
        /// </summary>
        private string EditField(string id, string current, float width, int maxLength)
        {
            FieldState state;
            // The first draw for an id starts with both Text and Source set to the value shown.
            if (!fields.TryGetValue(id, out state)) { state = new FieldState { Text = current, Source = current }; fields[id] = state; }

            // Only while unfocused: caret navigation and selection need the buffer untouched while typing. A pending edit the user never
            // committed is dropped too.
            if (!state.Focused && !string.Equals(GUI.GetNameOfFocusedControl(), id, StringComparison.Ordinal))
            {
                // An outside change is recognised when the value being shown differs from the
                // remembered source; in that case, or when an edit was left pending, the box is
                // refreshed.
                if (state.Dirty || !string.Equals(state.Source, current, StringComparison.Ordinal))
                {
                    state.Text = current;
                    state.Source = current;
                    state.Dirty = false;
                }
            }

            Color prev = GUI.color;
            if (state.Dirty) GUI.color = PendingFieldTint;

            GUI.SetNextControlName(id);
            string next = GUILayout.TextField(state.Text ?? string.Empty, maxLength, GUILayout.Width(width));
            GUI.color = prev;
            // Focus is read after the text field is drawn, so the next event knows whether this
            // box was being typed in.
            state.Focused = string.Equals(GUI.GetNameOfFocusedControl(), id, StringComparison.Ordinal);

            // Typing marks the box pending and hands the text to the caller straight away.
            if (!string.Equals(next, state.Text, StringComparison.Ordinal))
            {
                state.Text = next;
                state.Dirty = true;
                return next;
            }
            // Re-offering pending text at each Layout lets the caller retry it, for example after
            // the value behind it changed, until it is committed or abandoned.
            if (state.Dirty && Event.current != null && Event.current.type == EventType.Layout) return state.Text;
            return null;
        }

        /// <summary>
        /// Marks the box's text as matching the value just committed and clears Dirty; an id with
        /// no box yet is ignored.
        /// </summary>
        private void SetSource(string id, string value)
        {
            FieldState state;
            if (fields.TryGetValue(id, out state)) { state.Source = value; state.Dirty = false; }
        }

        /// <summary>
        /// Invariant culture and at most two decimals without trailing zeros: 252.5 stays "252.5",
        /// 1/3 becomes "0.33" and 10 becomes "10".
        /// </summary>
        private static string FormatNumber(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private void DrawLooks(Settings s)
        {
            // Re-listed every few seconds at Layout, and right after a save or delete.
            if (Event.current.type == EventType.Layout && (looksDirty || Time.unscaledTime >= looksRefreshAt))
            {
                // Listing happens only at Layout, so the list of rows is the same in both passes
                // of a frame.
                looks = s.ListLooks();
                looksDirty = false;
                // Re-listed at most every 3 seconds unless a save or delete marks the list dirty.
                looksRefreshAt = Time.unscaledTime + 3f;
            }

            GUILayout.Label("<b>Saved looks</b>", header);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", GUILayout.Width(40f));
            GUI.SetNextControlName("lookName");
            lookName = GUILayout.TextField(lookName ?? string.Empty, 48);
            // A null clean name disables Save; a case-insensitive match with an existing look
            // turns the button into "Overwrite".
            string clean = Settings.CleanLookName(lookName);
            bool exists = clean != null && looks.Exists(n => string.Equals(n, clean, StringComparison.OrdinalIgnoreCase));
            bool prev = GUI.enabled;
            GUI.enabled = prev && clean != null;
            if (GUILayout.Button(exists ? "Overwrite" : "Save", GUILayout.Width(90f)))
            {
                // SaveLook, LoadLook and DeleteLook return an error message or null; null means
                // success and a status line is built instead.
                string error = s.SaveLook(lookName);
                lookStatus = error ?? "Saved \"" + clean + "\".";
                looksDirty = true;
                plugin.SaveSoon();
                GUIUtility.keyboardControl = 0;
            }
            GUI.enabled = prev;
            GUILayout.EndHorizontal();

            if (looks.Count == 0)
                GUILayout.Label("No saved looks yet: type a name and press Save. It stores every slot's colors, texture, effects and shader settings.", note);

            for (int i = 0; i < looks.Count; i++)
            {
                string name = looks[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label("• " + name.Replace("<", "<\u200B"), note);
                if (GUILayout.Button("Load", GUILayout.Width(60f)))
                {
                    string error = s.LoadLook(name);
                    lookStatus = error ?? "Loaded \"" + name + "\".";
                    lookName = name;
                    plugin.SaveSoon();
                    GUIUtility.keyboardControl = 0;
                }
                // Two-step delete: the first click arms the button for 4 seconds and a second
                // click on the same name within that time deletes. For example, armed at 10 s, a
                // click before 14 s deletes.
                bool confirming = string.Equals(confirmDelete, name, StringComparison.Ordinal) && Time.unscaledTime < confirmDeleteUntil;
                if (GUILayout.Button(confirming ? "Sure?" : "Delete", GUILayout.Width(60f)))
                {
                    if (confirming)
                    {
                        string error = s.DeleteLook(name);
                        lookStatus = error ?? "Deleted \"" + name + "\".";
                        confirmDelete = null;
                        looksDirty = true;
                    }
                    else
                    {
                        // Arming another name replaces the previous one, so one look is armed at a
                        // time.
                        confirmDelete = name;
                        confirmDeleteUntil = Time.unscaledTime + 4f;
                    }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Label((lookStatus.Length > 0 ? lookStatus + "  " : string.Empty) + "<color=#9a9a9a>Files: BepInEx/config/SkinRecolor Looks (share them with friends).</color>", note);
        }

        /// <summary>
        /// Multiplayer section: sharing toggles, sync status, what players without the mod see, and
        /// one line per player with their recolor state.
        /// </summary>
        private void DrawMultiplayer(Settings s)
        {
            GUILayout.Label("<b>Multiplayer</b>", header);

            bool share = GUILayout.Toggle(s.ShareMyColors.Value, " Share my colors with other modded players", richToggle);
            if (share != s.ShareMyColors.Value) s.ShareMyColors.Value = share;

            VanillaHue vanilla = plugin.Vanilla;
            bool prev = GUI.enabled;
            // The vanilla-visible toggle is clickable only while sharing is on and the vanilla hue
            // support reports itself available.
            GUI.enabled = prev && share && vanilla != null && vanilla.Available;
            bool onVanilla = GUILayout.Toggle(s.VanillaVisible.Value, " Also show my HUE to players without the mod", richToggle);
            if (onVanilla != s.VanillaVisible.Value) s.VanillaVisible.Value = onVanilla;
            GUI.enabled = prev;

            bool show = GUILayout.Toggle(s.ShowOthersColors.Value, " Show other players' colors", richToggle);
            if (show != s.ShowOthersColors.Value) s.ShowOthersColors.Value = show;

            GUILayout.Label(SyncStatus(), note);

            if (vanilla != null)
            {
                vanilla.Describe(vanillaLines);
                // The frozen flag keeps the block's presence the same in both passes; the live
                // count check keeps it empty if the lines were cleared since Layout.
                if (Stable("vanillaLines", vanillaLines.Count > 0) && vanillaLines.Count > 0)
                {
                    GUILayout.Space(4f);
                    GUILayout.Label("<b>What players without the mod see</b> (hue only, never tint):", note);
                    for (int i = 0; i < vanillaLines.Count; i++) GUILayout.Label("• " + vanillaLines[i], playerLine);
                }
            }

            GUILayout.Space(4f);
            IReadOnlyList<Player> players = plugin.Engine.Players;
            Player local = null;
            // A throw from the lookup leaves local null, and then every player is treated as
            // remote.
            try { local = Player.LocalPlayer; } catch { }
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null) continue;
                string state;
                if (p == local)
                {
                    state = plugin.LocalProfile.AnyActive ? "you, recolored" : "you";
                }
                else
                {
                    // Per player: look up the profile by this player's own ids.
                    ulong id;
                    // The remote profile is looked up by the player's Steam id and, when online
                    // and an owner id was found, by that id as well.
                    bool hasId = RecolorEngine.TryGetOwnerId(p, out id);
                    ColorProfile profile = plugin.GetRemoteProfile(RecolorEngine.SafeSteamId(p), hasId && plugin.Net.IsOnline, id);
                    state = profile == null ? "no SkinRecolor"
                        : !s.ShowOthersColors.Value ? "has SkinRecolor (hidden by you)"
                        : profile.AnyActive ? "has SkinRecolor, recolored"
                        : "has SkinRecolor";
                }
                string name;
                // Falls back to the GameObject's name when reading Name throws or gives an empty
                // string.
                try { name = p.Name ?? string.Empty; } catch { name = p.gameObject.name; }
                if (string.IsNullOrEmpty(name)) name = p.gameObject.name;
                name = name.Replace("<", "<\u200B"); // steam names are free-form: never rich text
                GUILayout.Label("• " + name + "  <color=#9a9a9a>(" + state + ")</color>", playerLine);
            }
        }

        /// <summary>
        /// An active Steam lobby takes over the status line; otherwise the network status is shown,
        /// with a note when lobby sync reported a reason for being off.
        /// </summary>
        private string SyncStatus()
        {
            NetSync net = plugin.Net;
            LobbySync lob = plugin.Lobby;
            // For example two other modded players give "Synced with 2 other players", one gives
            // "1 other player".
            if (lob != null && lob.IsActive)
            {
                int n = lob.RemoteCount;
                if (n != 0) return "In a Steam lobby. Synced with " + n + " other player" + (n == 1 ? "" : "s") + " running SkinRecolor (host doesn't need the mod).";
                return "In a Steam lobby. No other players with SkinRecolor yet.";
            }
            string status = net.StatusText;
            if (lob != null && lob.DisabledReason != null) status += " (Steam lobby sync is off: see the BepInEx log.)";
            return status;
        }

        // Textures and styles are built on first draw (GUI.skin is only available inside OnGUI).
        private void EnsureResources()
        {
            // Each texture and style is created once and kept; a null check also catches textures
            // Unity has destroyed, which then get rebuilt. HideAndDontSave keeps the textures out
            // of the scene and from being unloaded as unused.
            if (hueStrip == null)
            {
                hueStrip = new Texture2D(256, 1, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave
                };
                // 256 pixels across the full hue circle at saturation 0.85 and full value,
                // stretched across the strip with bilinear filtering.
                for (int i = 0; i < 256; i++) hueStrip.SetPixel(i, 0, Color.HSVToRGB(i / 255f, 0.85f, 1f));
                hueStrip.Apply();
            }
            if (white == null)
            {
                white = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            if (header == null) header = new GUIStyle(GUI.skin.label) { richText = true, fontSize = 14 };
            if (note == null) note = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true, fontSize = 12 };
            if (playerLine == null) playerLine = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true, fontSize = 12 };
            if (foldout == null) foldout = new GUIStyle(GUI.skin.button) { richText = true, alignment = TextAnchor.MiddleLeft, fontSize = 13 };
            if (richToggle == null) richToggle = new GUIStyle(GUI.skin.toggle) { richText = true, wordWrap = true };
            if (windowBackground == null)
            {
                windowBackground = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                windowBackground.SetPixel(0, 0, new Color(0.09f, 0.1f, 0.12f, 0.98f));
                windowBackground.Apply();
            }
            if (windowStyle == null)
            {
                // The same opaque-dark background and white title text are set for all four
                // states, so the window looks the same whether focused or not.
                windowStyle = new GUIStyle(GUI.skin.window);
                windowStyle.normal.background = windowBackground;
                windowStyle.onNormal.background = windowBackground;
                windowStyle.focused.background = windowBackground;
                windowStyle.onFocused.background = windowBackground;
                windowStyle.normal.textColor = Color.white;
                windowStyle.onNormal.textColor = Color.white;
                windowStyle.focused.textColor = Color.white;
                windowStyle.onFocused.textColor = Color.white;
            }
        }
    }
}
