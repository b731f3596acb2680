/*
 * Holds one player's recolor settings per slot and turns them into bytes and back for sharing.
 * Each slot has a TargetColor for hue and tint, an optional SlotFx for every other effect, and an
 * optional SpoofPair list that maps a rolled hue to an exact one. ToBytes writes a version byte,
 * one deduplicated table of shader values, then each slot in order. TryFromBytes reads the same
 * sequence with its own Reader, clamps what it reads, and refuses the whole message on any bad
 * field or leftover byte. Both ends must agree on the slot count and on the lengths of the Effects
 * lists, since neither is written.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using UnityEngine;

namespace SkinRecolor
{
    /// <summary>
    /// Hue and tint of one target slot, as resolved from the settings (or received from another player).
    /// </summary>
    internal struct TargetColor
    {
        public bool Enabled;
        public bool Override;
        /// <summary>
        /// In degrees. Decoded values are clamped to 0..360, and FinalHue divides by 360 to get
        /// turns.
        /// </summary>
        public float HueDegrees;
        public bool Tint;
        public Color TintColor;
        /// <summary>
        /// Decoded values are clamped to 0..1. Zero leaves the tint inactive even when Tint is set.
        /// </summary>
        public float TintStrength;

        /// <summary>Override always changes the hue (even at 0°); a shift only when it isn't a whole turn.</summary>
        public bool ChangesHue
        {
            // DeltaAngle folds the angle into -180..180, so 360° gives 0 and counts as no shift
            // unless Override is set. A shift must exceed 0.005° to count.
            get { return Enabled && (Override || Mathf.Abs(Mathf.DeltaAngle(0f, HueDegrees)) > 0.005f); }
        }

        public bool TintActive
        {
            get { return Enabled && Tint && TintStrength > 0f; }
        }

        public bool IsActive
        {
            get { return ChangesHue || TintActive; }
        }

        /// <summary>The hue (in turns) a renderer whose game hue is <paramref name="gameHue"/> ends up with, as the engine applies it.</summary>
        public float FinalHue(float gameHue)
        {
            // Without a hue change, the game hue passes through untouched.
            if (!ChangesHue) return gameHue;
            float turns = HueDegrees / 360f;
            // Repeat keeps the result in 0..1. With a game hue of 0.9 and 72°, turns is 0.2: a
            // shift gives 1.1, wrapped to 0.1, while Override gives 0.2 whatever the game hue is.
            return Mathf.Repeat(Override ? turns : gameHue + turns, 1f);
        }
    }

    /// <summary>
    /// Everything of one slot beside hue and tint: accent, glow, shine, neon, effect sliders, texture regions and
    /// shader values. Treated as immutable once built: a change makes a new one (texture results are cached per
    /// instance).
    /// </summary>
    internal sealed class SlotFx
    {
        public bool ExactColors;
        public bool Accent;
        public Color AccentColor;
        public bool AccentShineMatch;
        public Color AccentShine;
        public float AccentAmount;
        public bool AccentFlip;
        public bool AccentAltMask;
        public bool Glow;
        public Color GlowColor;
        public float GlowIntensity;
        public bool Shine;
        public Color ShineColor;
        public float Smoothness;
        public bool Neon;
        /// <summary>
        /// Sized by the Effects lists. The MemberwiseClone in WithPaletteEntries shares these
        /// arrays between copies, so they are not written to once the SlotFx is built.
        /// </summary>
        public readonly float[] NeonValues = new float[Effects.NeonNames.Length];
        public readonly bool[] EffectOn = new bool[Effects.Sliders.Length];
        public readonly float[] EffectValue = new float[Effects.Sliders.Length];
        public bool Palette;
        public int PaletteRegions = PaletteMath.DefaultRegions;
        /// <summary>
        /// Starts as the shared empty values; decoding keeps these defaults for entries and shader
        /// values when none were sent.
        /// </summary>
        public PaletteEntry[] PaletteEntries = PaletteMath.NoEntries;
        public TexAdjust Adjust = TexAdjust.None;
        public ShaderValue[] ShaderValues = ShaderSettings.None;

        public bool TextureActive
        {
            // Palette alone isn't enough: it also needs at least one entry or an adjustment that
            // isn't None.
            get { return Palette && (PaletteEntries.Length > 0 || !Adjust.IsNone); }
        }

        /// <summary>Anything to write into the per-material blocks.</summary>
        public bool AnyOn
        {
            // Only switches count. Slider values without their EffectOn flag, neon values without
            // Neon, and ExactColors on its own leave this false.
            get { return Accent || Glow || Shine || Neon || Array.IndexOf(EffectOn, true) >= 0 || TextureActive || ShaderValues.Length > 0; }
        }

        /// <summary>A copy with other palette entries (this one when they are the same).</summary>
        public SlotFx WithPaletteEntries(PaletteEntry[] entries)
        {
            // Null is treated as no entries. When the list matches by SameEntries, this same
            // instance comes back. Otherwise a shallow copy shares every array except the new
            // entries.
            entries = entries ?? PaletteMath.NoEntries;
            if (SameEntries(entries, PaletteEntries)) return this;
            var copy = (SlotFx)MemberwiseClone();
            copy.PaletteEntries = entries;
            return copy;
        }

        internal static bool SameEntries(PaletteEntry[] a, PaletteEntry[] b)
        {
            // Order matters: the same entries in a different order compare unequal.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i].Scope != b[i].Scope || !SameRgb(a[i].Source, b[i].Source) || !SameRgb(a[i].Target, b[i].Target))
                    return false;
            }
            return true;
        }

        private static bool SameRgb(Color32 a, Color32 b)
        {
            // Despite the name, alpha is compared too; decoded colors always carry alpha 255.
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }

        public bool SameAs(SlotFx o)
        {
            // o must not be null. Floats are compared with ==, colors with Unity's Color equality,
            // and palette entries and shader values element by element in order.
            return ExactColors == o.ExactColors && Accent == o.Accent && AccentColor == o.AccentColor &&
                   AccentShineMatch == o.AccentShineMatch && AccentShine == o.AccentShine && AccentAmount == o.AccentAmount &&
                   AccentFlip == o.AccentFlip && AccentAltMask == o.AccentAltMask && Glow == o.Glow &&
                   GlowColor == o.GlowColor && GlowIntensity == o.GlowIntensity && Shine == o.Shine &&
                   ShineColor == o.ShineColor && Smoothness == o.Smoothness && Neon == o.Neon &&
                   SameFloats(NeonValues, o.NeonValues) && SameFloats(EffectValue, o.EffectValue) &&
                   SameFlags(EffectOn, o.EffectOn) &&
                   Palette == o.Palette && PaletteRegions == o.PaletteRegions && SameEntries(PaletteEntries, o.PaletteEntries) &&
                   Adjust.Same(o.Adjust) && ShaderSettings.SameList(ShaderValues, o.ShaderValues);
        }

        private static bool SameFloats(float[] a, float[] b)
        {
            if (a.Length != b.Length) return false;
            // Exact comparison, so a NaN element never matches; decoded values can't be NaN
            // because Reader refuses them.
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static bool SameFlags(bool[] a, bool[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// The colors of one player: a <see cref="TargetColor"/>, a <see cref="SlotFx"/> and the vanilla-hue pairs of each
    /// slot (0 = Character, 1 = Weapon 1, 2 = Weapon 2, 3 = Other Gear). What gets shared, as <see cref="ToBytes"/>.
    /// </summary>
    internal sealed class ColorProfile
    {
        /// <summary>Wire format version; any other is refused.</summary>
        private const byte FormatVersion = 6;
        /// <summary>The most <see cref="ToBytes"/> can produce: what fits one sync message.</summary>
        public const int MaxBytes = 5919;
        /// <summary>
        /// Pairs beyond this are cut when writing, and a message claiming more is refused when
        /// reading.
        /// </summary>
        private const int MaxPairs = 8;

        /// <summary>Nothing active. Shared: never changed (change a <see cref="CloneTargets"/> copy).</summary>
        public static readonly ColorProfile Empty = new ColorProfile();

        /// <summary>
        /// All three arrays have one element per slot. A null SlotFx or a null pair list means the
        /// slot has none.
        /// </summary>
        public TargetColor[] Targets = new TargetColor[Settings.TargetCount];
        public SlotFx[] Fx = new SlotFx[Settings.TargetCount];
        public SpoofPair[][] Pairs = new SpoofPair[Settings.TargetCount][];

        /// <summary>Time.unscaledTime when it was received (0 for the local one); the newest source wins.</summary>
        public float ReceivedAt;

        public static int ClampSlot(int slot)
        {
            // Out-of-range slots snap to the nearest end: -1 becomes 0, and anything past the end
            // becomes the last slot.
            return Mathf.Clamp(slot, 0, Settings.TargetCount - 1);
        }

        public TargetColor Get(int slot)
        {
            // An out-of-range slot reads as a default TargetColor, which is disabled and therefore
            // inactive.
            return slot >= 0 && slot < Targets.Length ? Targets[slot] : default(TargetColor);
        }

        public SlotFx GetFx(int slot)
        {
            return slot >= 0 && slot < Fx.Length ? Fx[slot] : null;
        }

        public bool HasPairs(int slot)
        {
            // Null and empty pair lists both count as having no pairs.
            return slot >= 0 && slot < Pairs.Length && Pairs[slot] != null && Pairs[slot].Length > 0;
        }

        /// <summary>The exact hue behind a vanilla roll: the pair whose Rolled hue the renderer shows.</summary>
        public bool TryMapSpoof(int slot, float baseHue, out float mapped)
        {
            mapped = baseHue;
            if (!HasPairs(slot)) return false;
            // Only a pair whose Rolled hue lies within 1e-4 turns of baseHue counts. Each
            // closer-or-equal pair replaces the previous match, so on a tie the later pair wins.
            float best = 1e-4f;
            bool found = false;
            foreach (SpoofPair pair in Pairs[slot])
            {
                float d = VanillaHue.TurnDistance(baseHue, pair.Rolled);
                if (d <= best)
                {
                    best = d;
                    mapped = pair.Exact;
                    found = true;
                }
            }
            // When no pair is close enough, mapped stays baseHue and the result is false.
            return found;
        }

        public bool AnyActive
        {
            get
            {
                for (int s = 0; s < Targets.Length; s++)
                {
                    SlotFx fx = GetFx(s);
                    // Returns true as soon as one slot has an active hue or tint, or any SlotFx
                    // switch on.
                    if (Get(s).IsActive || (fx != null && fx.AnyOn)) return true;
                }
                return false;
            }
        }

        /// <summary>A copy with its own arrays (the SlotFx and pairs themselves are shared: they don't change).</summary>
        public ColorProfile CloneTargets()
        {
            // Writing a slot of the copy leaves this instance's arrays untouched.
            return new ColorProfile
            {
                Targets = (TargetColor[])Targets.Clone(),
                Fx = (SlotFx[])Fx.Clone(),
                Pairs = (SpoofPair[][])Pairs.Clone(),
                ReceivedAt = ReceivedAt,
            };
        }

        public bool SameAs(ColorProfile other)
        {
            if (other == null) return false;
            // Slots are walked up to Settings.TargetCount through Get, GetFx and bounds checks, so
            // a shorter array compares as if it held default values.
            for (int s = 0; s < Settings.TargetCount; s++)
            {
                TargetColor a = Get(s), b = other.Get(s);
                // Every field is compared exactly, HueDegrees included, so 0° and 360° count as
                // different even though both leave the hue alone.
                if (a.Enabled != b.Enabled || a.Override != b.Override || a.HueDegrees != b.HueDegrees || a.Tint != b.Tint ||
                    a.TintColor != b.TintColor || a.TintStrength != b.TintStrength)
                    return false;
                SlotFx x = GetFx(s), y = other.GetFx(s);
                if ((x == null) != (y == null) || (x != null && !x.SameAs(y))) return false;
                if (!SamePairs(s < Pairs.Length ? Pairs[s] : null, s < other.Pairs.Length ? other.Pairs[s] : null)) return false;
            }
            return true;
        }

        private static bool SamePairs(SpoofPair[] a, SpoofPair[] b)
        {
            // A null list and an empty one compare equal.
            int ca = a == null ? 0 : a.Length, cb = b == null ? 0 : b.Length;
            if (ca != cb) return false;
            for (int i = 0; i < ca; i++)
                if (a[i].Rolled != b[i].Rolled || a[i].Exact != b[i].Exact) return false;
            return true;
        }

        // --- wire format -------------------------------------------------------------
        // version; the shared table of shader values (count, then hash, kind, part, 1 or 4 floats each); then per slot:
        // flags, hue, tint color, tint strength; the slot's effects when it has them (flags, colors as RGB bytes,
        // floats, palette entries, a bitmask of its table values); its pairs. Name and PartName aren't sent:
        // receivers match shader values by hash and part key.

        public byte[] ToBytes()
        {
            var w = new Writer();
            w.Byte(FormatVersion);

            // Each distinct value goes into the table once, matched by ShaderSettings.Same, in
            // slot order. Once the table holds MaxWireTotal values, the rest are dropped and get
            // no bit in any slot's mask.
            var table = new List<ShaderValue>();
            for (int s = 0; s < Settings.TargetCount; s++)
            {
                SlotFx fx = GetFx(s);
                if (fx == null) continue;
                foreach (ShaderValue v in fx.ShaderValues)
                    if (IndexIn(table, v) < 0 && table.Count < ShaderSettings.MaxWireTotal) table.Add(v);
            }
            // The count is written as one byte; the reader refuses any count above MaxWireTotal.
            w.Byte(table.Count);
            foreach (ShaderValue v in table)
            {
                w.UInt(v.Hash);
                w.Byte((int)v.Kind);
                w.UInt(v.Part);
                w.Float(v.X);
                // Values whose FloatCount is 4 also write Y, Z and W. The reader works out the
                // same count from the kind.
                if (v.FloatCount == 4) { w.Float(v.Y); w.Float(v.Z); w.Float(v.W); }
            }

            for (int s = 0; s < Settings.TargetCount; s++)
            {
                TargetColor t = Get(s);
                SlotFx fx = GetFx(s);
                // Bit 8 tells the reader whether a SlotFx block follows the four fixed fields.
                w.Byte((t.Enabled ? 1 : 0) | (t.Override ? 2 : 0) | (t.Tint ? 4 : 0) | (fx != null ? 8 : 0));
                w.Float(t.HueDegrees);
                // Only RGB goes out; alpha is dropped and read back as 255.
                w.Rgb(t.TintColor);
                w.Float(t.TintStrength);
                if (fx != null) WriteFx(w, fx, table);
                SpoofPair[] pairs = s < Pairs.Length ? Pairs[s] : null;
                // Pairs past MaxPairs are not sent.
                int count = pairs == null ? 0 : Math.Min(pairs.Length, MaxPairs);
                w.Byte(count);
                for (int i = 0; i < count; i++) { w.Float(pairs[i].Rolled); w.Float(pairs[i].Exact); }
            }
            return w.ToArray();
        }

        private static void WriteFx(Writer w, SlotFx fx, List<ShaderValue> table)
        {
            // Eight switches fill this byte exactly, so Palette goes in a byte of its own.
            w.Byte((fx.ExactColors ? 1 : 0) | (fx.Accent ? 2 : 0) | (fx.AccentShineMatch ? 4 : 0) | (fx.AccentFlip ? 8 : 0) |
                   (fx.AccentAltMask ? 16 : 0) | (fx.Glow ? 32 : 0) | (fx.Shine ? 64 : 0) | (fx.Neon ? 128 : 0));
            w.Byte(fx.Palette ? 1 : 0);
            w.Rgb(fx.AccentColor);
            w.Rgb(fx.AccentShine);
            w.Float(fx.AccentAmount);
            w.Rgb(fx.GlowColor);
            w.Float(fx.GlowIntensity);
            w.Rgb(fx.ShineColor);
            w.Float(fx.Smoothness);
            // No counts are written for the neon and slider arrays. The reader uses its own
            // Effects lengths, so both ends must have the same lists.
            foreach (float v in fx.NeonValues) w.Float(v);
            int on = 0;
            // Bit i stands for slider i. The UShort holds up to 16 sliders, and Effects defines
            // eleven.
            for (int i = 0; i < fx.EffectOn.Length; i++) if (fx.EffectOn[i]) on |= 1 << i;
            w.UShort(on);
            foreach (float v in fx.EffectValue) w.Float(v);
            w.Byte(fx.PaletteRegions);
            w.Float(fx.Adjust.Brightness);
            w.Float(fx.Adjust.Contrast);
            w.Float(fx.Adjust.Saturation);
            w.Float(fx.Adjust.Midtones);
            // Entries past MaxWireEntries are not sent; the reader refuses a larger count.
            int entries = Math.Min(fx.PaletteEntries.Length, PaletteMath.MaxWireEntries);
            w.Byte(entries);
            for (int i = 0; i < entries; i++)
            {
                w.UInt(fx.PaletteEntries[i].Scope);
                w.Rgb(fx.PaletteEntries[i].Source);
                w.Rgb(fx.PaletteEntries[i].Target);
            }
            // One bit per table position, rounded up to whole bytes, so the mask always has this
            // fixed length. A value at table index 10 sets bit 2 of byte 1.
            var mask = new byte[(ShaderSettings.MaxWireTotal + 7) / 8];
            foreach (ShaderValue v in fx.ShaderValues)
            {
                int at = IndexIn(table, v);
                if (at >= 0) mask[at >> 3] |= (byte)(1 << (at & 7));
            }
            foreach (byte b in mask) w.Byte(b);
        }

        private static int IndexIn(List<ShaderValue> table, ShaderValue v)
        {
            // A linear search using ShaderSettings.Same, the same test that built the table, so
            // every value that went into the table is found again.
            for (int i = 0; i < table.Count; i++) if (ShaderSettings.Same(table[i], v)) return i;
            return -1;
        }

        /// <summary>Decodes <see cref="ToBytes"/>; false for anything truncated, oversized or malformed. Never throws.</summary>
        public static bool TryFromBytes(byte[] data, out ColorProfile profile)
        {
            profile = null;
            // Size limits are checked before any parsing.
            if (data == null || data.Length == 0 || data.Length > MaxBytes) return false;
            try
            {
                var r = new Reader(data);
                if (r.Byte() != FormatVersion) return false;
                int tableCount = r.Byte();
                if (tableCount > ShaderSettings.MaxWireTotal) return false;
                var table = new ShaderValue[tableCount];
                for (int i = 0; i < tableCount; i++)
                {
                    var v = new ShaderValue { Hash = r.UInt() };
                    int kind = r.Byte();
                    // Kind numbers above ShaderValueKind.Int are refused.
                    if (kind > (int)ShaderValueKind.Int) return false;
                    v.Kind = (ShaderValueKind)kind;
                    v.Part = r.UInt();
                    v.X = r.Float();
                    // Kind is set before this line, so FloatCount gives the same float count the
                    // writer used.
                    if (v.FloatCount == 4) { v.Y = r.Float(); v.Z = r.Float(); v.W = r.Float(); }
                    // Each table value passes through ShaderSettings.Sanitize before any slot
                    // refers to it.
                    table[i] = ShaderSettings.Sanitize(v);
                }

                var p = new ColorProfile();
                for (int s = 0; s < Settings.TargetCount; s++)
                {
                    int flags = r.Byte();
                    // Initializers run in order, so the hue float, the tint RGB and the tint
                    // strength are read in the sequence ToBytes writes them.
                    p.Targets[s] = new TargetColor
                    {
                        Enabled = (flags & 1) != 0,
                        Override = (flags & 2) != 0,
                        HueDegrees = Mathf.Clamp(r.Float(), 0f, 360f),
                        Tint = (flags & 4) != 0,
                        TintColor = r.Rgb(),
                        TintStrength = Mathf.Clamp01(r.Float()),
                    };
                    if ((flags & 8) != 0) p.Fx[s] = ReadFx(ref r, table);
                    int pairs = r.Byte();
                    // Pair floats aren't clamped; Reader has already refused non-finite ones.
                    if (pairs > MaxPairs) return false;
                    if (pairs > 0)
                    {
                        p.Pairs[s] = new SpoofPair[pairs];
                        for (int i = 0; i < pairs; i++) p.Pairs[s][i] = new SpoofPair { Rolled = r.Float(), Exact = r.Float() };
                    }
                }
                // Any failed read, refused value or leftover byte rejects the whole message.
                // profile stays null unless every check passes.
                if (!r.Ok || !r.AtEnd) return false;
                profile = p;
                return true;
            }
            catch (Exception)
            {
                // Anything thrown while decoding also becomes false, so the method never throws.
                return false;
            }
        }

        /// <summary>
        /// Takes the Reader by ref because Reader is a struct. A copy would not advance the
        /// caller's position or carry a failure back.
        /// </summary>
        private static SlotFx ReadFx(ref Reader r, ShaderValue[] table)
        {
            int flags = r.Byte();
            // The field order in this initializer matches WriteFx: flag byte, palette byte, accent
            // color, accent shine, amount, glow color, intensity (clamped to 0..20), shine color
            // and smoothness.
            var fx = new SlotFx
            {
                ExactColors = (flags & 1) != 0,
                Accent = (flags & 2) != 0,
                AccentShineMatch = (flags & 4) != 0,
                AccentFlip = (flags & 8) != 0,
                AccentAltMask = (flags & 16) != 0,
                Glow = (flags & 32) != 0,
                Shine = (flags & 64) != 0,
                Neon = (flags & 128) != 0,
                Palette = (r.Byte() & 1) != 0,
                AccentColor = r.Rgb(),
                AccentShine = r.Rgb(),
                AccentAmount = Mathf.Clamp01(r.Float()),
                GlowColor = r.Rgb(),
                GlowIntensity = Mathf.Clamp(r.Float(), 0f, 20f),
                ShineColor = r.Rgb(),
                Smoothness = Mathf.Clamp01(r.Float()),
            };
            for (int i = 0; i < fx.NeonValues.Length; i++) fx.NeonValues[i] = Mathf.Clamp01(r.Float());
            int on = r.UShort();
            for (int i = 0; i < fx.EffectOn.Length; i++) fx.EffectOn[i] = (on & (1 << i)) != 0;
            for (int i = 0; i < fx.EffectValue.Length; i++) fx.EffectValue[i] = Mathf.Clamp01(r.Float());
            // Region counts outside PaletteMath's bounds are clamped, not refused.
            fx.PaletteRegions = Mathf.Clamp(r.Byte(), PaletteMath.MinRegions, PaletteMath.MaxRegions);
            // Arguments are evaluated left to right, so the four floats are read in the order
            // WriteFx wrote them.
            fx.Adjust = TexAdjust.Make(r.Float(), r.Float(), r.Float(), r.Float());
            int entries = r.Byte();
            // Fail marks the reader, but reading carries on. Every later read then returns zero,
            // and TryFromBytes rejects the message at its final check.
            if (entries > PaletteMath.MaxWireEntries) r.Fail();
            else if (entries > 0)
            {
                fx.PaletteEntries = new PaletteEntry[entries];
                for (int i = 0; i < entries; i++)
                    fx.PaletteEntries[i] = new PaletteEntry { Scope = r.UInt(), Source = r.Rgb(), Target = r.Rgb() };
            }
            var values = new List<ShaderValue>();
            // Reads the whole fixed-length mask. A set bit that points past the received table
            // fails the read.
            for (int b = 0; b < (ShaderSettings.MaxWireTotal + 7) / 8; b++)
            {
                int bits = r.Byte();
                for (int i = 0; i < 8; i++)
                {
                    if ((bits & (1 << i)) == 0) continue;
                    int at = b * 8 + i;
                    if (at >= table.Length) r.Fail();
                    else values.Add(table[at]);
                }
            }
            // When no bits are set, the ShaderValues default stays in place.
            if (values.Count > 0) fx.ShaderValues = values.ToArray();
            return fx;
        }

        /// <summary>
        /// Builds the message in a growing list. Every multi-byte value is written little-endian
        /// whatever the machine.
        /// </summary>
        private sealed class Writer
        {
            private readonly List<byte> bytes = new List<byte>(256);
            /// <summary>
            /// Reused for every number; AddRange copies its bytes out before the next write
            /// overwrites them.
            /// </summary>
            private readonly byte[] scratch = new byte[4];

            public void Byte(int v) => bytes.Add((byte)v);
            /// <summary>
            /// Only the first two scratch bytes are appended.
            /// </summary>
            public void UShort(int v) { BinaryPrimitives.WriteUInt16LittleEndian(scratch, (ushort)v); bytes.AddRange(new ArraySegment<byte>(scratch, 0, 2)); }
            public void UInt(uint v) { BinaryPrimitives.WriteUInt32LittleEndian(scratch, v); bytes.AddRange(scratch); }
            public void Float(float v) { BinaryPrimitives.WriteSingleLittleEndian(scratch, v); bytes.AddRange(scratch); }
            public void Rgb(Color32 c) { bytes.Add(c.r); bytes.Add(c.g); bytes.Add(c.b); }
            public byte[] ToArray() => bytes.ToArray();
        }

        // Reads past the end or a non-finite float turn Ok false (and read zeros), so a caller checks once.
        private struct Reader
        {
            private readonly byte[] data;
            private int at;
            /// <summary>
            /// Once false, it stays false: Take refuses every later read.
            /// </summary>
            public bool Ok;

            public Reader(byte[] data)
            {
                this.data = data;
                at = 0;
                Ok = true;
            }

            /// <summary>
            /// Checked after the last field, so trailing bytes make the message invalid.
            /// </summary>
            public bool AtEnd => at == data.Length;

            public void Fail() => Ok = false;

            private bool Take(int n)
            {
                // Checks the bound before advancing, so a failed read leaves the position where it
                // was.
                if (!Ok || at + n > data.Length) { Ok = false; return false; }
                at += n;
                return true;
            }

            /// <summary>
            /// Each read takes its bytes from just behind the position Take has advanced to, or
            /// returns zero on failure.
            /// </summary>
            public int Byte() => Take(1) ? data[at - 1] : 0;
            public int UShort() => Take(2) ? BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(data, at - 2, 2)) : 0;
            public uint UInt() => Take(4) ? BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(data, at - 4, 4)) : 0u;

            public float Float()
            {
                float v = Take(4) ? BinaryPrimitives.ReadSingleLittleEndian(new ReadOnlySpan<byte>(data, at - 4, 4)) : 0f;
                // NaN and infinity fail the read, so the clamps applied later only see finite
                // numbers.
                if (float.IsNaN(v) || float.IsInfinity(v)) { Ok = false; return 0f; }
                return v;
            }

            /// <summary>
            /// On the way in, alpha is always 255, whether the read failed or not.
            /// </summary>
            public Color32 Rgb() => Take(3) ? new Color32(data[at - 3], data[at - 2], data[at - 1], 255) : new Color32(0, 0, 0, 255);
        }
    }
}
