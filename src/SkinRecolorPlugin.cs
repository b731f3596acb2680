using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace SkinRecolor
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("Mycopunk.exe")]
    [MycoMod(null, ModFlags.ClientSide)]
    public sealed class SkinRecolorPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "landatix.skinrecolor";
        public const string PluginName = "SkinRecolor";
        public const string PluginVersion = "2.6.1";

        internal static ManualLogSource Log;

        // --- components ---

        internal Settings Settings { get; private set; }
        internal RecolorEngine Engine { get; private set; }
        internal NetSync Net { get; private set; }
        internal LobbySync Lobby { get; private set; }
        internal VanillaHue Vanilla { get; private set; }
        internal TextureRecolor Textures { get; private set; }
        internal RecolorWindow Window { get; private set; }

        // --- shared state ---

        // BaseProfile: the settings profile with the texture-matched targets resolved to
        // concrete hues.
        internal ColorProfile BaseProfile { get; private set; } = ColorProfile.Empty;

        // What settings (and a hue pick) say, before the texture-matched targets resolve.
        private ColorProfile settingsProfile = ColorProfile.Empty;

        // Per-slot state of a texture-matched target (color mode). Resolution happens as the
        // worn textures' palettes decode.
        private readonly HueMatchState[] hueMatch = new HueMatchState[Settings.TargetCount];

        // Color candidates behind a texture-matched target's pick (one per palette region of every worn,
        // finished palette). Reused across resolves.
        private readonly List<HueMatch.Candidate> hueCandidates = new List<HueMatch.Candidate>();
        private readonly List<float> hueCandidateShown = new List<float>();

        // LocalProfile: BaseProfile + worn region colors and vanilla-hue pairs (what gets shared).
        internal ColorProfile LocalProfile { get; private set; } = ColorProfile.Empty;

        // Scratch buffers reused by every palette collection (keeps frame polling cheap when
        // nothing worn uses a palette). Line-up is wornTextures[i] ↔ wornHues[i].
        private readonly List<Texture> wornTextures = new List<Texture>();
        private readonly List<float> wornHues = new List<float>();
        private readonly List<PaletteMath.WornTexture> worn = new List<PaletteMath.WornTexture>();

        // Harmony instance and the debounced config save time
        private Harmony harmony;
        private float saveAt = -1f;

        private Key toggleKey = Key.F8;

        // Worn-palette watch: palette entries and texture-matched hues are re-resolved when the
        // worn textures change (signature-checked, throttled).
        private int wornSignature;
        private bool wornChecked;
        private float nextWornCheck;

        // the key field re-parses only when its text changes
        private string parsedKeySource;
        private bool toggleKeyTypesText;

        // One-time errors from Update/LateUpdate (logged once so a recurring bug can't spam)
        private readonly bool[] warnedGuard = new bool[12];

        // set once Shutdown ran, so OnDestroy/OnApplicationQuit don't repeat the cleanup
        private bool shutDown;

        // the context-rendering hook we registered in Awake
        private bool renderHooked;

        // The once-a-second migration scan for 2.6.0 part-number settings
        private float nextLegacyCheck;

        private void Awake()
        {
            Log = Logger;
            // saves are debounced instead of one per Set
            Config.SaveOnConfigSet = false;
            Settings = new Settings(Config);
            // The profiles are built before the components, so every constructor below sees
            // non-empty profiles.
            settingsProfile = Settings.BuildLocalProfile();
            BaseProfile = settingsProfile;
            LocalProfile = BaseProfile;
            Settings.Changed += OnSettingsChanged;
            Engine = new RecolorEngine(this);
            Textures = new TextureRecolor();
            Net = new NetSync(this);
            Window = new RecolorWindow(this);
            // Lobby may stay null; every use goes through a null check.
            try { Lobby = new LobbySync(this); }
            catch (Exception e)
            {
                Log.LogWarning("Steam lobby sync unavailable (" + e.Message + "); colors only sync through a modded host.");
                Lobby = null;
            }
            Vanilla = new VanillaHue(this);
            try
            {
                harmony = new Harmony(PluginGuid);
                Vanilla.Install(harmony);
            }
            catch (Exception e)
            {
                Log.LogWarning("Couldn't set up Harmony (" + e.Message + "); players without the mod will see your normal skins.");
            }
            // The input blocker and preview hooks need the Harmony instance, so both are skipped
            // if it couldn't be created.
            if (harmony != null)
            {
                try { InputBlocker.Install(harmony); }
                catch (Exception e)
                {
                    Log.LogWarning("Couldn't set up blocking game menus behind the window (" + e.Message + ").");
                }
                try { PreviewHooks.Install(harmony, this); }
                catch (Exception e)
                {
                    Log.LogWarning("Couldn't hook the menu previews (" + e.Message + "); gear and hat previews won't show your colors.");
                }
            }
            RenderPipelineManager.beginContextRendering += OnBeginContextRendering;
            // This flag lets Shutdown unsubscribe exactly once.
            renderHooked = true;
            SaveConfig(); // write the .cfg so the file exists for first-time users
            Log.LogInfo("SkinRecolor " + PluginVersion + " loaded. Press " + Settings.ToggleKey.Value + " in-game to open the recolor window.");
        }

        private void OnSettingsChanged()
        {
            settingsProfile = Settings.BuildLocalProfile();
            // Same order as the worn check: settingsProfile, then BaseProfile, then LocalProfile,
            // each built from the one before.
            ResolveBase(true);
            RebuildLocalProfile(true);
            // One second of quiet before saving, so slider drags write the file once.
            saveAt = Time.unscaledTime + 1f; // debounce (color sliders spam this)
        }

        // Builds BaseProfile for what's worn now (settingsProfile + hue resolution), then
        // notifies the vanilla-hue effect when the hues changed. settingsChanged notifies
        // unconditionally — settings edits should still take effect when the values round-trip equal.
        private void ResolveBase(bool settingsChanged)
        {
            ColorProfile profile = settingsProfile.CloneTargets();
            ResolveHueMatch(profile);
            // With settingsChanged true, the vanilla-hue effect is notified even when the resolved
            // hues compare equal.
            bool huesChanged = settingsChanged || !SameHues(profile, BaseProfile);
            BaseProfile = profile;
            if (huesChanged) Vanilla?.OnProfileChanged();
        }

        private static bool SameHues(ColorProfile a, ColorProfile b)
        {
            // This reads b by a's length, so both profiles must have the same target count.
            for (int s = 0; s < a.Targets.Length; s++)
            {
                TargetColor x = a.Targets[s], y = b.Targets[s];
                // Only Enabled, Override and HueDegrees are compared; other target fields changing
                // doesn't count as a hue change.
                if (x.Enabled != y.Enabled || x.Override != y.Override || x.HueDegrees != y.HueDegrees)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// An out-of-range slot reads as an inactive default state.
        /// </summary>
        internal HueMatchState GetHueMatch(int slot) =>
            slot >= 0 && slot < hueMatch.Length ? hueMatch[slot] : default;

        // Each slot's texture-matched target → fresh hue into profile (unresolved stays
        // override-off = keep the existing colors).
        private void ResolveHueMatch(ColorProfile profile)
        {
            for (int s = 0; s < hueMatch.Length; s++)
            {
                TargetConfig src = Settings.SourceFor(s);
                // Resetting to default marks the slot inactive, so turning it back on starts with
                // no reference.
                if (!src.Enabled.Value || src.Mode.Value != HueMode.Color) { hueMatch[s] = default; continue; }

                HueMatchState state = hueMatch[s];
                string choice = src.HueColorChoice.Value ?? string.Empty;
                // The reference is cleared whenever the pick text changes or the target was
                // inactive, so an old reference never carries over to a new pick.
                if (!state.Active || !string.Equals(choice, state.Choice, StringComparison.Ordinal))
                {
                    state.HasReference = false; // new pick (or this target was off before)
                    state.Choice = choice;
                }
                state.Active = true;
                bool found = FindHueReference(s, src, out uint scope, out Color32 center, out Color32 currentLook, out bool pending);
                if (found)
                {
                    state.HasReference = true;
                    state.Scope = scope;
                    state.Reference = center;
                    state.Pending = false;
                }
                else
                {
                    state.Pending = pending;
                    // While a decode is pending, the previous reference stays, so the hue doesn't
                    // flicker while textures decode.
                    if (!pending) state.HasReference = false; // "not worn": keep just the look
                }

                Color target = ColorUtil.ParseHex(src.HueColor.Value, Color.red);
                state.TargetHasHue = HueMatch.HasHue(target);
                if (state.HasReference && state.TargetHasHue)
                {
                    state.Turns = HueMatch.RotationFor(state.Reference, target);
                    TargetColor c = profile.Targets[s];
                    c.Override = true;
                    // Turns is a fraction of a full turn. For example, 0.25 gives 90°; the result
                    // is clamped to 0–360.
                    c.HueDegrees = Mathf.Clamp(state.Turns * 360f, 0f, 360f);
                    profile.Targets[s] = c;
                }
                hueMatch[s] = state;
            }
        }

        // The reference color a texture-matched target should follow, and the shown color of the
        // same place. false = nothing concrete found — pending means a matching texture may
        // still decode (keep the look and retry).
        private bool FindHueReference(
            int slot, TargetConfig src, out uint scope, out Color32 center, out Color32 currentLook, out bool pending)
        {
            scope = 0;
            center = new Color32(0, 0, 0, 255);
            currentLook = center;
            pending = false;
            // Without the engine or texture recolor yet, the result is pending, so the target
            // keeps its look and retries.
            if (Engine == null || Textures == null) { pending = true; return false; }

            int regions = Mathf.Clamp(src.RegionCount.Value, PaletteMath.MinRegions, PaletteMath.MaxRegions);
            bool pinned = HueMatch.TryParseChoice(src.HueColorChoice.Value, out uint pinnedScope, out Color32 pinnedColor);
            Engine.CollectLocalTextures(false, slot, wornTextures, wornHues, false);
            hueCandidates.Clear();
            hueCandidateShown.Clear();
            // An empty worn list counts as pending, so the previous reference is kept instead of
            // being dropped.
            pending = wornTextures.Count == 0;
            for (int i = 0; i < wornTextures.Count; i++)
            {
                Texture t = wornTextures[i];
                PaletteResult palette = Textures.GetPalette(t, regions);
                // A null palette for a texture that hasn't failed means it is still decoding,
                // which holds the whole resolve back. A failed texture is just skipped.
                if (palette == null) { if (!Textures.IsFailed(t)) pending = true; continue; }
                uint tScope = PaletteMath.ScopeOf(PaletteMath.CleanName(t.name));
                // The candidate weight is the region's coverage times the texture's pixel count.
                // For example, 0.25 coverage on a 512×512 texture gives 65536, so big textures
                // outweigh small ones.
                float pixels = (float)t.width * t.height;
                for (int c = 0; c < palette.Centers.Length; c++)
                {
                    hueCandidates.Add(new HueMatch.Candidate
                        { Scope = tScope, Center = palette.Centers[c], Weight = palette.Coverage[c] * pixels });
                    // This list stays index-aligned with hueCandidates; the index from Pick reads
                    // both lists.
                    hueCandidateShown.Add(wornHues[i]);
                }
            }
            // These scratch lists are shared with CollectWorn and CheckWornTextures, so they are
            // emptied before anything else fills them.
            wornTextures.Clear();
            wornHues.Clear();
            if (pending) return false; // don't settle for a partial reading
            int pick = HueMatch.Pick(hueCandidates, pinned, pinnedScope, pinnedColor);
            // A negative pick means no candidate fits. Pending is false here, so the caller treats
            // this as "not worn" and drops the reference.
            if (pick < 0) return false;
            scope = hueCandidates[pick].Scope;
            center = hueCandidates[pick].Center;
            // The current look is the reference center rotated by the hue that texture is shown
            // with.
            currentLook = ColorUtil.RotateHue(center, hueCandidateShown[pick]);
            return true;
        }

        // A texture-matched target's own shown color, from the same candidates as the resolve
        // (false = nothing concrete to show).
        internal bool PeekHueReference(int slot, TargetConfig src, out Color32 currentLook) =>
            FindHueReference(slot, src, out _, out _, out currentLook, out _);

        // BaseProfile + palette hints for what's worn now. The share is skipped when nothing
        // changed, unless forced (settings changes).
        internal void RebuildLocalProfile(bool forceShare = false)
        {
            ColorProfile profile = BaseProfile.CloneTargets();
            KeepWornRegionColors(profile);
            Vanilla?.FillPairs(profile);
            // Equal profiles skip both dirty marks, so the share only goes out when something
            // changed, or when forced.
            if (!forceShare && profile.SameAs(LocalProfile)) return;
            LocalProfile = profile;
            Net.MarkLocalDirty();
            Lobby?.MarkLocalDirty();
        }

        // Keeps only the palette entries relevant to what's worn (none when the palette is off).
        private void KeepWornRegionColors(ColorProfile profile)
        {
            for (int s = 0; s < profile.Fx.Length; s++)
            {
                SlotFx fx = profile.Fx[s];
                if (fx == null || fx.PaletteEntries.Length == 0) continue;
                // When the palette is off or the engine or textures aren't up yet, the slot gets
                // no entries rather than the unfiltered list.
                PaletteEntry[] wornEntries = fx.Palette && Engine != null && Textures != null
                    ? PaletteMath.Relevant(fx.PaletteEntries, CollectWorn(s, fx.PaletteRegions))
                    : PaletteMath.NoEntries;
                profile.Fx[s] = fx.WithPaletteEntries(wornEntries);
            }
        }

        // Worn textures (name scope + decoded palette) for a slot. Palettes may still be pending.
        private List<PaletteMath.WornTexture> CollectWorn(int slot, int regions)
        {
            worn.Clear();
            Engine.CollectLocalTextures(false, slot, wornTextures, wornHues, false);
            for (int i = 0; i < wornTextures.Count; i++)
            {
                Texture t = wornTextures[i];
                worn.Add(new PaletteMath.WornTexture
                {
                    Scope = PaletteMath.ScopeOf(PaletteMath.CleanName(t.name)),
                    Palette = Textures.GetPalette(t, regions),
                });
            }
            wornTextures.Clear();
            wornHues.Clear();
            return worn;
        }

        // Re-resolves what depends on what's worn — for slots with a palette or a color-mode
        // target, the worn textures and whether their palettes have decoded.
        // Signature-checked and throttled, so it's cheap.
        private void CheckWornTextures()
        {
            float now = Time.unscaledTime;
            // wornChecked starts false, so the first call always runs; after that, at most one
            // scan per half second.
            if (wornChecked && now < nextWornCheck) return;
            nextWornCheck = now + 0.5f;
            int hash = 17;
            for (int s = 0; s < settingsProfile.Fx.Length; s++)
            {
                var fx = settingsProfile.Fx[s];
                bool needsPalette = fx != null && fx.Palette && fx.PaletteEntries.Length != 0;
                TargetConfig src = Settings.SourceFor(s);
                bool needsHueMatch = src.Enabled.Value && src.Mode.Value == HueMode.Color;
                if (!needsPalette && !needsHueMatch) continue;
                // The region count uses the slot fx's region count when it has one, otherwise the
                // clamped config value, matching what GetPalette is asked for by the resolve
                // paths.
                int wanted = fx != null ? fx.PaletteRegions :
                    Mathf.Clamp(src.RegionCount.Value, PaletteMath.MinRegions, PaletteMath.MaxRegions);
                Engine.CollectLocalTextures(false, s, wornTextures, wornHues, false);
                // The slot index goes into the hash, so the same texture moving between slots
                // still changes the signature.
                hash = hash * 31 + s + 1;
                for (int i = 0; i < wornTextures.Count; i++)
                {
                    Texture t = wornTextures[i];
                    hash = hash * 31 + t.GetInstanceID();
                    // Whether a palette has decoded is part of the hash, so a decode finishing
                    // later triggers a re-resolve even if nothing else changed.
                    hash = hash * 31 + (Textures.GetPalette(t, wanted) != null ? 1 : 0);
                }
            }
            wornTextures.Clear();
            wornHues.Clear();
            // An unchanged signature skips both rebuilds; the first scan always rebuilds.
            if (wornChecked && hash == wornSignature) return;
            wornChecked = true;
            wornSignature = hash;
            // ResolveBase must run first: RebuildLocalProfile clones BaseProfile.
            ResolveBase(false);        // palette entries + texture-matched hues
            RebuildLocalProfile();     // palette-entry + vanilla-pair hints, then share
        }

        // Rewrites 2.6.0 part numbers in the shader settings into model-part numbers, once the
        // face-light part is known. Checked once a second.
        private void MigrateLegacyParts()
        {
            float now = Time.unscaledTime;
            if (now < nextLegacyCheck) return;
            nextLegacyCheck = now + 1f;
            bool any = false;
            foreach (var t in Settings.Targets) any |= ShaderSettings.HasLegacyParts(t.ShaderValues.Value);
            if (!any) return;
            string face = Engine.FaceLightPart();
            // Without a known face-light part nothing is rewritten; the check retries a second
            // later.
            if (face == null) return;
            foreach (var t in Settings.Targets)
            {
                string v = t.ShaderValues.Value;
                if (!ShaderSettings.HasLegacyParts(v)) continue;
                string rewritten = ShaderSettings.MigrateLegacyParts(v, face);
                // The value is only written back when the rewrite changed it.
                if (!string.Equals(rewritten, v, StringComparison.Ordinal))
                {
                    t.ShaderValues.Value = rewritten;
                    Log.LogInfo("Shader settings: 2.6.0 part numbers updated to model parts (" + face + " = face light).");
                }
            }
        }

        // --- hooks from the Harmony patches ------------------------------

        // The remote profile for a player: from the lobby map or the network sync, whichever
        // was received last.
        internal ColorProfile GetRemoteProfile(ulong steamId, bool hasClientId, ulong clientId)
        {
            ColorProfile lobby = Lobby?.GetProfile(steamId);
            ColorProfile net = hasClientId ? Net.GetRemote(clientId) : null;
            if (lobby == null) return net;
            if (net == null) return lobby;
            // When both arrive at the same time, the lobby profile wins.
            return net.ReceivedAt > lobby.ReceivedAt ? net : lobby;
        }

        // --- misc ---------------------------------------------------------

        internal void SaveSoon() => saveAt = Time.unscaledTime + 0.1f;

        private void Update()
        {
            // Each step's own try lets later steps run even when an earlier one throws every
            // frame.
            Guard(HandleToggleKey, 0);
            Guard(Window.Update, 1);
            Guard(InputBlocker.Tick, 10);
            Guard(Engine.Tick, 2);
            Guard(CheckWornTextures, 9);
            Guard(MigrateLegacyParts, 11);
            Guard(Net.Tick, 3);
            if (Lobby != null) Guard(Lobby.Tick, 4);
            if (Vanilla != null) Guard(Vanilla.Tick, 5);
            Guard(Textures.Tick, 8);
            // A saveAt of -1 means no save is pending.
            if (saveAt >= 0f && Time.unscaledTime >= saveAt)
            {
                saveAt = -1f;
                SaveConfig();
            }
        }

        private void LateUpdate()
        {
            Guard(Engine.LateUpdateFallback, 6);
            Guard(Window.LateUpdate, 7);
        }

        // one step failing must not skip the rest; log each step's first failure once
        private void Guard(Action step, int id)
        {
            try { step(); }
            catch (Exception e)
            {
                if (!warnedGuard[id])
                {
                    warnedGuard[id] = true;
                    Log.LogError($"{step.Method.DeclaringType?.Name}.{step.Method.Name} failed (shown once): {e}");
                }
            }
        }

        private void OnGUI()
        {
            Window.OnGUI();
        }

        private void OnBeginContextRendering(ScriptableRenderContext context, List<Camera> cameras)
        {
            Engine.OnBeginContextRendering();
        }

        private void HandleToggleKey()
        {
            string source = Settings.ToggleKey.Value;
            // parsedKeySource starts null, so the first key text read is parsed on the first
            // Update.
            if (!string.Equals(source, parsedKeySource, StringComparison.Ordinal))
            {
                parsedKeySource = source;
                toggleKey = ParseKey(source);
                toggleKeyTypesText = IsTextKey(toggleKey);
            }
            // A key that types text only closes the window when no GUI field has focus; keys that
            // type nothing always toggle.
            if (Window.IsOpen && toggleKeyTypesText && GUIUtility.keyboardControl != 0) return;
            try
            {
                // Indexing the keyboard with a key it lacks throws ArgumentOutOfRangeException.
                // The F8 fallback holds until the key text changes, because parsedKeySource still
                // matches.
                if (Keyboard.current?[toggleKey].wasPressedThisFrame == true) Window.Toggle();
            }
            catch (ArgumentOutOfRangeException)
            {
                Log.LogWarning($"Toggle Key '{source}' can't be read from the keyboard; falling back to F8.");
                toggleKey = Key.F8;
            }
        }

        private static Key ParseKey(string source)
        {
            // A null key text is treated as empty and falls through to the F8 warning.
            string k = source == null ? string.Empty : source.Trim();
            // only accept key names — Enum.TryParse also accepts numbers and comma lists
            if (k.Length > 0 && !char.IsDigit(k[0]) && k[0] != '-' && k.IndexOf(',') < 0 &&
                Enum.TryParse(k, ignoreCase: true, out Key parsed) &&
                Enum.IsDefined(typeof(Key), parsed) && parsed != Key.None)
                return parsed;

            Log.LogWarning($"Toggle Key '{source}' isn't a valid Input System key name (e.g. F8, F9, Insert, Backquote); using F8.");
            return Key.F8;
        }

        // Keys that insert text into a GUI field (letters, digits, punctuation, keypad keys,
        // Space) — the window-open toggle defers to GUI editing for these only.
        private static bool IsTextKey(Key key)
        {
            string name = key.ToString();
            // Single-character key names are the letter keys.
            if (name.Length == 1) return true; // A–Z
            if (name.StartsWith("Digit", StringComparison.Ordinal) ||
                name.StartsWith("Numpad", StringComparison.Ordinal)) return true;
            // This relies on the Key enum ordering the punctuation keys contiguously from
            // Backquote to Equals.
            return key == Key.Space ||
                   key >= Key.Backquote && key <= Key.Equals;
        }

        private void SaveConfig()
        {
            try { Config.Save(); }
            catch (Exception e) { Log.LogWarning($"Saving config failed: {e.Message}"); }
        }

        private void OnApplicationQuit() => Shutdown();
        private void OnDestroy() => Shutdown();

        // Restores every renderer we've modified, unhooks everything and saves the config.
        // Runs on whichever of OnApplicationQuit / OnDestroy fires first.
        private void Shutdown()
        {
            // Shutdown is idempotent: the second of OnApplicationQuit and OnDestroy returns here.
            if (shutDown) return;
            shutDown = true;
            if (renderHooked)
            {
                RenderPipelineManager.beginContextRendering -= OnBeginContextRendering;
                renderHooked = false;
            }
            // A throw inside skips the remaining cleanup steps, but the config save below still
            // runs.
            try
            {
                Window?.ForceClose();
                Engine?.RestoreAll();
                Textures?.Shutdown();
                Net?.Shutdown();
                Lobby?.Shutdown();
                Vanilla?.Shutdown();
                PreviewHooks.Shutdown();
                InputBlocker.Release();
                harmony?.UnpatchSelf();
            }
            catch (Exception e)
            {
                Log?.LogWarning("Shutdown cleanup failed: " + e.Message);
            }
            SaveConfig();
        }

        /// <summary>
        /// This is a value type, so ResolveHueMatch copies a slot's state out, edits the copy and
        /// must write it back into hueMatch; edits left on the copy are lost.
        /// </summary>
        internal struct HueMatchState
        {
            public bool Active;
            public bool HasReference;
            public bool Pending;
            public bool TargetHasHue;
            public uint Scope;
            public Color32 Reference;
            public float Turns;
            public string Choice;
        }
    }

    // Keeps the gear and hat previews in the menus recolored: those are drawn via
    // Graphics.RenderMesh with no renderer to patch. While the gear details window or the menu
    // rig updates, a mesh draw's property block is swapped for the engine's recolored one.
    // Everything else passes through untouched.
    internal static class PreviewHooks
    {
        private static SkinRecolorPlugin plugin;
        // slot of the preview being drawn: -1 none, 0 character, 1-3 gear
        private static int previewSlot = -1;

        private static bool warned;
        private static bool loggedFirst;

        // Whether each preview path got hooked
        public static bool GearPreviewHooked { get; private set; }
        public static bool HatPreviewHooked { get; private set; }

        public static void Install(Harmony harmony, SkinRecolorPlugin owner)
        {
            plugin = owner;
            System.Reflection.MethodInfo render = null;
            try
            {
                // This is the exact RenderMesh overload whose first parameter is RenderParams
                // passed by ref. The prefix signature below must keep matching it, or the patch
                // fails and the gear and hat previews stay plain.
                render = typeof(Graphics).GetMethod("RenderMesh", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null,
                    new[] { typeof(RenderParams).MakeByRefType(), typeof(Mesh), typeof(int), typeof(Matrix4x4), typeof(Matrix4x4?) }, null);
            }
            catch (Exception e) { SkinRecolorPlugin.Log.LogDebug("Looking up Graphics.RenderMesh failed: " + e.Message); }
            if (render == null)
            {
                SkinRecolorPlugin.Log.LogWarning("Graphics.RenderMesh not found; gear and hat previews in menus won't show your colors (the character preview still does).");
                return;
            }
            try
            {
                harmony.Patch(render, prefix: new HarmonyMethod(typeof(PreviewHooks), nameof(RenderMeshPrefix)));
            }
            catch (Exception e)
            {
                SkinRecolorPlugin.Log.LogWarning("Couldn't hook Graphics.RenderMesh (" + e.Message + "); gear and hat previews in menus won't show your colors (the character preview still does).");
                return;
            }
            // LeavePreview runs as a finalizer, so the previous preview slot comes back even when
            // the patched Update or LateUpdate throws. Returning __exception rethrows it
            // unchanged, so the game still sees the failure.
            var leave = new HarmonyMethod(typeof(PreviewHooks), nameof(LeavePreview));
            try
            {
                var updateMethod = AccessTools.Method(typeof(GearDetailsWindow), "Update");
                if (updateMethod != null)
                {
                    harmony.Patch(updateMethod,
                        prefix: new HarmonyMethod(typeof(PreviewHooks), nameof(EnterGearDetails)),
                        finalizer: leave);
                    GearPreviewHooked = true;
                }
            }
            catch (Exception e) { SkinRecolorPlugin.Log.LogWarning("Couldn't hook the gear details preview (" + e.Message + "); gear previews won't show your colors."); }
            try
            {
                var lateUpdate = AccessTools.Method(typeof(MenuRig), "LateUpdate");
                if (lateUpdate != null)
                {
                    harmony.Patch(lateUpdate,
                        prefix: new HarmonyMethod(typeof(PreviewHooks), nameof(EnterMenuRig)),
                        finalizer: leave);
                    HatPreviewHooked = true;
                }
            }
            catch (Exception e) { SkinRecolorPlugin.Log.LogWarning("Couldn't hook the menu hat preview (" + e.Message + "); hat previews won't show your colors."); }
        }

        // Called from the plugin's shutdown
        public static void Shutdown()
        {
            // With plugin null, RenderMeshPrefix returns early even though the patch stays until
            // UnpatchSelf.
            previewSlot = -1;
            plugin = null;
        }

        private static void EnterGearDetails(GearDetailsWindow __instance, out int __state)
        {
            // The outer slot is saved in __state so a preview update nested inside another
            // restores the outer slot on exit rather than resetting it to -1.
            __state = previewSlot;
            try
            {
                IUpgradable prefab = __instance ? __instance.UpgradablePrefab : null;
                previewSlot = SlotFor(prefab);
            }
            catch { previewSlot = -1; }
        }

        private static void EnterMenuRig(MenuRig __instance, out int __state)
        {
            __state = previewSlot;
            // The menu rig always counts as the character preview, whatever slot was active
            // before.
            previewSlot = 0; // the character preview
            try
            {
                plugin?.Engine?.NoteMenuRig(__instance);
            }
            catch { }
        }

        private static Exception LeavePreview(Exception __exception, int __state)
        {
            previewSlot = __state;
            return __exception;
        }

        // The mesh draw path: while a tagged preview updates, its draws get the engine's
        // recolored property block.
        private static void RenderMeshPrefix(ref RenderParams __0)
        {
            // Outside a tagged preview update, every RenderMesh call passes through untouched.
            if (previewSlot < 0 || plugin == null) return;
            try
            {
                var engine = plugin.Engine;
                var own = __0.matProps;
                if (own != null && !engine.IsPreviewBlock(own)) return; // somebody else's block; leave as is
                var recolored = engine.PreviewBlock(__0.material, previewSlot);
                if (recolored != null)
                {
                    __0.matProps = recolored;
                    if (!loggedFirst) { loggedFirst = true; SkinRecolorPlugin.Log.LogInfo("Menu preview recolor active (gear / hat previews drawn with your colors)."); }
                }
                else if (own != null)
                {
                    // nothing to recolor right now: drop our block so the preview draws plain
                    __0.matProps = null;
                }
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; SkinRecolorPlugin.Log.LogWarning($"Menu preview recolor failed (shown once): {e}"); }
            }
        }

        // preview slot: 0 = character (or no prefab), 1 = local gear slot 0 or a gun,
        // 2 = local gear slot 1, 3 = anything else
        private static int SlotFor(IUpgradable prefab)
        {
            if (prefab == null || prefab is Character) return 0;
            var local = Pigeon.Movement.Player.LocalPlayer;
            if (local != null && local.Gear != null)
                for (int i = 0; i < local.Gear.Length; i++)
                {
                    var gear = local.Gear[i];
                    // Info's truth test treats a destroyed info as missing, so it never matches
                    // the prefab.
                    if (gear != null && gear.Info && gear.Info == prefab.Info)
                        return i == 1 ? 2 : i == 0 ? 1 : 3;
                }
            return prefab is Gun ? 1 : 3;
        }
    }
}
