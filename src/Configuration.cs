/*
 * Binds every BepInEx setting the recolor window edits: a few general and multiplayer entries plus
 * one TargetConfig of identical entries for each of four slots, each in its own section. Every
 * hooked entry's SettingChanged goes through RaiseChanged, which fires the Changed event, or only
 * marks it as pending while a LoadLook batch is open. Saved looks are plain text files listing
 * section, key and serialized value for each LookEntries item; loading them writes those entries
 * back. BuildLocalProfile reads the settings through SourceFor, clamps them, and packs them into a
 * ColorProfile of TargetColor and SlotFx values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SkinRecolor
{
    /// <summary>
    /// Config for one recolor target: a player slot (character / weapon 1 / weapon 2 / other gear).
    /// </summary>
    internal sealed class TargetConfig
    {
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<HueMode> Mode;
        /// <summary>
        /// Stored in degrees and bound with a 0 to 360 range; BuildLocalProfile clamps to the same
        /// range again and ignores it in Color mode.
        /// </summary>
        public ConfigEntry<float> Hue;
        public ConfigEntry<string> HueColor;
        /// <summary>
        /// Holds "TextureName|RRGGBB" text written by the window; the empty default stands for the
        /// skin's most prominent color.
        /// </summary>
        public ConfigEntry<string> HueColorChoice;
        public ConfigEntry<bool> TintEnabled;
        public ConfigEntry<string> TintColor;
        public ConfigEntry<float> TintStrength;
        public ConfigEntry<bool> AccentEnabled;
        public ConfigEntry<string> AccentColor;
        public ConfigEntry<float> AccentAmount;
        public ConfigEntry<bool> AccentShineMatch;
        public ConfigEntry<string> AccentShineColor;
        public ConfigEntry<bool> AccentFlip;
        public ConfigEntry<bool> AccentAltMask;
        public ConfigEntry<bool> GlowEnabled;
        public ConfigEntry<string> GlowColor;
        public ConfigEntry<float> GlowIntensity;
        public ConfigEntry<bool> ShineEnabled;
        public ConfigEntry<string> ShineColor;
        public ConfigEntry<float> ShineSmoothness;
        public ConfigEntry<bool> NeonEnabled;
        /// <summary>
        /// One entry per name in Effects.NeonNames, filled by index in BindTarget;
        /// BuildLocalProfile reads them with the same index into SlotFx.NeonValues.
        /// </summary>
        public readonly ConfigEntry<float>[] Neon = new ConfigEntry<float>[Effects.NeonNames.Length];
        /// <summary>
        /// One On/Off entry and one value per effect slider, in <see cref="Effects.Sliders"/> order.
        /// </summary>
        public readonly ConfigEntry<bool>[] EffectOn = new ConfigEntry<bool>[Effects.Sliders.Length];
        /// <summary>
        /// Index-aligned with EffectOn: EffectOn[i] and EffectValue[i] are both bound from
        /// Effects.Sliders[i].
        /// </summary>
        public readonly ConfigEntry<float>[] EffectValue = new ConfigEntry<float>[Effects.Sliders.Length];
        public ConfigEntry<bool> ExactColors;
        public ConfigEntry<bool> RegionsEnabled;
        public ConfigEntry<int> RegionCount;
        /// <summary>
        /// Text of the form "TextureName|RRGGBB&gt;RRGGBB;...", turned into palette entries by
        /// PaletteMath.Parse and ToEntries in BuildLocalProfile.
        /// </summary>
        public ConfigEntry<string> RegionMap;
        public ConfigEntry<float> TexBrightness;
        public ConfigEntry<float> TexContrast;
        public ConfigEntry<float> TexSaturation;
        public ConfigEntry<float> TexMidtones;
        /// <summary>Picked per-target skin shader values, serialized (<see cref="ShaderSettings"/>).</summary>
        public ConfigEntry<string> ShaderValues;
        /// <summary>
        /// Rebuilt from the four texture entries on every read, so it always matches their current
        /// values.
        /// </summary>
        public TexAdjust Adjust
        {
            get { return TexAdjust.Make(TexBrightness.Value, TexContrast.Value, TexSaturation.Value, TexMidtones.Value); }
        }

        /// <summary>Tint color parsed from its hex code; white if it doesn't parse.</summary>
        public Color ParsedTint
        {
            // ParseHex also forces alpha to 1, so the tint is always opaque.
            get { return ColorUtil.ParseHex(TintColor.Value, Color.white); }
        }

        /// <summary>Back to this target's defaults: every setting in <see cref="Resettable"/>.</summary>
        public void ResetToDefaults()
        {
            // Enabled is not in Resettable, so a reset keeps the target switched on or off. Unlike
            // LoadLook, this loop opens no change batch.
            foreach (ConfigEntryBase entry in Resettable)
            {
                entry.BoxedValue = entry.DefaultValue;
            }
        }

        /// <summary>
        /// Every setting of this target except Enabled, filled by <see cref="Settings.BindTarget"/>. Drives
        /// Reset and saved looks.
        /// </summary>
        public readonly List<ConfigEntryBase> Resettable = new List<ConfigEntryBase>();
    }

    /// <summary>
    /// All BepInEx settings, plus saving, loading and deleting looks and building the local color profile.
    /// </summary>
    internal sealed class Settings
    {
        /// <summary>
        /// Must match the length of TargetNames; slot numbers 0 to 3 index Targets,
        /// ColorProfile.Targets and ColorProfile.Fx alike.
        /// </summary>
        public const int TargetCount = 4;
        /// <summary>Targets[0]: when "same for all gear" is on, this also covers weapons and gear.</summary>
        public const int CharacterSlot = 0;
        /// <summary>Section/label names for the four targets.</summary>
        public static readonly string[] TargetNames = { "Character", "Weapon 1", "Weapon 2", "Other Gear" };

        public readonly ConfigEntry<string> ToggleKey;
        /// <summary>
        /// 0 is the automatic value; the window works out the actual scale from it.
        /// </summary>
        public readonly ConfigEntry<float> UiScale;
        public readonly ConfigEntry<bool> UseCharacterForAll;
        public readonly ConfigEntry<bool> BlockGameMenus;
        public readonly ConfigEntry<bool> ShareMyColors;
        /// <summary>Whether other modded players see my Hue rotation (Share My Colors still controls whether
        /// anything is sent at all).</summary>
        public readonly ConfigEntry<bool> VanillaVisible;
        public readonly ConfigEntry<bool> ShowOthersColors;
        public readonly ConfigEntry<string> TintProperties;
        public readonly ConfigEntry<bool> LogShaderProperties;
        /// <summary>
        /// Filled in the constructor, one BindTarget call per slot, in TargetNames order.
        /// </summary>
        public readonly TargetConfig[] Targets = new TargetConfig[TargetCount];

        /// <summary>Raised after a setting changes (once per batch of changes).</summary>
        public event Action Changed;

        /// <summary>
        /// Coalesces a burst of setting changes into one <see cref="Changed"/>. <see cref="LoadLook"/> writes
        /// every setting at once, and would otherwise fire one full refresh per entry.
        /// </summary>
        private int changeBatch;
        /// <summary>
        /// Set when a change arrives while changeBatch is above zero; the batch's closing step
        /// clears it and raises Changed once.
        /// </summary>
        private bool changedInBatch;

        /// <summary>
        /// Written as the first line of every saved look. LoadLook skips lines starting with '#',
        /// so the header is not checked when reading.
        /// </summary>
        private const string PresetHeader = "# SkinRecolor saved look v1";
        private const string PresetExtension = ".txt";

        /// <summary>
        /// Entries are bound first and hooked afterwards, so binding, which may read existing
        /// values from the config file, raises no Changed.
        /// </summary>
        public Settings(ConfigFile cfg)
        {
            ToggleKey = cfg.Bind(
                "General",
                "Toggle Key",
                "F8",
                "Key that opens/closes the recolor window. Uses Unity Input System key names: F8, F9, Backquote, Insert, Home, etc.");
            UiScale = cfg.Bind(
                "General", "Window Scale", 0f,
                new ConfigDescription(
                    "Size of the recolor window. 0 = automatic (scales with screen height, 1.0 at 1080p, 2.0 at 4K).",
                    new AcceptableValueRange<float>(0f, 4.0f)));
            // BlockGameMenus is the one general entry not passed to Hook below, so changing it
            // does not raise Changed.
            BlockGameMenus = cfg.Bind(
                "General", "Block Game Menus While Open", true,
                "True: while the recolor window is open, the game's menus behind it ignore the mouse and menu " +
                "keys (no hover, clicks, scrolling or drag-rotating). False: only while the mouse is over the " +
                "window or you're dragging/typing in it.");
            UseCharacterForAll = cfg.Bind(
                "General", "Character Settings Apply To All Gear", true,
                "If true, the Character settings also recolor your weapons and other gear. Turn off to give each slot its own color.");
            ShareMyColors = cfg.Bind(
                "Multiplayer", "Share My Colors", true,
                "Send your skin colors to other players running SkinRecolor (through Steam lobby data, so the host doesn't need the mod).");
            VanillaVisible = cfg.Bind(
                "Multiplayer", "Show My Hue To Players Without The Mod", true,
                "Players without SkinRecolor can only see a hue your skin could have rolled naturally. With this on, " +
                "the mod picks a different roll of the SAME skin whose Hue lands on your color and every other " +
                "modifier stays identical, and tells everyone that roll. Only works on skins that have a Hue " +
                "modifier. Tint and effects are never visible to them. Needs Share My Colors.");
            ShowOthersColors = cfg.Bind("Multiplayer", "Show Other Players Colors", true, "Show the colors that other modded players picked.");
            TintProperties = cfg.Bind(
                "Advanced", "Tint Color Properties", "_Color,_ShadowColor",
                "Comma-separated skin shader color properties that Tint multiplies. If tint does nothing, check " +
                "BepInEx/LogOutput.log: the mod lists every property the skin shader actually has.");
            LogShaderProperties = cfg.Bind(
                "Advanced", "Log Skin Shader Properties", true,
                "Write the skin shader's property list to the BepInEx log (once per shader).");
            // Section names come from TargetNames, so a target's keys are identical in each of the
            // four sections and only the section tells them apart.
            for (int slot = 0; slot < TargetCount; slot++)
            {
                Targets[slot] = BindTarget(cfg, TargetNames[slot]);
            }

            Hook(ToggleKey);
            Hook(UiScale);
            Hook(UseCharacterForAll);
            Hook(ShareMyColors);
            Hook(VanillaVisible);
            Hook(ShowOthersColors);
            Hook(TintProperties);
            Hook(LogShaderProperties);
        }

        /// <summary>
        /// Binds one target's entries under the given section, collects every entry except Enabled
        /// into Resettable, then hooks all of them.
        /// </summary>
        private TargetConfig BindTarget(ConfigFile cfg, string section)
        {
            // One range instance shared by every 0 to 1 setting of this target.
            var range01 = new AcceptableValueRange<float>(0f, 1f);
            var target = new TargetConfig();
            target.Enabled = cfg.Bind(section, "Enabled", false, "Recolor this skin (master switch for everything below).");
            target.Mode = cfg.Bind(
                section, "Hue Mode", HueMode.Shift,
                "Shift = rotate on top of the skin's own rolled hue. Override = ignore the skin's rolled hue and use " +
                "exactly this rotation. Color = type a color code (Hue Color) and the skin is rotated so its main " +
                "colored part becomes that color.");
            target.Hue = cfg.Bind(
                section, "Hue Degrees", 0f,
                new ConfigDescription("Hue rotation in degrees (decimals allowed).", new AcceptableValueRange<float>(0f, 360f)));
            target.HueColor = cfg.Bind(
                section, "Hue Color", "#E0302F",
                "Hue Mode = Color: the color (hex) the chosen part of the skin turns into. Only its hue is used; how " +
                "light and how vivid stays the skin's own (Texture Regions sets exact shades).");
            target.HueColorChoice = cfg.Bind(
                section, "Hue Color Part", string.Empty,
                "Hue Mode = Color: which part of the skin becomes Hue Color, as TextureName|RRGGBB (set from the " +
                "window). Empty = the skin's most prominent color.");
            target.TintEnabled = cfg.Bind(section, "Tint Enabled", false, "Multiply the skin's base and shadow colors by Tint Color.");
            target.TintColor = cfg.Bind(section, "Tint Color", "#FFFFFF", "Tint color as hex, e.g. #FF2040.");
            target.TintStrength = cfg.Bind(
                section, "Tint Strength", 1f,
                new ConfigDescription("0 = no tint, 1 = full tint.", range01));
            target.AccentEnabled = cfg.Bind(
                section, "Accent Enabled", false,
                "Color the skin's trim/accent areas (the shader's trim layer, same one the game's Trim modifier uses).");
            target.AccentColor = cfg.Bind(section, "Accent Color", "#D91A1F", "Accent color as hex.");
            target.AccentAmount = cfg.Bind(
                section, "Accent Amount", 1f,
                new ConfigDescription("How much of the trim layer shows (0-1).", range01));
            target.AccentShineMatch = cfg.Bind(section, "Accent Shine Matches Accent", true, "Use the accent color for the accent's highlights too.");
            target.AccentShineColor = cfg.Bind(
                section, "Accent Shine Color", "#FFFFFF",
                "Accent highlight color as hex (when it doesn't match the accent).");
            target.AccentFlip = cfg.Bind(section, "Accent Flip Areas", false, "Swap which areas count as accent (the shader's _InvertTrim).");
            target.AccentAltMask = cfg.Bind(section, "Accent Alternate Mask", false, "Use the shader's alternate trim mask (_AlphaTrim).");
            target.GlowEnabled = cfg.Bind(section, "Glow Enabled", false, "Make the skin's emissive areas glow in Glow Color.");
            target.GlowColor = cfg.Bind(section, "Glow Color", "#30A0FF", "Glow color as hex.");
            target.GlowIntensity = cfg.Bind(
                section, "Glow Intensity", 1f,
                new ConfigDescription("Glow brightness multiplier (above 1 = HDR bloom).", new AcceptableValueRange<float>(0f, 20f)));
            target.ShineEnabled = cfg.Bind(section, "Shine Enabled", false, "Override the skin's highlight color and glossiness.");
            target.ShineColor = cfg.Bind(section, "Shine Color", "#FFFFFF", "Highlight (specular) color as hex.");
            target.ShineSmoothness = cfg.Bind(
                section, "Shine Smoothness", 0.5f,
                new ConfigDescription("Glossiness (0-1).", range01));
            target.NeonEnabled = cfg.Bind(section, "Neon Enabled", false, "The game's Neon effect, per channel.");
            // Keys are "Neon " plus the channel name, one float entry per channel, all starting at
            // 0.
            for (int channel = 0; channel < Effects.NeonNames.Length; channel++)
            {
                target.Neon[channel] = cfg.Bind(
                    section, "Neon " + Effects.NeonNames[channel], 0f,
                    new ConfigDescription("Neon " + Effects.NeonNames[channel].ToLowerInvariant() + " amount (0-1).", range01));
            }
            // Keys are the slider's Key plus " Enabled" or " Amount"; the Desaturate slider
            // defaults to 1 and every other slider to 0.5.
            for (int index = 0; index < Effects.Sliders.Length; index++)
            {
                Effects.Def def = Effects.Sliders[index];
                target.EffectOn[index] = cfg.Bind(section, def.Key + " Enabled", false, def.Help);
                target.EffectValue[index] = cfg.Bind(
                    section, def.Key + " Amount", def.Key == "Desaturate" ? 1f : 0.5f,
                    new ConfigDescription(def.Label + " amount (0-1).", range01));
            }
            target.RegionsEnabled = cfg.Bind(
                section, "Texture Regions Enabled", false,
                "Recolor each color region of the skin's texture separately (see Texture Regions Map).");
            target.RegionCount = cfg.Bind(
                section, "Texture Regions Count", PaletteMath.DefaultRegions,
                new ConfigDescription("How many color regions each texture is split into.", new AcceptableValueRange<int>(PaletteMath.MinRegions, PaletteMath.MaxRegions)));
            target.RegionMap = cfg.Bind(
                section, "Texture Regions Map", string.Empty,
                "Region colors, set from the window. Format: TextureName|RRGGBB>RRGGBB;... (* = any texture). The " +
                "left color is the region's original color, the right one what it becomes.");
            target.TexBrightness = cfg.Bind(
                section, "Texture Brightness", 0f,
                new ConfigDescription(
                    "Whole-texture brightness, added to every pixel (-1 = black, 0 = unchanged, 1 = white). Needs " +
                    "Texture Regions Enabled. Region colors you set stay exact.",
                    new AcceptableValueRange<float>(TexAdjust.MinBrightness, TexAdjust.MaxBrightness)));
            target.TexContrast = cfg.Bind(
                section, "Texture Contrast", 1f,
                new ConfigDescription("Whole-texture contrast (0 = flat gray, 1 = unchanged, 2 = double).", new AcceptableValueRange<float>(TexAdjust.MinContrast, TexAdjust.MaxContrast)));
            target.TexSaturation = cfg.Bind(
                section, "Texture Saturation", 1f,
                new ConfigDescription("Whole-texture saturation (0 = grayscale, 1 = unchanged, 2 = double).", new AcceptableValueRange<float>(TexAdjust.MinSaturation, TexAdjust.MaxSaturation)));
            target.TexMidtones = cfg.Bind(
                section, "Texture Midtones", 1f,
                new ConfigDescription(
                    "Whole-texture midtones / gamma (below 1 = darker, 1 = unchanged, above 1 = brighter).",
                    new AcceptableValueRange<float>(TexAdjust.MinMidtones, TexAdjust.MaxMidtones)));
            target.ShaderValues = cfg.Bind(
                section, "Shader Settings", string.Empty,
                "Raw skin-shader property values, set from the window's Shader settings section. Format: " +
                "name=f:0.5;name=c:r,g,b,a;name=v:x,y,z,w;name=i:3");
            target.ExactColors = cfg.Bind(
                section, "Exact Color Codes", true,
                "The skin shader rotates hue AFTER applying tint/accent/glow/shine colors. With this on, those colors " +
                "are pre-rotated so the hex code you type is what you see. Turn off to let the hue rotation shift them too.");

            // This order becomes the line order of a saved look, through LookEntries. Loading
            // matches lines by section and key, so reordering here changes only how files are
            // written.
            target.Resettable.AddRange(new ConfigEntryBase[]
            {
                target.Mode, target.Hue, target.HueColor, target.HueColorChoice,
                target.TintEnabled, target.TintColor, target.TintStrength,
                target.AccentEnabled, target.AccentColor, target.AccentAmount, target.AccentShineMatch,
                target.AccentShineColor, target.AccentFlip, target.AccentAltMask,
                target.GlowEnabled, target.GlowColor, target.GlowIntensity,
                target.ShineEnabled, target.ShineColor, target.ShineSmoothness,
                target.NeonEnabled, target.ExactColors,
                target.RegionsEnabled, target.RegionCount, target.RegionMap,
                target.TexBrightness, target.TexContrast, target.TexSaturation, target.TexMidtones,
                target.ShaderValues,
            });
            // The per-channel and per-slider arrays follow the named entries, so they also come
            // last among a target's lines in a saved look.
            target.Resettable.AddRange(target.Neon);
            target.Resettable.AddRange(target.EffectOn);
            target.Resettable.AddRange(target.EffectValue);

            // Enabled is hooked separately because it is not in Resettable, which the next loop
            // walks.
            Hook(target.Enabled);
            foreach (ConfigEntryBase entry in target.Resettable)
            {
                HookBase(entry);
            }
            return target;
        }

        /// <summary>
        /// Sender and arguments are dropped; every change becomes a plain RaiseChanged call, so
        /// subscribers learn that something changed but not what.
        /// </summary>
        private void Hook<T>(ConfigEntry<T> entry)
        {
            entry.SettingChanged += (sender, args) => RaiseChanged();
        }

        /// <summary>
        /// Turns an untyped entry back into a typed one so the generic Hook can subscribe. An entry
        /// of any type other than the five listed throws, which would stop BindTarget and with it
        /// the constructor, so a new setting type needs a case here.
        /// </summary>
        private void HookBase(ConfigEntryBase entry)
        {
            switch (entry)
            {
                case ConfigEntry<bool> boolEntry:
                    Hook(boolEntry);
                    return;
                case ConfigEntry<float> floatEntry:
                    Hook(floatEntry);
                    return;
                case ConfigEntry<int> intEntry:
                    Hook(intEntry);
                    return;
                case ConfigEntry<string> stringEntry:
                    Hook(stringEntry);
                    return;
                case ConfigEntry<HueMode> modeEntry:
                    Hook(modeEntry);
                    return;
                default:
                    throw new InvalidOperationException("Unhandled config entry type " + entry.SettingType?.ToString());
            }
        }

        /// <summary>
        /// Inside a batch only the flag is set. The handler is copied to a local before the null
        /// check and call, and an exception from a subscriber is logged rather than thrown back
        /// into the setting write that caused it.
        /// </summary>
        private void RaiseChanged()
        {
            if (changeBatch > 0)
            {
                changedInBatch = true;
                return;
            }
            Action handler = Changed;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                // Log may not be set yet, hence the null-conditional call.
                SkinRecolorPlugin.Log?.LogError(string.Format("Settings change handler failed: {0}", ex));
            }
        }

        /// <summary>
        /// The Looks folder: one plain-text file per saved look. Deliberately NOT .cfg, so BepInEx's config
        /// watcher and scanners (such as BepInEx.ConfigurationManager's settings browser) never see a look.
        /// </summary>
        public static string PresetFolder
        {
            get { return Path.Combine(Paths.ConfigPath, "SkinRecolor Looks"); }
        }

        /// <summary>Everything a look contains, flattened in profile order, so <see cref="SaveLook"/> and
        /// <see cref="LoadLook"/> can't drift apart.</summary>
        private IEnumerable<ConfigEntryBase> LookEntries()
        {
            // Order: the shared "apply to all gear" switch, then for each target its Enabled entry
            // followed by its Resettable entries. A saved look therefore starts with the General
            // section line, then the Character section's lines.
            yield return UseCharacterForAll;
            foreach (TargetConfig target in Targets)
            {
                yield return target.Enabled;
                foreach (ConfigEntryBase entry in target.Resettable)
                {
                    yield return entry;
                }
            }
        }

        /// <summary>A look name usable as a file name (at most 48 characters, no dots), or null if nothing is left.</summary>
        public static string CleanLookName(string name)
        {
            // Null, empty or all-whitespace names give null at once.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            var builder = new StringBuilder();
            char[] invalid = Path.GetInvalidFileNameChars();
            string trimmed = name.Trim();
            foreach (char c in trimmed)
            {
                // Keeps a character only if it is a valid file-name character, not a dot and not a
                // control character. For example " Red/Blue.v2 " becomes "RedBluev2", since '/' is
                // invalid on every platform and the dot is removed.
                if (Array.IndexOf(invalid, c) < 0 && c != '.' && !char.IsControl(c))
                {
                    builder.Append(c);
                }
            }
            string cleaned = builder.ToString().Trim();
            // The text is cut at 48 characters and trimmed again, because the cut can leave a
            // space at the end.
            if (cleaned.Length > 48)
            {
                cleaned = cleaned.Substring(0, 48).Trim();
            }
            // A name made only of removed characters, such as "...", ends empty and gives null,
            // which the callers report as an error.
            return cleaned.Length != 0 ? cleaned : null;
        }

        /// <summary>
        /// Does no cleaning itself; every caller here passes the result of CleanLookName.
        /// </summary>
        public static string LookPath(string name)
        {
            return Path.Combine(PresetFolder, name + PresetExtension);
        }

        /// <summary>
        /// Returns file names without their extension, sorted case-insensitively. A missing folder
        /// gives an empty list; an I/O error is logged, and whatever names were gathered before it
        /// are still sorted and returned.
        /// </summary>
        public List<string> ListLooks()
        {
            var names = new List<string>();
            try
            {
                if (!Directory.Exists(PresetFolder))
                {
                    return names;
                }
                // Every .txt file in the folder is listed, whether or not it holds a saved look.
                foreach (string file in Directory.GetFiles(PresetFolder, "*" + PresetExtension))
                {
                    names.Add(Path.GetFileNameWithoutExtension(file));
                }
            }
            catch (Exception ex)
            {
                SkinRecolorPlugin.Log?.LogWarning("Listing saved looks failed: " + ex.Message);
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>Writes the current look under this name. Returns an error message, or null on success.</summary>
        public string SaveLook(string name)
        {
            // Save, load and delete all clean the typed name the same way, so one typed name
            // always maps to one file path.
            string cleaned = CleanLookName(name);
            if (cleaned == null)
            {
                return "Type a name first.";
            }
            try
            {
                // Does nothing when the folder already exists.
                Directory.CreateDirectory(PresetFolder);
                var builder = new StringBuilder();
                // Lines end in '\n'. Each setting line is section, tab, key, tab, serialized
                // value, for example "Character", "Hue Degrees" and "90" joined by tabs.
                builder.Append(PresetHeader).Append('\n');
                foreach (ConfigEntryBase entry in LookEntries())
                {
                    builder.Append(entry.Definition.Section).Append('\t')
                        .Append(entry.Definition.Key).Append('\t')
                        .Append(entry.GetSerializedValue()).Append('\n');
                }
                // UTF-8 without a byte-order mark; an existing look with the same cleaned name is
                // overwritten.
                File.WriteAllText(LookPath(cleaned), builder.ToString(), new UTF8Encoding(false));
                return null;
            }
            catch (Exception ex)
            {
                // Failures come back as a message for the window to show, never as an exception.
                return "Couldn't save: " + ex.Message;
            }
        }

        /// <summary>
        /// Applies a saved look; settings the file doesn't mention go back to their defaults. Returns an error
        /// message, or null on success.
        /// </summary>
        public string LoadLook(string name)
        {
            string cleaned = CleanLookName(name);
            if (cleaned == null)
            {
                return "No such look.";
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(LookPath(cleaned), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                return "Couldn't read it: " + ex.Message;
            }
            // Keys are section and key joined by a tab, the same shape built below from each
            // entry's definition, compared ordinally.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in lines)
            {
                // Skips blank lines and comment lines, including the header.
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                // Splitting into at most three parts keeps any further tabs inside the value.
                // Lines with fewer than three parts are ignored, and when a key appears twice the
                // later line wins.
                string[] parts = line.Split(new[] { '\t' }, 3);
                if (parts.Length == 3)
                {
                    values[parts[0] + "\t" + parts[1]] = parts[2];
                }
            }
            // Returns before the batch opens, so a file with nothing but its header or comments
            // changes no setting at all.
            if (values.Count == 0)
            {
                return "That file has no settings in it.";
            }
            // While changeBatch is above zero, each entry's change only sets changedInBatch, so
            // the whole load produces at most one Changed.
            changeBatch++;
            try
            {
                foreach (ConfigEntryBase entry in LookEntries())
                {
                    string key = entry.Definition.Section + "\t" + entry.Definition.Key;
                    // Each entry has its own try, so one value that fails to apply is logged and
                    // the remaining entries are still applied.
                    try
                    {
                        string value;
                        if (values.TryGetValue(key, out value))
                        {
                            // The stored text is converted back to the entry's own type by
                            // BepInEx, for example "90" to a float for Hue Degrees.
                            entry.SetSerializedValue(value);
                        }
                        else
                        {
                            // Any LookEntries item the file lacks goes back to its default, so a
                            // look never keeps values left over from the previous one.
                            entry.BoxedValue = entry.DefaultValue;
                        }
                    }
                    catch (Exception ex)
                    {
                        SkinRecolorPlugin.Log?.LogWarning(
                            "Saved look '" + cleaned + "': couldn't apply " + entry.Definition.Key + " (" + ex.Message + ").");
                    }
                }
            }
            finally
            {
                // The finally closes the batch even if applying throws. With nested batches only
                // the outermost close raises Changed; the flag is cleared first so the
                // RaiseChanged call, now with changeBatch at zero, reaches the handler.
                changeBatch--;
                if (changeBatch == 0 && changedInBatch)
                {
                    changedInBatch = false;
                    RaiseChanged();
                }
            }
            return null;
        }

        /// <summary>Deletes a saved look. Returns an error message, or null on success.</summary>
        public string DeleteLook(string name)
        {
            string cleaned = CleanLookName(name);
            if (cleaned == null)
            {
                return "No such look.";
            }
            try
            {
                string path = LookPath(cleaned);
                // A look that does not exist still counts as deleted and returns null.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return null;
            }
            catch (Exception ex)
            {
                return "Couldn't delete: " + ex.Message;
            }
        }

        /// <summary>The settings that drive a slot: its own, or the character's when they apply to all gear.</summary>
        public TargetConfig SourceFor(int slot)
        {
            // Uses the slot's own settings only when the shared switch is off and the slot is in
            // range. For example, with the switch on, slot 2 gets Targets[0]; with it off, slot 2
            // gets Targets[2], and slot 7 gets Targets[0].
            if (!UseCharacterForAll.Value && slot >= 0 && slot < TargetCount)
            {
                return Targets[slot];
            }
            return Targets[CharacterSlot];
        }

        /// <summary>
        /// Builds one TargetColor and one SlotFx per slot from SourceFor, so with the shared switch
        /// on all four slots receive copies of the character's values.
        /// </summary>
        public ColorProfile BuildLocalProfile()
        {
            var profile = new ColorProfile();
            for (int slot = 0; slot < TargetCount; slot++)
            {
                TargetConfig source = SourceFor(slot);
                bool enabled = source.Enabled.Value;
                // In Color mode the stored Hue Degrees is not used: HueDegrees is 0 and the hue
                // comes from Hue Color elsewhere.
                bool colorMode = source.Mode.Value == HueMode.Color;
                // Tint is copied without checking enabled because TargetColor carries Enabled
                // itself; in SlotFx below, each on/off flag is ANDed with enabled.
                profile.Targets[slot] = new TargetColor
                {
                    Enabled = enabled,
                    Override = source.Mode.Value == HueMode.Override,
                    HueDegrees = colorMode ? 0f : Mathf.Clamp(source.Hue.Value, 0f, 360f),
                    Tint = source.TintEnabled.Value,
                    TintColor = source.ParsedTint,
                    TintStrength = Mathf.Clamp01(source.TintStrength.Value),
                };
                // Hex codes that fail to parse fall back to red for the accent and to white for
                // the accent shine, glow and shine colors.
                var fx = new SlotFx
                {
                    ExactColors = source.ExactColors.Value,
                    Accent = enabled && source.AccentEnabled.Value,
                    AccentColor = ColorUtil.ParseHex(source.AccentColor.Value, Color.red),
                    AccentShineMatch = source.AccentShineMatch.Value,
                    AccentShine = ColorUtil.ParseHex(source.AccentShineColor.Value, Color.white),
                    AccentAmount = Mathf.Clamp01(source.AccentAmount.Value),
                    AccentFlip = source.AccentFlip.Value,
                    AccentAltMask = source.AccentAltMask.Value,
                    Glow = enabled && source.GlowEnabled.Value,
                    GlowColor = ColorUtil.ParseHex(source.GlowColor.Value, Color.white),
                    GlowIntensity = Mathf.Clamp(source.GlowIntensity.Value, 0f, 20f),
                    Shine = enabled && source.ShineEnabled.Value,
                    ShineColor = ColorUtil.ParseHex(source.ShineColor.Value, Color.white),
                    Smoothness = Mathf.Clamp01(source.ShineSmoothness.Value),
                    Neon = enabled && source.NeonEnabled.Value,
                };
                for (int channel = 0; channel < Effects.NeonNames.Length; channel++)
                {
                    fx.NeonValues[channel] = Mathf.Clamp01(source.Neon[channel].Value);
                }
                fx.Palette = enabled && source.RegionsEnabled.Value;
                // Clamped again to the region limits even though the config entry already has that
                // range.
                fx.PaletteRegions = Mathf.Clamp(source.RegionCount.Value, PaletteMath.MinRegions, PaletteMath.MaxRegions);
                // The region map is parsed even when regions are off, so the entries are ready as
                // soon as Palette turns on.
                fx.PaletteEntries = PaletteMath.ToEntries(PaletteMath.Parse(source.RegionMap.Value));
                // Whole-texture adjustments only apply together with texture regions; otherwise
                // TexAdjust.None is used.
                fx.Adjust = fx.Palette ? source.Adjust : TexAdjust.None;
                // A disabled slot gets ShaderSettings.None and its stored text is not parsed.
                fx.ShaderValues = enabled ? ShaderSettings.Parse(source.ShaderValues.Value).ToArray() : ShaderSettings.None;
                for (int index = 0; index < Effects.Sliders.Length; index++)
                {
                    // Only the on flags depend on enabled; the amounts are always copied, clamped
                    // to 0 to 1.
                    fx.EffectOn[index] = enabled && source.EffectOn[index].Value;
                    fx.EffectValue[index] = Mathf.Clamp01(source.EffectValue[index].Value);
                }
                profile.Fx[slot] = fx;
            }
            return profile;
        }
    }
}
