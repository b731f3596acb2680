/*
 * Recolors player skins by writing Unity MaterialPropertyBlocks over the game's skin materials,
 * and reports the local player's textures, parts and shaders to the UI. Tick resolves the hue and
 * tint property ids, then runs a throttled Scan that finds every Player and menu rig, gives each
 * renderer a color slot and a body-part role, and records it in entries. Pass runs once per frame,
 * from the render-context callback or from the LateUpdate fallback. It resolves a profile for each
 * entry and writes the hue into the renderer block, then tint, effects, textures and shader values
 * into per-material blocks. Renderers that drop out of tracking either get their block cleared or,
 * when the game also writes that block, move to keepers and get a neutral hue each pass. The
 * scratch buffers and the shared renderer block are reused across methods, so each method fills
 * them just before it reads them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.Rendering;

namespace SkinRecolor
{
    internal sealed class RecolorEngine
    {
        /// <summary>
        /// Seconds of unscaled time between automatic scans. RequestScan, a changed tint setting or
        /// an unseen menu rig forces a scan sooner.
        /// </summary>
        private const float ScanInterval = 0.5f;

        // Shader/game hue value: 1.0 is one full color-wheel turn.
        private const float HueUnitsPerTurn = 1f;

        // Color slots by Player.Gear index.
        private const int Head = 1;
        /// <summary>
        /// Every renderer that is not gear gets slot 0 (Character colors). Gear gets 1, 2 or 3, and
        /// ApplyMaterialBlocks relies on slots staying below 4 when it packs them into an owner
        /// key.
        /// </summary>
        private const int Back = 2;
        private const int Held = 3;

        /// <summary>
        /// How many entries WriteEffects reads from FxIds.Neon / fx.NeonValues and from
        /// FxIds.Sliders / fx.EffectOn / fx.EffectValue.
        /// </summary>
        private const int NeonCount = 5;
        private const int SliderCount = 11;

        /// <summary>
        /// Source of the settings, the local, base and remote profiles, and the recolored-texture
        /// cache.
        /// </summary>
        private readonly SkinRecolorPlugin plugin;

        // Per-frame property-block state for renderers with skin materials.
        private readonly Dictionary<Renderer, Entry> entries = new Dictionary<Renderer, Entry>();

        // Untracked renderers whose game-owned block still gets neutral values each pass.
        // Drained once their renderer is destroyed or they are tracked again.
        private readonly Dictionary<Renderer, Entry> keepers = new Dictionary<Renderer, Entry>();

        // Renderer -> color slot for the player being scanned.
        private readonly Dictionary<Renderer, int> slotMap = new Dictionary<Renderer, int>();

        /// <summary>
        /// Instance ids of shaders already dumped by LogShaderOnce. EnsureTintIds clears this set
        /// so the missing-tint warnings are checked again against the new names.
        /// </summary>
        private readonly HashSet<int> loggedShaders = new HashSet<int>();
        /// <summary>
        /// Keys collected during a dictionary loop and removed after it, because a dictionary can't
        /// be changed while it is enumerated. Scan and Pass both use this list.
        /// </summary>
        private readonly List<Renderer> deadKeys = new List<Renderer>();
        /// <summary>
        /// Shared by Scan, CollectGearRenderers and ScanPreviews. CollectGearRenderers clears and
        /// refills it, so Scan fills it again only after that call returns.
        /// </summary>
        private readonly List<Renderer> rendererBuffer = new List<Renderer>();
        private readonly List<Material> materialBuffer = new List<Material>();
        /// <summary>
        /// Renderer-level block. ApplyActive and WriteNeutral load it from the renderer first.
        /// BaseFloat, CopyRendererBlock and the tint code then read it, so it must still hold the
        /// current renderer's block while they run.
        /// </summary>
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        // Per-material-slot block for tint colors and effect parameters.
        private readonly MaterialPropertyBlock materialBlock = new MaterialPropertyBlock();

        // Reused by ClearMaterialBlocks.
        private readonly List<Material> countBuffer = new List<Material>();
        /// <summary>
        /// Number of renderers LogMaterials has described. Logging stops after 12.
        /// </summary>
        private int materialLogs;
        /// <summary>
        /// The id of the hue shader property. EnsureHueId sets it once, and hueIdReady gates Scan,
        /// Pass and PreviewBlock until it is set.
        /// </summary>
        private int hueId;
        private bool hueIdReady;
        /// <summary>
        /// Last TintProperties string that was parsed. It stays null until the first EnsureTintIds
        /// call, which lets that call skip the block clearing a real change triggers.
        /// </summary>
        private string tintSource;
        private int[] tintIds = new int[0];
        private string[] tintNames = new string[0];
        /// <summary>
        /// Incremented by each Scan. An entry whose SeenStamp lags behind was not found in the
        /// latest scan and gets untracked.
        /// </summary>
        private int scanStamp;
        private float nextScanTime;
        /// <summary>
        /// Starts true, so the first Tick scans at once.
        /// </summary>
        private bool scanRequested = true;
        /// <summary>
        /// Frame of the last Pass. It keeps Pass to one run per frame even when both the render
        /// callback and the fallback call it.
        /// </summary>
        private int lastPassFrame = -1;
        /// <summary>
        /// Starts far in the past, so LateUpdateFallback drives Pass until the render callback has
        /// fired at least once.
        /// </summary>
        private int lastContextFrame = -1000;
        /// <summary>
        /// Each flag limits its warning (pass error, gear read failure) to a single log line per
        /// session.
        /// </summary>
        private bool warnedPass;
        private bool warnedGear;

        // Cached FaceLight target ("tp1#4") for the local player's FaceLight; refreshed lazily.
        private float faceLightCheckAt;
        /// <summary>
        /// Value returned by FaceLightPart until faceLightCheckAt passes.
        /// </summary>
        private string faceLightPart;

        // Body role holding the local FaceLight, refreshed each local-part collection; null when there is none.
        private string hiddenFaceRole;

        // Cached property ids and types per shader, used when copying a game-owned renderer block.
        private readonly Dictionary<int, KeyValuePair<int[], ShaderPropertyType[]>> shaderProps
            = new Dictionary<int, KeyValuePair<int[], ShaderPropertyType[]>>();

        // Shader property lookup by the config name hash, excluding textures and the hue property.
        private struct PropInfo { public int Id; public ShaderPropertyType Type; }
        /// <summary>
        /// Keyed by shader instance id. A shader's lookup is built once and then reused by
        /// WriteShaderValues.
        /// </summary>
        private readonly Dictionary<int, Dictionary<uint, PropInfo>> shaderLookups
            = new Dictionary<int, Dictionary<uint, PropInfo>>();

        // Per-material preview block state (see PreviewBlock), rebuilt at most once per frame.
        private sealed class PreviewState
        {
            /// <summary>
            /// Rebuilt by PreviewBlock when the frame or slot differs from the stored one. The -1
            /// defaults force a build on first use.
            /// </summary>
            public readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
            public int Frame = -1;
            public int Slot = -1;
        }

        /// <summary>
        /// Keyed by material instance id. New keys trigger eviction of stale states once the count
        /// reaches 256.
        /// </summary>
        private readonly Dictionary<int, PreviewState> previewBlocks
            = new Dictionary<int, PreviewState>();
        /// <summary>
        /// Blocks PreviewBlock has handed out, so IsPreviewBlock can recognise them. Eviction
        /// removes a block from here as well.
        /// </summary>
        private readonly HashSet<MaterialPropertyBlock> previewBlockSet
            = new HashSet<MaterialPropertyBlock>();

        // Menu rigs seen by the last scan; a rig not in here triggers a rescan.
        private readonly HashSet<int> knownRigs = new HashSet<int>();

        /// <summary>
        /// Snapshot from the last Scan, exposed through Players. It is empty until the first scan.
        /// </summary>
        private Player[] players = new Player[0];

        /// <summary>
        /// Write-tracking for one float property. Wrote and Last record this mod's latest write.
        /// Base is the value underneath it, and BaseFromBlock says whether Base came from the
        /// renderer block rather than the material.
        /// </summary>
        private sealed class FloatState
        {
            public bool Wrote;
            public float Last;
            public float Base;
            public bool BaseFromBlock;
        }

        /// <summary>
        /// Tracking record for one renderer. Scan refreshes its identity fields, and Pass keeps its
        /// write state across frames.
        /// </summary>
        private sealed class Entry
        {
            public readonly Renderer Renderer;
            /// <summary>
            /// Set by the first LogMaterials call for this renderer, so its material breakdown is
            /// logged at most once.
            /// </summary>
            public bool MaterialsLogged;

            // Who this renderer currently represents (fresh each scan).
            public Player Owner;
            public bool IsLocal;
            public bool HasOwnerId;
            public ulong OwnerId;
            public ulong SteamId;
            public int Slot;
            /// <summary>
            /// Equals scanStamp when the latest Scan saw this renderer.
            /// </summary>
            public int SeenStamp;

            // Menu preview renderers: colored with the base profile.
            public bool IsPreview;

            // Body part this colors ("tpN" or a simplified "n:partname"). null = unknown.
            public string Role;
            /// <summary>
            /// Cached part keys by material index, built by PartKeyFor and dropped whenever Role
            /// changes.
            /// </summary>
            public uint[] PartKeys;

            /// <summary>
            /// Touched turns true on the first ApplyActive. GameOwnsBlock is recorded at that
            /// moment from HasPropertyBlock, and BaseFloat can also set it later. It decides
            /// between clearing the block and writing neutral values.
            /// </summary>
            public bool Touched;
            public bool GameOwnsBlock;

            public FloatState Hue = new FloatState();

            /// <summary>
            /// Material indices that currently carry a per-material block written by this mod.
            /// </summary>
            public readonly List<int> MaterialBlocks = new List<int>();

            public Entry(Renderer renderer) { Renderer = renderer; }

            /// <summary>
            /// Only the hue write counts here. Tint and effects live in per-material blocks, which
            /// are tracked through MaterialBlocks.
            /// </summary>
            public bool AnyWrote => Hue.Wrote;

            /// <summary>
            /// Lets the next activation read the base hue and block ownership afresh.
            /// </summary>
            public void ResetWrites()
            {
                Hue = new FloatState();
                Touched = false;
                GameOwnsBlock = false;
            }
        }

        public RecolorEngine(SkinRecolorPlugin plugin)
        {
            this.plugin = plugin;
        }

        /// <summary>
        /// Players found by the last Scan, local player included.
        /// </summary>
        public IReadOnlyList<Player> Players => players;

        // Textures of the local player's skin renderers (deduped) plus a per-texture hue: the hue this
        // mod last wrote for the renderer, else the material's own hue.
        public void CollectLocalTextures(bool allSlots, int slot, List<Texture> result, List<float> hues, bool includePreviews = false)
        {
            // Try visible-only first; fall back to hidden renderers too when nothing is shown yet.
            CollectLocalTextures(allSlots, slot, result, hues, includePreviews, visibleOnly: true);
            // Runs the hidden-inclusive pass only when the visible pass found nothing. The inner
            // method clears both lists, so the results never mix.
            if (result.Count == 0)
            {
                CollectLocalTextures(allSlots, slot, result, hues, includePreviews, visibleOnly: false);
            }
        }

        private void CollectLocalTextures(bool allSlots, int slot, List<Texture> result,
            List<float> hues, bool includePreviews, bool visibleOnly)
        {
            // Both lists are cleared here, and they stay index-aligned: hues[i] belongs to
            // result[i].
            result.Clear();
            hues.Clear();
            FxIds.Ensure();
            // Texture instance ids already added. When several renderers share a texture, only the
            // first one contributes its hue.
            var seen = new HashSet<int>();
            foreach (KeyValuePair<Renderer, Entry> kv in entries)
            {
                Entry e = kv.Value;
                if (!e.IsLocal || e.Renderer == null) continue;
                if (!allSlots && e.Slot != slot) continue;
                if (e.IsPreview && !includePreviews) continue; // skip menu preview renderers
                // visibleOnly: only renderers actually shown (enabled and on an active GameObject).
                if (visibleOnly && !IsShown(e.Renderer)) continue;

                materialBuffer.Clear();
                e.Renderer.GetSharedMaterials(materialBuffer);
                for (int i = 0; i < materialBuffer.Count; i++)
                {
                    Material mat = materialBuffer[i];
                    // A material counts only when it has both the hue property and a main texture.
                    if (mat == null || !mat.HasProperty(hueId) || !mat.HasProperty(FxIds.MainTex)) continue;
                    Texture raw = mat.GetTexture(FxIds.MainTex);
                    if (raw == null || !seen.Add(raw.GetInstanceID())) continue;   // dedupe shared skins
                    result.Add(raw);
                    // The hue this renderer was last given, else the material's own hue.
                    hues.Add(e.Hue.Wrote ? e.Hue.Last / HueUnitsPerTurn : mat.GetFloat(hueId));
                }
            }
            // Leaves the shared buffer empty so no Material references linger in it.
            materialBuffer.Clear();

            // Deterministic order, because the consumer reads this list by position: sort by texture
            // name, then by original index.
            int n = result.Count;
            // Sorts an index array instead of the lists themselves, so every hue moves with its
            // texture. Example: names B, A, A at indices 0, 1, 2 become the order 1, 2, 0.
            var idx = new int[n];
            for (int k = 0; k < n; k++) idx[k] = k;
            var names = new string[n];
            for (int k = 0; k < n; k++) names[k] = result[k].name ?? string.Empty;
            Array.Sort(idx, (a, b) =>
            {
                int c = string.CompareOrdinal(names[a], names[b]);
                return c != 0 ? c : a.CompareTo(b);
            });
            var sortedTextures = new List<Texture>(n);
            var sortedHues = new List<float>(n);
            foreach (int j in idx) { sortedTextures.Add(result[j]); sortedHues.Add(hues[j]); }
            result.Clear(); result.AddRange(sortedTextures);
            hues.Clear(); hues.AddRange(sortedHues);
        }

        // Body parts of the local player for the part picker: distinct part targets of each included slot,
        // body parts ("tp...") first, then by role and material slot. Shown renderers are collected first,
        // then hidden body models (and the model holding the FaceLight); anything at all as a last resort.
        public void CollectLocalParts(bool allSlots, int slot, List<PartInfo> result)
        {
            result.Clear();
            // Example: "tp1#4" has '#' at index 3, so hiddenFaceRole is "tp1". With no '#', or
            // with '#' first, it is null.
            string liveFaceLight = FaceLightPart();
            int hashIdx = liveFaceLight != null ? liveFaceLight.LastIndexOf('#') : -1;
            hiddenFaceRole = hashIdx > 0 ? liveFaceLight.Substring(0, hashIdx) : null;

            // Shown and HiddenBody always both run. Because of the key check, a target found as
            // shown is not added again from a hidden model.
            CollectLocalParts(allSlots, slot, result, PartPass.Shown);
            CollectLocalParts(allSlots, slot, result, PartPass.HiddenBody);
            if (result.Count == 0)
            {
                CollectLocalParts(allSlots, slot, result, PartPass.Any);
            }

            // Example: roles "n:hat", "tp1", "tp0" sort to tp0, tp1, n:hat. Parts that share a
            // role are ordered by material slot.
            result.Sort((a, b) =>
            {
                bool aBody = a.Role.StartsWith("tp", StringComparison.Ordinal);
                bool bBody = b.Role.StartsWith("tp", StringComparison.Ordinal);
                if (aBody != bBody) return aBody ? -1 : 1;
                int c = string.CompareOrdinal(a.Role, b.Role);
                return c == 0 ? a.Slot.CompareTo(b.Slot) : c;
            });
        }

        // Appends distinct material targets of local entries that match the pass (first 32 materials
        // of each renderer).
        private void CollectLocalParts(bool allSlots, int slot, List<PartInfo> result, PartPass pass)
        {
            foreach (KeyValuePair<Renderer, Entry> kv in entries)
            {
                Entry e = kv.Value;
                if (!e.IsLocal || e.Renderer == null || e.Role == null) continue;
                if (!allSlots && e.Slot != slot) continue;
                if (pass == PartPass.Shown && !IsShown(e.Renderer)) continue;
                // HiddenBody keeps only hidden renderers that are tp body models or the model
                // holding the local FaceLight. Hidden gear and props wait for the Any pass.
                if (pass == PartPass.HiddenBody && (IsShown(e.Renderer) || (
                    !e.Role.StartsWith("tp", StringComparison.Ordinal) &&
                    !string.Equals(e.Role, hiddenFaceRole, StringComparison.Ordinal)))) continue;

                materialBuffer.Clear();
                e.Renderer.GetSharedMaterials(materialBuffer);
                // At most 32 material slots per renderer are offered as parts.
                int mats = Math.Min(materialBuffer.Count, 32);
                for (int m = 0; m < mats; m++)
                {
                    Material mat = materialBuffer[m];
                    if (mat == null || !mat.HasProperty(hueId)) continue;   // not a skin material
                    uint key = PartKeyFor(e, m);
                    if (result.Exists(p => p.Key == key)) continue;         // same target seen on another model
                    // Unity appends " (Instance)" to the names of instantiated materials. It is
                    // removed for display, and an empty result falls back to "material N".
                    string rawName = (mat.name ?? string.Empty).Replace(" (Instance)", string.Empty).Trim();
                    result.Add(new PartInfo
                    {
                        Name = ShaderSettings.PartNameOf(e.Role, m),
                        Key = key,
                        Role = e.Role,
                        Slot = m + 1,
                        Material = mat,
                        MaterialName = rawName.Length > 0 ? rawName : "material " + (m + 1),
                    });
                }
            }
            materialBuffer.Clear();
        }

        internal sealed class PartInfo
        {
            public string Name;       // config / section name (ShaderSettings.PartNameOf)
            public uint Key;          // ShaderSettings.PartKey(Name), the effects lookup key
            public string Role;       // "tpN" or simplified "n:name"
            public int Slot;          // 1-based material index within the renderer
            public Material Material; // representative shared material
            public string MaterialName; // material name for the UI (may repeat)
        }

        private enum PartPass
        {
            Shown,      // renderers actually shown
            HiddenBody, // hidden body models (and the model holding the FaceLight)
            Any,        // last resort
        }

        // Cached name of the local player's FaceLight part in the config's target form ("tp1#4"), or
        // null. Refreshed at most once a second.
        public string FaceLightPart()
        {
            // The one-second throttle uses unscaled time. faceLightPart is reset before the
            // lookup, so a failed lookup stays null until the next refresh.
            float now = Time.unscaledTime;
            if (now < faceLightCheckAt) return faceLightPart;
            faceLightCheckAt = now + 1.0f;
            faceLightPart = null;
            try
            {
                Player local = SafeLocalPlayer();
                ThirdPersonRig rig = local != null ? local.GetComponentInChildren<ThirdPersonRig>(true) : null;
                // LightRendererIndex is a material index on the light renderer. RoleOf with the
                // rig's SkinRenderers gives its "tpN" role, so the result reads like "tp1#4".
                if (rig != null && rig.LightRenderer != null && rig.LightRendererIndex >= 0)
                    faceLightPart = ShaderSettings.PartNameOf(RoleOf(rig.LightRenderer, rig.SkinRenderers, null), rig.LightRendererIndex);
            }
            catch { }
            return faceLightPart;
        }

        // Adds one material per distinct skin shader in use by the included slot(s) to result,
        // sorted by shader name.
        public void CollectLocalShaderMaterials(bool allSlots, int slot, List<Material> result)
        {
            CollectLocalShaderMaterials(allSlots, slot, result, visibleOnly: true);
            // Same visible-first fallback as CollectLocalTextures. The inner method clears result.
            if (result.Count == 0) CollectLocalShaderMaterials(allSlots, slot, result, visibleOnly: false);
        }

        private void CollectLocalShaderMaterials(bool allSlots, int slot, List<Material> result, bool visibleOnly)
        {
            result.Clear();
            var seen = new HashSet<int>();
            foreach (KeyValuePair<Renderer, Entry> kv in entries)
            {
                Entry e = kv.Value;
                if (!e.IsLocal || e.Renderer == null) continue;
                if (!allSlots && e.Slot != slot) continue;
                if (visibleOnly && !IsShown(e.Renderer)) continue;
                materialBuffer.Clear();
                e.Renderer.GetSharedMaterials(materialBuffer);
                for (int i = 0; i < materialBuffer.Count; i++)
                {
                    Material mat = materialBuffer[i];
                    // Deduplicates by shader instance id. The first material found using each skin
                    // shader represents that shader.
                    if (mat != null && mat.HasProperty(hueId) && mat.shader != null && seen.Add(mat.shader.GetInstanceID()))
                        result.Add(mat);
                }
            }
            materialBuffer.Clear();
            result.Sort((a, b) => string.CompareOrdinal(a.shader.name, b.shader.name));
        }

        // The renderer is actually drawn: enabled and on an active GameObject.
        private static bool IsShown(Renderer r)
        {
            // Any exception while reading the renderer counts as shown, so the renderer is not
            // filtered out.
            try { return r.enabled && r.gameObject.activeInHierarchy; }
            catch { return true; }
        }

        public void RequestScan()
        {
            scanRequested = true;
        }

        // Throttled tracking pass.
        public void Tick()
        {
            // Both ensures run every Tick. EnsureHueId returns at once after the first run, and
            // EnsureTintIds notices setting changes here.
            EnsureHueId();
            EnsureTintIds();
            float now = Time.unscaledTime;
            // A requested scan also pushes the next timed scan a full interval away.
            if (scanRequested || now >= nextScanTime)
            {
                scanRequested = false;
                nextScanTime = now + ScanInterval;
                Scan();
            }
        }

        // Runs before this frame's rendering, after the game has written its own property blocks.
        public void OnBeginContextRendering()
        {
            // Recording the frame suppresses LateUpdateFallback for the next two frames.
            lastContextFrame = Time.frameCount;
            Pass();
        }

        // Fallback for frames where OnBeginContextRendering doesn't fire.
        public void LateUpdateFallback()
        {
            // The fallback starts once more than two frames have passed without a render callback.
            // Pass also ignores a second call in the same frame.
            if (Time.frameCount - lastContextFrame > 2)
            {
                Pass();
            }
        }

        // Undoes every recolor and forgets all tracked renderers.
        public void RestoreAll()
        {
            // Keepers are restored too. Both dictionaries are emptied afterwards, so a later Scan
            // starts from fresh entries.
            foreach (KeyValuePair<Renderer, Entry> kv in entries)
            {
                SafeFinalRestore(kv.Value);
            }
            foreach (KeyValuePair<Renderer, Entry> kv in keepers)
            {
                SafeFinalRestore(kv.Value);
            }
            entries.Clear();
            keepers.Clear();
        }

        private void SafeFinalRestore(Entry e)
        {
            try
            {
                if (e.Renderer == null) return;
                // Per-material blocks are cleared even when no hue was written, because tint and
                // effects may exist without a hue write.
                ClearMaterialBlocks(e);
                // Nothing was written to the renderer block, so it is left as it is.
                if (!e.Touched || !e.AnyWrote) return;
                if (e.GameOwnsBlock)
                {
                    // The game owns the block: rewrite neutral values instead of clearing it.
                    WriteNeutral(e);
                }
                else
                {
                    e.Renderer.SetPropertyBlock(null);
                }
            }
            catch (Exception ex)
            {
                SkinRecolorPlugin.Log.LogDebug("Restore failed: " + ex.Message);
            }
        }

        private void EnsureHueId()
        {
            if (hueIdReady) return;
            // Set before the lookup so that a failed reflection attempt is not repeated every
            // Tick. The default id from "_HueShift" stays in place on every failure path.
            hueIdReady = true;
            hueId = Shader.PropertyToID("_HueShift");
            try
            {
                Type upgradeType = FindGameType("SkinUpgrade");
                if (upgradeType == null)
                {
                    SkinRecolorPlugin.Log.LogWarning("Couldn't find the game's SkinUpgrade type; using shader property '_HueShift'.");
                    return;
                }
                const BindingFlags flags = BindingFlags.FlattenHierarchy | BindingFlags.NonPublic |
                    BindingFlags.Public | BindingFlags.Static;
                object value = null;
                // Looks for a static field first and then a static property named _HueShift,
                // public or not, on the type or its bases.
                FieldInfo field = upgradeType.GetField("_HueShift", flags);
                if (field != null)
                {
                    value = field.GetValue(null);
                }
                else
                {
                    PropertyInfo prop = upgradeType.GetProperty("_HueShift", flags);
                    if (prop != null) value = prop.GetValue(null, null);
                }
                // An int is used as an existing property id. A non-empty string is turned into an
                // id. Any other value keeps the default.
                if (value is int id)
                {
                    hueId = id;
                    SkinRecolorPlugin.Log.LogInfo("Using the game's SkinUpgrade._HueShift shader property.");
                }
                else
                {
                    string propName = value as string;
                    if (propName != null && propName.Length > 0)
                    {
                        hueId = Shader.PropertyToID(propName);
                        SkinRecolorPlugin.Log.LogInfo("Using the game's SkinUpgrade._HueShift shader property ('" + propName + "').");
                    }
                    else
                    {
                        SkinRecolorPlugin.Log.LogWarning("SkinUpgrade._HueShift not found; using shader property '_HueShift'.");
                    }
                }
            }
            catch (Exception ex)
            {
                SkinRecolorPlugin.Log.LogWarning("Reading SkinUpgrade._HueShift failed (" + ex.Message + "); using shader property '_HueShift'.");
            }
        }

        private void EnsureTintIds()
        {
            // Runs every Tick but returns early unless the setting string differs from the one
            // last parsed.
            string source = plugin.Settings.TintProperties.Value ?? string.Empty;
            if (string.Equals(source, tintSource, StringComparison.Ordinal)) return;
            bool wasReady = tintSource != null;
            tintSource = source;

            var names = new List<string>();
            // Splits on commas, semicolons, spaces and tabs and drops repeats. Example: "_Color,
            // _Tint;_Color" gives the names _Color and _Tint.
            string[] raw = source.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < raw.Length; i++)
            {
                string n = raw[i].Trim();
                if (n.Length > 0 && !names.Contains(n)) names.Add(n);
            }
            tintNames = names.ToArray();
            tintIds = new int[tintNames.Length];
            for (int i = 0; i < tintNames.Length; i++)
            {
                tintIds[i] = Shader.PropertyToID(tintNames[i]);
            }

            if (!wasReady) return;   // first call, before anything was ever written

            // Changed mid-session: drop every block we wrote under the old setting
            // and re-apply promptly.
            foreach (KeyValuePair<Renderer, Entry> kv in entries)
            {
                // Blocks written under the old names are dropped. The next Pass rewrites tint with
                // the new ids, and the forced scan re-logs shaders with the new tint check.
                if (kv.Value.Renderer != null) ClearMaterialBlocks(kv.Value);
            }
            loggedShaders.Clear();
            scanRequested = true;
        }

        // Game types live in Assembly-CSharp; fall back to searching every loaded assembly.
        private static Type FindGameType(string name)
        {
            // Tries the game assembly by name first, and only scans every loaded assembly when
            // that fails.
            Type found = Type.GetType(name + ", Assembly-CSharp", false);
            if (found != null) return found;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Exceptions from an individual assembly are swallowed so the search continues
                // with the next one.
                try
                {
                    Type t = asm.GetType(name, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        private void Scan()
        {
            // Scanning waits for EnsureHueId, since FindSkinMaterial depends on hueId.
            if (!hueIdReady) return;
            scanStamp++;

            Player[] found;
            try
            {
                // The player array is replaced on every scan. A failed search yields an empty
                // array, and every entry then counts as unseen and gets untracked.
                found = UnityEngine.Object.FindObjectsOfType<Player>() ?? new Player[0];
            }
            catch (Exception ex)
            {
                SkinRecolorPlugin.Log.LogDebug("FindObjectsOfType<Player> failed: " + ex.Message);
                found = new Player[0];
            }
            players = found;

            Player local = SafeLocalPlayer();
            for (int i = 0; i < found.Length; i++)
            {
                Player pl = found[i];
                if (pl == null) continue;
                bool isLocal = pl == local;
                ulong ownerId;
                // Gathers the owner id and user id once per player. Resolve uses them to look up a
                // remote profile.
                bool hasOwnerId = TryGetOwnerId(pl, out ownerId);
                ulong steamId = SafeSteamId(pl);

                // Gear renderers get their gear slot; every other renderer of the player is slot 0.
                slotMap.Clear();
                CollectGearRenderers(pl);
                rendererBuffer.Clear();
                pl.GetComponentsInChildren<Renderer>(true, rendererBuffer);
                for (int k = 0; k < rendererBuffer.Count; k++)
                {
                    Renderer r = rendererBuffer[k];
                    if (r != null && !slotMap.ContainsKey(r)) slotMap[r] = 0;
                }
                // Body-model renderers of the player's rig (tpN identity).
                Renderer[] rigModels = null;
                try
                {
                    ThirdPersonRig rig = pl.GetComponentInChildren<ThirdPersonRig>(true);
                    rigModels = rig != null ? rig.SkinRenderers : null;
                }
                catch { }
                foreach (KeyValuePair<Renderer, int> kvp in slotMap)
                {
                    // Player renderers are never previews. Track ignores renderers without a skin
                    // material unless they come back from keepers.
                    Track(kvp.Key, pl, isLocal, hasOwnerId, ownerId, steamId, kvp.Value, false,
                        RoleOf(kvp.Key, rigModels, null));
                }
            }

            // Preview rigs must be tracked before the stale check, or their entries would be
            // untracked on every scan.
            ScanPreviews(local);

            deadKeys.Clear();
            foreach (KeyValuePair<Renderer, Entry> kv in entries)
            {
                if (kv.Value.SeenStamp != scanStamp) deadKeys.Add(kv.Key);
            }
            // Untracked entries either get their renderer block cleared, or, if the game owns it,
            // get a neutral hue and move to keepers, which Pass keeps neutral every frame.
            for (int i = 0; i < deadKeys.Count; i++)
            {
                Renderer r = deadKeys[i];
                if (!entries.TryGetValue(r, out Entry e)) continue;
                entries.Remove(r);
                if (r != null && e.MaterialBlocks.Count > 0)
                    ClearMaterialBlocks(e);
                // A destroyed renderer, or one whose hue this mod never wrote, needs no restoring
                // and is simply dropped.
                if (r == null || !e.Touched || !e.AnyWrote) continue;
                try
                {
                    if (e.GameOwnsBlock)
                    {
                        // Owner is cleared because the renderer no longer belongs to a scanned
                        // player. Track sets it again if a later scan finds the renderer.
                        e.Owner = null;
                        WriteNeutral(e);
                        keepers[r] = e;
                    }
                    else
                    {
                        r.SetPropertyBlock(null);
                    }
                }
                catch (Exception ex)
                {
                    SkinRecolorPlugin.Log.LogDebug("Release on untrack failed: " + ex.Message);
                }
            }
        }

        // Body-part identity of a tracked renderer: "tpN" for the Nth body model, "tp1" for a menu
        // rig's secondary renderer, else "n:" plus the cleaned GameObject name.
        // bodyModels = the rig's SkinRenderers array; previewSecondary = MenuRig.SecondaryRenderer.
        private static string RoleOf(Renderer r, Renderer[] bodyModels, Renderer previewSecondary)
        {
            // Example: with bodyModels [A, B], renderer B gets "tp1". A menu rig's secondary
            // renderer also maps to "tp1". Anything else gets "n:" plus its cleaned GameObject
            // name.
            if (bodyModels != null)
            {
                for (int i = 0; i < bodyModels.Length; i++)
                {
                    if (bodyModels[i] == r) return "tp" + i;
                }
            }
            if (previewSecondary != null && r == previewSecondary) return "tp1";

            string name;
            try { name = r.gameObject.name; }
            catch { name = "model"; }
            return "n:" + (ShaderSettings.CleanPartName(name) ?? "model");   // gear & misc
        }

        // Config/effect target key for the material at this index of the renderer's role (cached per entry).
        private uint PartKeyFor(Entry e, int materialIndex)
        {
            // Key 0 means "no part". WriteShaderValues uses 0 for the all-parts values, so a
            // renderer without a role only receives those.
            if (materialIndex < 0 || e.Role == null) return 0;
            if (e.PartKeys == null || e.PartKeys.Length <= materialIndex)
            {
                // The cache holds at least 4 keys and grows to cover the requested index. Example:
                // index 5 builds 6 keys, one for each of materials 0 to 5.
                var keys = new uint[Math.Max(materialIndex + 1, 4)];
                for (int i = 0; i < keys.Length; i++)
                    keys[i] = ShaderSettings.PartKey(ShaderSettings.PartNameOf(e.Role, i));
                e.PartKeys = keys;
            }
            return e.PartKeys[materialIndex];
        }

        private void Track(Renderer r, Player owner, bool isLocal, bool hasOwnerId, ulong ownerId, ulong steamId, int slot, bool preview, string role)
        {
            if (r == null) return;
            Material mat = FindSkinMaterial(r);
            // New entries are created only for renderers that have a skin material. A renderer
            // coming back from keepers is re-tracked even when it has none, so its state is not
            // lost.
            if (!entries.TryGetValue(r, out Entry e))
            {
                // A renderer tracked again: move it back from the keepers bucket (with its
                // neutralization state) instead of creating a fresh entry.
                if (keepers.TryGetValue(r, out e))
                {
                    keepers.Remove(r);
                }
                else
                {
                    if (mat == null) return;
                    e = new Entry(r);
                }
                entries.Add(r, e);
            }
            // Dumps the skin shader's properties the first time it is seen, if that logging
            // setting is on.
            if (mat != null) LogShaderOnce(mat.shader);

            e.Owner = owner;
            e.IsLocal = isLocal;
            e.HasOwnerId = hasOwnerId;
            e.OwnerId = ownerId;
            e.SteamId = steamId;
            e.Slot = slot;
            e.IsPreview = preview;
            // Cached part keys depend on the role, so they are dropped when it changes.
            if (!string.Equals(e.Role, role, StringComparison.Ordinal)) { e.Role = role; e.PartKeys = null; }
            e.SeenStamp = scanStamp;
        }

        // Tracks the menu preview rigs so they are colored with the base profile.
        // Only runs while there is a local player.
        private void ScanPreviews(Player local)
        {
            // Cleared on every scan, so NoteMenuRig compares against the rigs this scan found.
            knownRigs.Clear();
            if (local == null) return;

            MenuRig[] rigs;
            try { rigs = UnityEngine.Object.FindObjectsOfType<MenuRig>(); }
            catch (Exception ex)
            {
                SkinRecolorPlugin.Log.LogDebug("FindObjectsOfType<MenuRig> failed: " + ex.Message);
                return;
            }
            if (rigs == null || rigs.Length == 0) return;

            // Preview renderers take the local player's identity and are marked local, which lets
            // the Collect methods include them on request.
            bool hasId = TryGetOwnerId(local, out ulong ownerId);
            ulong steamId = SafeSteamId(local);

            for (int i = 0; i < rigs.Length; i++)
            {
                MenuRig rig = rigs[i];
                if (rig == null) continue;
                knownRigs.Add(rig.GetInstanceID());

                rendererBuffer.Clear();
                rig.GetComponentsInChildren<Renderer>(true, rendererBuffer);

                // The secondary renderer may live outside the rig's hierarchy.
                Renderer secondary = null;
                // The secondary renderer is added by hand when it lies outside the rig's
                // hierarchy, so it is tracked along with the rest.
                try { secondary = rig.SecondaryRenderer; } catch { }
                if (secondary != null && !rendererBuffer.Contains(secondary))
                    rendererBuffer.Add(secondary);

                // The rig's first SkinnedMeshRenderer is its tp0 body.
                Renderer primary = null;
                // The rig's first SkinnedMeshRenderer becomes the only body model, so it alone
                // gets "tp0".
                try { primary = rig.GetComponentInChildren<SkinnedMeshRenderer>(); }
                catch { }
                Renderer[] rigModels = primary != null ? new Renderer[] { primary } : null;

                for (int k = 0; k < rendererBuffer.Count; k++)
                    Track(rendererBuffer[k], local, true, hasId, ownerId, steamId, Settings.CharacterSlot, true,
                        RoleOf(rendererBuffer[k], rigModels, secondary));
            }
            rendererBuffer.Clear();
        }

        // Maps each gear item's renderers (and its SkinRenderers arrays) to the gear's color slot:
        // Player.Gear[0] = Head, [1] = Back, the rest = Held.
        private void CollectGearRenderers(Player player)
        {
            try
            {
                IGear[] gear = player.Gear;
                if (gear == null) return;
                for (int i = 0; i < gear.Length; i++)
                {
                    Component c = gear[i] as Component;
                    if (c == null) continue;
                    // Example: with four gear items, the slots are Head, Back, Held, Held.
                    int natural = i == 0 ? Head : i == 1 ? Back : Held;
                    rendererBuffer.Clear();
                    c.GetComponentsInChildren<Renderer>(true, rendererBuffer);
                    for (int k = 0; k < rendererBuffer.Count; k++)
                    {
                        // Assignments overwrite, so a renderer shared by two gear items ends up
                        // with the slot of the later item.
                        if (rendererBuffer[k] != null) slotMap[rendererBuffer[k]] = natural;
                    }
                    // Renderers the gear keeps in its SkinRenderers arrays, which may sit outside its hierarchy.
                    IEnumerable<Renderer> extraRenderers = GetExtraSkinRenderers(c);
                    if (extraRenderers != null)
                    {
                        foreach (Renderer extra in extraRenderers)
                        {
                            if (extra != null) slotMap[extra] = natural;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Scan calls this for every player. After the first failure has been logged, later
                // failures are silent and those players' gear renderers keep slot 0.
                if (warnedGear) return;
                warnedGear = true;
                SkinRecolorPlugin.Log.LogWarning("Reading a player's gear failed (" + ex.Message
                    + "); their gear will use Character colors.");
            }
        }

        // Cached reader for a gear type's SkinRenderers field or property (null when it has none).
        private IEnumerable<Renderer> GetExtraSkinRenderers(Component component)
        {
            Type t = component.GetType();
            Func<object, IEnumerable<Renderer>> getter;
            // The getter is cached per gear type, including a null getter for types that have no
            // such member, so reflection runs once per type.
            if (!extraRendererGetters.TryGetValue(t, out getter))
            {
                getter = BuildExtraRendererGetter(t);
                extraRendererGetters[t] = getter;
            }
            if (getter == null) return null;
            // An exception from the getter counts the same as having no extra renderers.
            try { return getter(component); } catch { return null; }
        }

        private readonly Dictionary<Type, Func<object, IEnumerable<Renderer>>> extraRendererGetters
            = new Dictionary<Type, Func<object, IEnumerable<Renderer>>>();

        private static Func<object, IEnumerable<Renderer>> BuildExtraRendererGetter(Type type)
        {
            // Looks for a "SkinRenderers" or "skinRenderers" member on the type and its bases.
            string[] names = new[] { "SkinRenderers", "skinRenderers" };
            // Walks up the type and its bases, stopping before MonoBehaviour. DeclaredOnly checks
            // each level on its own, which also finds private members of base classes. At each
            // level a field is tried before a property, and "SkinRenderers" before
            // "skinRenderers".
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (string name in names)
                {
                    FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    if (f != null && typeof(IEnumerable<Renderer>).IsAssignableFrom(f.FieldType))
                        return o => f.GetValue(o) as IEnumerable<Renderer>;
                    PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    // Only readable properties without indexers whose type is an IEnumerable of
                    // Renderer qualify.
                    if (p != null && p.GetIndexParameters().Length == 0 && p.CanRead &&
                        typeof(IEnumerable<Renderer>).IsAssignableFrom(p.PropertyType))
                        return o => p.GetValue(o, null) as IEnumerable<Renderer>;
                }
            }
            return null;
        }

        private static Player SafeLocalPlayer()
        {
            // Any exception from reading LocalPlayer yields null.
            try { return Player.LocalPlayer; } catch { return null; }
        }

        internal static ulong SafeSteamId(Player player)
        {
            // 0 when the id can't be read. Resolve passes this value to GetRemoteProfile.
            try { return player.UserID; } catch { return 0; }
        }

        // NetworkBehaviour.OwnerClientId (player identity for remote-profile sync). False when the
        // network object isn't accessible.
        internal static bool TryGetOwnerId(Player player, out ulong ownerId)
        {
            // ownerId is 0 whenever the method returns false.
            try { ownerId = player.OwnerClientId; return true; }
            catch { ownerId = 0; return false; }
        }

        /// <summary>
        /// Returns the first material with the hue property, which marks a material as a skin
        /// material.
        /// </summary>
        private Material FindSkinMaterial(Renderer r)
        {
            materialBuffer.Clear();
            r.GetSharedMaterials(materialBuffer);
            for (int i = 0; i < materialBuffer.Count; i++)
            {
                Material m = materialBuffer[i];
                if (m != null && m.HasProperty(hueId)) return m;
            }
            return null;
        }

        private void LogShaderOnce(Shader shader)
        {
            // Logging is opt-in through a setting, and each shader is dumped once per
            // loggedShaders lifetime.
            if (shader == null || !plugin.Settings.LogShaderProperties.Value) return;
            if (!loggedShaders.Add(shader.GetInstanceID())) return;
            try
            {
                var sb = new StringBuilder();
                var colorNames = new List<string>();
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    string pname = shader.GetPropertyName(i);
                    ShaderPropertyType ptype = shader.GetPropertyType(i);
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(pname).Append(" (").Append(ptype).Append(')');
                    if (ptype == ShaderPropertyType.Color) colorNames.Add(pname);
                }
                SkinRecolorPlugin.Log.LogInfo(
                    $"Skin shader '{shader.name}' properties: {sb}");

                var missing = new List<string>();
                // Warns when none of the configured tint names exist on the shader. Lists the
                // missing ones when only some are absent.
                for (int i = 0; i < tintNames.Length; i++)
                {
                    if (shader.FindPropertyIndex(tintNames[i]) < 0) missing.Add(tintNames[i]);
                }
                if (tintNames.Length > 0 && missing.Count == tintNames.Length)
                {
                    SkinRecolorPlugin.Log.LogWarning(
                        "None of the configured tint properties (" + string.Join(", ", tintNames)
                        + ") exist on skin shader '" + shader.name + "', so Tint won't do anything on it. "
                        + "Its color properties are: " + string.Join(", ", colorNames)
                        + ". Put the ones you want in [Advanced] Tint Color Properties.");
                }
                else if (missing.Count > 0)
                {
                    SkinRecolorPlugin.Log.LogInfo(
                        "Tint properties not on '" + shader.name + "' (skipped there): "
                        + string.Join(", ", missing) + ".");
                }
            }
            catch (Exception ex)
            {
                SkinRecolorPlugin.Log.LogDebug("Shader property dump failed: " + ex.Message);
            }
        }

        private void Pass()
        {
            // The frame check comes first, so even a pass with nothing to do counts for this
            // frame.
            if (lastPassFrame == Time.frameCount) return;
            lastPassFrame = Time.frameCount;
            if (!hueIdReady || (entries.Count == 0 && keepers.Count == 0)) return;

            FxIds.Ensure();   // effect property ids

            // The local profile and the show-others setting are read once and used for every entry
            // in this pass.
            bool othersOn = plugin.Settings.ShowOthersColors.Value;
            ColorProfile localProfile = plugin.LocalProfile;

            deadKeys.Clear();
            foreach (KeyValuePair<Renderer, Entry> kv in entries)
            {
                Entry e = kv.Value;
                // Entries whose renderer was destroyed are removed after the loop. Their blocks
                // went away with the renderer.
                if (e.Renderer == null)
                {
                    deadKeys.Add(kv.Key);
                    continue;
                }
                try
                {
                    // An active result writes colors. An inactive one undoes earlier writes, but
                    // only if something was written, so untouched renderers stay free of blocks.
                    if (Resolve(e, localProfile, othersOn, out TargetColor target, out SlotFx fx, out ColorProfile pairs))
                    {
                        ApplyActive(e, target, fx, pairs);
                    }
                    else if (e.Touched || e.MaterialBlocks.Count > 0)
                    {
                        ApplyInactive(e);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are caught per entry, so one bad renderer doesn't stop the others.
                    // Only the first error is logged.
                    WarnPassOnce(ex);
                }
            }
            for (int i = 0; i < deadKeys.Count; i++)
            {
                entries.Remove(deadKeys[i]);
            }

            if (keepers.Count == 0) return;
            deadKeys.Clear();
            // Keepers get neutral values every frame, because the game may rewrite its block at
            // any time.
            foreach (KeyValuePair<Renderer, Entry> kv in keepers)
            {
                Entry e = kv.Value;
                if (e.Renderer == null)
                {
                    deadKeys.Add(kv.Key);
                    continue;
                }
                try
                {
                    WriteNeutral(e);
                }
                catch (Exception ex)
                {
                    WarnPassOnce(ex);
                }
            }
            for (int i = 0; i < deadKeys.Count; i++)
            {
                keepers.Remove(deadKeys[i]);
            }
        }

        private void WarnPassOnce(Exception ex)
        {
            if (warnedPass) return;
            warnedPass = true;
            SkinRecolorPlugin.Log.LogWarning("Recolor pass error (shown once): " + ex);
        }

        private bool Resolve(Entry e, ColorProfile localProfile, bool showOthers,
            out TargetColor target, out SlotFx fx, out ColorProfile pairs)
        {
            target = default(TargetColor);
            fx = null;
            pairs = null;
            // An entry without an owner (only set when it moved to keepers) never resolves.
            if (e.Owner == null) return false;
            ColorProfile profile;
            // Previews always use the base profile. Remote players resolve only while
            // ShowOthersColors is on, and a null remote profile means they stay uncolored.
            if (e.IsPreview) profile = plugin.BaseProfile;   // always-on base profile
            else if (e.IsLocal) profile = localProfile;
            else profile = showOthers ? plugin.GetRemoteProfile(e.SteamId, e.HasOwnerId, e.OwnerId) : null;
            if (profile == null) return false;
            target = profile.Get(e.Slot);
            fx = profile.GetFx(e.Slot);
            // Spoof pairs only apply to other players' renderers.
            if (!e.IsLocal && profile.HasPairs(e.Slot)) pairs = profile;
            // Any one of the hue or tint target, an enabled effect or swap pairs is enough to make
            // the entry active.
            return target.IsActive || (fx != null && fx.AnyOn) || pairs != null;
        }

        private void ApplyActive(Entry e, TargetColor t, SlotFx fx, ColorProfile pairs)
        {
            Renderer r = e.Renderer;
            // If the renderer no longer has a skin material, earlier writes are undone just as for
            // an inactive entry.
            Material mat = FindSkinMaterial(r);
            if (mat == null)
            {
                if (e.Touched || e.MaterialBlocks.Count > 0) ApplyInactive(e);
                return;
            }

            // Ownership is recorded once, at first touch. A renderer that already had a block
            // before this mod wrote to it is treated as game-owned.
            if (!e.Touched)
            {
                e.Touched = true;
                e.GameOwnsBlock = r.HasPropertyBlock();
            }

            // The renderer's current block must be loaded before BaseFloat, which compares it with
            // this mod's last write.
            block.Clear();
            r.GetPropertyBlock(block);
            float baseHue = BaseFloat(e, e.Hue, mat, hueId);
            float finalHue;
            if (pairs != null && pairs.TryMapSpoof(e.Slot, baseHue, out float mappedHue))
            {
                // The hue this renderer actually produces is remapped through the profile's swap pairs.
                finalHue = mappedHue * HueUnitsPerTurn;
            }
            else if (t.ChangesHue)
            {
                // Override takes the target hue verbatim; otherwise it shifts the game's hue.
                float targetTurns = t.HueDegrees / 360f * HueUnitsPerTurn;
                // Example: base 0.9 turns and a target of 72 degrees (0.2 turns). A shift gives
                // Repeat(1.1, 1) = 0.1, while an override gives 0.2.
                finalHue = Mathf.Repeat(t.Override ? targetTurns : (baseHue + targetTurns), HueUnitsPerTurn);
            }
            else
            {
                // Tint-only / effects-only profiles keep whatever hue the game already produced.
                finalHue = baseHue;
            }
            // Only the hue is changed. Every other property the game put in the block is written
            // back unchanged.
            block.SetFloat(hueId, finalHue);
            e.Hue.Wrote = true;
            e.Hue.Last = finalHue;
            r.SetPropertyBlock(block);

            // Per-material blocks are needed only for tint or effects. Otherwise any blocks left
            // from an earlier frame are cleared.
            bool tintOn = t.TintActive;
            bool fxOn = fx != null && fx.AnyOn;
            if (tintOn || fxOn)
            {
                ApplyMaterialBlocks(e, t, tintOn, fx, finalHue / HueUnitsPerTurn);
            }
            else if (e.MaterialBlocks.Count > 0)
            {
                ClearMaterialBlocks(e);
            }
        }

        private void ApplyMaterialBlocks(Entry e, TargetColor t, bool tintOn, SlotFx fx, float hueTurns)
        {
            Renderer r = e.Renderer;
            materialBuffer.Clear();
            r.GetSharedMaterials(materialBuffer);

            // Packs owner, slot and preview into one key for the texture cache. Example: owner id
            // 100, slot 3, preview gives 100 * 8 + 3 + 4 = 807.
            int rendererKey = (e.Owner != null ? e.Owner.GetInstanceID() : 0)
                              * 8 + e.Slot + (e.IsPreview ? 4 : 0);
            for (int m = 0; m < materialBuffer.Count; m++)
            {
                Material mat = materialBuffer[m];
                bool changed = false;
                // Non-skin materials never get a block. For skin materials, the renderer block's
                // content is copied first so the per-material block doesn't hide it.
                if (mat != null && mat.HasProperty(hueId))
                {
                    materialBlock.Clear();
                    CopyRendererBlock(e, mat.shader);
                    changed = WriteMaterialExtras(materialBlock, mat, t, tintOn, fx,
                        hueTurns, rendererKey, e.GameOwnsBlock, PartKeyFor(e, m));
                }
                // A slot only counts as ours once a block has actually been written to it. A slot
                // that no longer needs one gets its block removed.
                if (changed)
                {
                    r.SetPropertyBlock(materialBlock, m);
                    if (!e.MaterialBlocks.Contains(m)) e.MaterialBlocks.Add(m);
                }
                else if (e.MaterialBlocks.Remove(m))
                {
                    // Nothing to write on this slot any more: drop our previous block.
                    r.SetPropertyBlock(null, m);
                }
            }
            // Forget slots that no longer exist on the renderer.
            for (int i = e.MaterialBlocks.Count - 1; i >= 0; i--)
            {
                if (e.MaterialBlocks[i] >= materialBuffer.Count) e.MaterialBlocks.RemoveAt(i);
            }

            // LogMaterials reads materialBuffer as filled above, so it must run before anything
            // else refills that buffer.
            if (!e.MaterialsLogged) LogMaterials(e, tintOn, fx);
        }

        // Writes this material's tint properties, enabled effects, recolored texture and shader values.
        // Returns true if anything was set.
        private bool WriteMaterialExtras(MaterialPropertyBlock target, Material m, TargetColor t,
            bool tintOn, SlotFx fx, float hueTurns, int ownerKey, bool tintFromRendererBlock, uint partKey)
        {
            bool wrote = false;
            // Colors are pre-compensated for the hue shift when there is no fx or when fx asks for
            // exact colors.
            bool exact = fx == null || fx.ExactColors;

            if (tintOn)
            {
                // Example: strength 0.5 with red gives the multiplier (1, 0.5, 0.5). Strength 0
                // leaves the color unchanged.
                Color mul = Color.Lerp(Color.white, t.TintColor, t.TintStrength);
                for (int i = 0; i < tintIds.Length; i++)
                {
                    int id = tintIds[i];
                    if (m.HasProperty(id))
                    {
                        // For game-owned blocks, the tint starts from the game's color in the
                        // renderer block and otherwise from the material. PreviewBlock passes
                        // false, so previews always use the material's color.
                        Color cur = tintFromRendererBlock && block.HasColor(id)
                            ? block.GetColor(id) : m.GetColor(id);
                        // Alpha is kept from the current color. Only RGB is multiplied.
                        Color tintedTarget = new Color(cur.r * mul.r, cur.g * mul.g, cur.b * mul.b, cur.a);
                        target.SetColor(id, exact ? ColorUtil.CompensateHue(tintedTarget, hueTurns) : tintedTarget);
                        wrote = true;
                    }
                }
            }

            if (fx == null) return wrote;

            wrote |= WriteEffects(target, m, fx, exact, hueTurns);

            if (fx.TextureActive && m.HasProperty(FxIds.MainTex))
            {
                // The recolored texture comes from the plugin's texture cache, keyed partly by the
                // owner key.
                Texture recolored = plugin.Textures.GetRecolored(m.GetTexture(FxIds.MainTex),
                    fx, hueTurns, exact, ownerKey);
                if (recolored != null)
                {
                    target.SetTexture(FxIds.MainTex, recolored);
                    wrote = true;
                }
            }

            if (fx.ShaderValues.Length != 0)
            {
                // Values for all parts first, then the ones for this specific part.
                wrote |= WriteShaderValues(target, m, fx.ShaderValues, exact, hueTurns, 0);
                if (partKey != 0) wrote |= WriteShaderValues(target, m, fx.ShaderValues, exact, hueTurns, partKey);
            }

            return wrote;
        }

        // Writes the configured shader values that this material's shader has and that belong to the given part.
        private bool WriteShaderValues(MaterialPropertyBlock target, Material m,
            ShaderValue[] values, bool exact, float hueTurns, uint part)
        {
            Shader shader = m.shader;
            if (shader == null) return false;
            Dictionary<uint, PropInfo> lookup = GetShaderLookup(shader);
            bool wrote = false;
            for (int i = 0; i < values.Length; i++)
            {
                ShaderValue v = values[i];
                PropInfo prop;
                // A value applies only if its part matches and the shader has a property with that
                // name hash. Values for other parts or unknown names are skipped.
                if (v.Part != part || !lookup.TryGetValue(v.Hash, out prop)) continue;
                switch (prop.Type)
                {
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        target.SetFloat(prop.Id, v.X);
                        break;
                    case ShaderPropertyType.Int:
                        // Int properties take the first float rounded, so 2.5 gives 2 (Math.Round
                        // rounds halves to even).
                        target.SetInteger(prop.Id, (int)Math.Round(v.X));
                        break;
                    case ShaderPropertyType.Color:
                    {
                        // A single float becomes an opaque grey with that value in R, G and B.
                        Color c = v.FloatCount == 4 ? new Color(v.X, v.Y, v.Z, v.W) : new Color(v.X, v.X, v.X, 1f);
                        target.SetColor(prop.Id, exact ? ColorUtil.CompensateHue(c, hueTurns) : c);
                        break;
                    }
                    case ShaderPropertyType.Vector:
                        target.SetVector(prop.Id, v.FloatCount == 4
                            ? new Vector4(v.X, v.Y, v.Z, v.W) : new Vector4(v.X, v.X, v.X, v.X));
                        break;
                    default:
                        // Other property types are skipped without counting as written.
                        continue;
                }
                wrote = true;
            }
            return wrote;
        }

        private Dictionary<uint, PropInfo> GetShaderLookup(Shader shader)
        {
            int key = shader.GetInstanceID();
            Dictionary<uint, PropInfo> lookup;
            if (shaderLookups.TryGetValue(key, out lookup)) return lookup;
            lookup = new Dictionary<uint, PropInfo>();
            try
            {
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    ShaderPropertyType type = shader.GetPropertyType(i);
                    int id = shader.GetPropertyNameId(i);
                    // Textures and the hue property are left out, so configured shader values can
                    // never override them.
                    if (type == ShaderPropertyType.Texture || id == hueId) continue;
                    lookup[ShaderSettings.HashName(shader.GetPropertyName(i))] =
                        new PropInfo { Id = id, Type = type };
                }
            }
            catch (Exception ex)
            {
                SkinRecolorPlugin.Log.LogDebug("Reading shader '" + shader.name + "' properties failed: " + ex.Message);
            }
            // A lookup that failed is still cached, possibly partial, so the shader isn't read
            // again.
            shaderLookups[key] = lookup;
            return lookup;
        }

        // Display-only block for a preview material colored with the base profile, or null when the
        // slot has nothing to apply. The block is cached per material and rebuilt at most once per frame.
        internal MaterialPropertyBlock PreviewBlock(Material m, int slot)
        {
            if (!hueIdReady || m == null || !m.HasProperty(hueId)) return null;
            FxIds.Ensure();
            ColorProfile profile = plugin.BaseProfile;
            TargetColor t = profile.Get(slot);
            SlotFx fx = profile.GetFx(slot);
            // Returns null when the base profile has nothing for this slot, and no state is
            // created in that case.
            if (!t.IsActive && (fx == null || !fx.AnyOn)) return null;
            int frame = Time.frameCount;
            int key = m.GetInstanceID();
            PreviewState st;
            if (!previewBlocks.TryGetValue(key, out st))
            {
                // Bounded: drop states that haven't been used for a while.
                if (previewBlocks.Count >= 256) EvictPreviewBlocks(frame);
                st = new PreviewState();
                previewBlocks[key] = st;
                previewBlockSet.Add(st.Block);
            }
            // Calls within the same frame and for the same slot reuse the block built earlier.
            if (st.Frame == frame && st.Slot == slot) return st.Block;
            st.Frame = frame;
            st.Slot = slot;

            // The target's hue is applied to the material's own hue. The block starts from Clear,
            // so no renderer block content is copied.
            float finalHue = t.FinalHue(m.GetFloat(hueId)) * HueUnitsPerTurn;

            var b = st.Block;
            b.Clear();
            b.SetFloat(hueId, finalHue);
            // Owner key -1000 - slot keeps preview textures apart from players' ones.
            WriteMaterialExtras(b, m, t, t.TintActive, fx, finalHue / HueUnitsPerTurn, -1000 - slot,
                false, 0);
            return b;
        }

        private void EvictPreviewBlocks(int frame)
        {
            var stale = new List<int>();
            foreach (KeyValuePair<int, PreviewState> kv in previewBlocks)
            {
                // Unused for more than 120 frames.
                if (frame - kv.Value.Frame > 120) stale.Add(kv.Key);
            }
            for (int i = 0; i < stale.Count; i++)
            {
                previewBlockSet.Remove(previewBlocks[stale[i]].Block);
                previewBlocks.Remove(stale[i]);
            }
        }

        // Requests a rescan for a menu rig the last scan didn't see.
        internal void NoteMenuRig(MenuRig rig)
        {
            // Returns without a request when the rig was seen by the last scan.
            if (rig == null || knownRigs.Contains(rig.GetInstanceID())) return;
            scanRequested = true;
        }

        /// <summary>
        /// True only for blocks PreviewBlock built and has not yet evicted.
        /// </summary>
        internal bool IsPreviewBlock(MaterialPropertyBlock b)
            => b != null && previewBlockSet.Contains(b);

        // Returns true if any effect color/value was set. 'exact' = colors are pre-compensated for the
        // hue shift (see CompensateHue).
        private bool WriteEffects(MaterialPropertyBlock target, Material m, SlotFx fx,
            bool exact, float hueTurns)
        {
            bool wrote = false;
            if (fx.Accent)
            {
                Color color = exact ? ColorUtil.CompensateHue(fx.AccentColor, hueTurns) : fx.AccentColor;
                // With AccentShineMatch the shine takes the (possibly compensated) accent color.
                // Otherwise the shine color is compensated on its own.
                Color chrome = fx.AccentShineMatch ? color
                    : exact ? ColorUtil.CompensateHue(fx.AccentShine, hueTurns) : fx.AccentShine;
                wrote |= SetFloat(target, m, FxIds.Trim, fx.AccentAmount);
                wrote |= SetColor(target, m, FxIds.TrimColor, color);
                wrote |= SetColor(target, m, FxIds.TrimSpecular, chrome);
                wrote |= SetFloat(target, m, FxIds.InvertTrim, fx.AccentFlip ? 1f : 0f);
                wrote |= SetFloat(target, m, FxIds.AlphaTrim, fx.AccentAltMask ? 1f : 0f);
            }
            if (fx.Glow)
            {
                // The glow color is scaled by intensity. Alpha is forced back to 1 because the
                // scaling also multiplies alpha.
                Color c = fx.GlowColor * fx.GlowIntensity;
                c.a = 1f;
                wrote |= SetFloat(target, m, FxIds.EnableEmission, 1f);
                wrote |= SetColor(target, m, FxIds.EmissionColor, exact ? ColorUtil.CompensateHue(c, hueTurns) : c);
            }
            if (fx.Shine)
            {
                wrote |= SetColor(target, m, FxIds.SpecularColor,
                    exact ? ColorUtil.CompensateHue(fx.ShineColor, hueTurns) : fx.ShineColor);
                wrote |= SetFloat(target, m, FxIds.Smoothness, fx.Smoothness);
            }
            if (fx.Neon)
            {
                for (int i = 0; i < NeonCount; i++)
                    wrote |= SetFloat(target, m, FxIds.Neon[i], fx.NeonValues[i]);
            }
            for (int i = 0; i < SliderCount; i++)
            {
                // Each slider writes only when its own switch is on.
                if (!fx.EffectOn[i]) continue;   // off = game value
                wrote |= SetFloat(target, m, FxIds.Sliders[i], fx.EffectValue[i]);
            }
            return wrote;
        }

        private static bool SetFloat(MaterialPropertyBlock target, Material m, int id, float value)
        {
            // Writes only properties the material's shader declares, and reports whether anything
            // was set.
            if (!m.HasProperty(id)) return false;
            target.SetFloat(id, value);
            return true;
        }

        private static bool SetColor(MaterialPropertyBlock target, Material m, int id, Color value)
        {
            if (!m.HasProperty(id)) return false;
            target.SetColor(id, value);
            return true;
        }

        // Seeds the per-material block from the renderer block: only the hue when this mod owns the
        // renderer block, every property the block holds when the game owns it.
        private void CopyRendererBlock(Entry e, Shader shader)
        {
            // When this mod owns the renderer block, only the hue needs carrying over, since that
            // is all it wrote.
            if (!e.GameOwnsBlock)
            {
                if (block.HasFloat(hueId)) materialBlock.SetFloat(hueId, block.GetFloat(hueId));
                return;
            }
            if (shader == null) return;
            int key = shader.GetInstanceID();
            KeyValuePair<int[], ShaderPropertyType[]> props;
            // Property ids and types are cached per shader instance id, so the shader is queried
            // once.
            if (!shaderProps.TryGetValue(key, out props))
            {
                int count = shader.GetPropertyCount();
                int[] ids = new int[count];
                ShaderPropertyType[] types = new ShaderPropertyType[count];
                for (int i = 0; i < count; i++)
                {
                    ids[i] = shader.GetPropertyNameId(i);
                    types[i] = shader.GetPropertyType(i);
                }
                props = new KeyValuePair<int[], ShaderPropertyType[]>(ids, types);
                shaderProps[key] = props;
            }
            int[] propIds = props.Key;
            ShaderPropertyType[] kinds = props.Value;

            // Copies each property the renderer block holds, by its declared type, so the game's
            // overrides survive under the per-material block.
            for (int j = 0; j < propIds.Length; j++)
            {
                int id = propIds[j];
                switch (kinds[j])
                {
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        if (block.HasFloat(id)) materialBlock.SetFloat(id, block.GetFloat(id));
                        break;
                    case ShaderPropertyType.Color:
                        if (block.HasColor(id)) materialBlock.SetColor(id, block.GetColor(id));
                        break;
                    case ShaderPropertyType.Vector:
                        if (block.HasVector(id)) materialBlock.SetVector(id, block.GetVector(id));
                        break;
                    case ShaderPropertyType.Int:
                        if (block.HasInteger(id)) materialBlock.SetInteger(id, block.GetInteger(id));
                        break;
                    case ShaderPropertyType.Texture:
                        // A null texture is skipped so the material's own stays in effect.
                        if (block.HasTexture(id))
                        {
                            Texture tex = block.GetTexture(id);
                            if (tex != null) materialBlock.SetTexture(id, tex);
                        }
                        break;
                }
            }
        }

        // Clears the per-material blocks we wrote, skipping slots the renderer no longer has.
        private void ClearMaterialBlocks(Entry e)
        {
            Renderer r = e.Renderer;
            // Indices beyond the renderer's current material count are skipped. The list is
            // emptied either way.
            if (r != null && e.MaterialBlocks.Count > 0)
            {
                countBuffer.Clear();
                r.GetSharedMaterials(countBuffer);
                for (int i = 0; i < e.MaterialBlocks.Count; i++)
                {
                    if (e.MaterialBlocks[i] >= countBuffer.Count) continue;
                    r.SetPropertyBlock(null, e.MaterialBlocks[i]);
                }
                countBuffer.Clear();
            }
            e.MaterialBlocks.Clear();
        }

        private void LogMaterials(Entry e, bool tintOn, SlotFx fx)
        {
            e.MaterialsLogged = true;
            // The entry is marked logged even when the global cap stops the output, so it is not
            // retried.
            if (materialLogs >= 12) return;
            materialLogs++;
            var parts = new List<string>();
            for (int i = 0; i < materialBuffer.Count; i++)
            {
                Material m = materialBuffer[i];
                if (m == null) { parts.Add("(none)"); continue; }
                string sh = m.shader != null ? m.shader.name : "?";
                var has = new List<string>();
                for (int t = 0; t < tintNames.Length; t++)
                {
                    if (m.HasProperty(tintIds[t])) has.Add(tintNames[t]);
                }
                if (m.HasProperty(FxIds.TrimColor)) has.Add("_TrimColor");
                if (m.HasProperty(FxIds.EmissionColor)) has.Add("_EmissionColor");
                bool isSkin = m.HasProperty(hueId);
                parts.Add(m.name + " [" + sh + (isSkin ? ", skin: recolored" : ", not a skin material: left alone")
                    + (has.Count > 0 ? ", has " + string.Join("/", has) : "") + "]");
            }
            // Describes what was written, as tint, effects or both, for the log line.
            string mode = tintOn ? (fx != null && fx.AnyOn ? "tint + effects" : "tint") : "effects";
            SkinRecolorPlugin.Log.LogInfo(
                $"{mode} on '{e.Renderer.name}' ({e.MaterialBlocks.Count} material(s) written). Materials: {string.Join("; ", parts)}");
        }


        private void ApplyInactive(Entry e)
        {
            // Per-material blocks are always cleared first, whoever owns the renderer block.
            if (e.MaterialBlocks.Count > 0) ClearMaterialBlocks(e);
            // If no hue was written, there is nothing in the renderer block to undo. Only the
            // write state is reset.
            if (!e.AnyWrote)
            {
                e.ResetWrites();
                return;
            }
            // When this mod owns the block, clearing it restores the material completely and lets
            // the next activation re-check ownership.
            if (!e.GameOwnsBlock)
            {
                e.Renderer.SetPropertyBlock(null);
                e.ResetWrites();
                return;
            }
            // Game-owned block: the write state is kept, so later passes still recognise this
            // mod's value in the block.
            WriteNeutral(e);
        }

        // Writes the renderer's own hue back into its block (instead of clearing it), neutralizing
        // this mod's recolor while leaving the game's own overrides intact.
        private void WriteNeutral(Entry e)
        {
            Renderer r = e.Renderer;
            Material mat = FindSkinMaterial(r);
            block.Clear();
            r.GetPropertyBlock(block);
            // The hue is only rewritten when this mod wrote one. Without a skin material, the
            // stored Base is used.
            if (e.Hue.Wrote)
            {
                float hue = mat != null ? BaseFloat(e, e.Hue, mat, hueId) : e.Hue.Base;
                block.SetFloat(hueId, hue);
                e.Hue.Last = hue;
            }

            r.SetPropertyBlock(block);
        }

        // Base value for a skin property: the game's value from the renderer block when the game
        // wrote one (our own last write is recognized and skipped), else the material's value.
        private float BaseFloat(Entry e, FloatState st, Material mat, int id)
        {
            // Example: this mod last wrote 0.3. If the block holds 0.3, that is our own value and
            // the stored base is returned. If it holds 0.7, the game wrote it, so 0.7 becomes the
            // base and the block counts as game-owned.
            if (block.HasFloat(id))
            {
                float cur = block.GetFloat(id);
                if (st.Wrote && cur == st.Last)
                {
                    // A base that came from the material is read again each time, so a change to
                    // the material's hue shows through.
                    if (!st.BaseFromBlock) st.Base = mat.GetFloat(id);
                    return st.Base;
                }
                st.BaseFromBlock = true;
                e.GameOwnsBlock = true;
                st.Base = cur;
                return cur;
            }
            // With no hue in the block, the material's value is the base.
            st.BaseFromBlock = false;
            st.Base = mat.GetFloat(id);
            return st.Base;
        }
    }
}
