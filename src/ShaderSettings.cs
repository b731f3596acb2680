/*
 * Reads and writes the config and wire text for shader overrides, items like
 * "Name@part=kind:floats" joined by ';', turning them into lists of ShaderValue and back. Parse
 * and Format are the two ends; Find, Set and Remove edit a list so that it holds at most one entry
 * per name and part key, and Sanitize clamps every value that goes in. A part is keyed by PartKey,
 * the hash of its cleaned name, while 0 means global. Text from the older numeric '@n' form is
 * read directly by Parse, or rewritten into named parts by MigrateLegacyParts before it is saved
 * again.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;

namespace SkinRecolor
{
    internal static class ShaderSettings
    {
        // --- limits -----------------------------------------------------------------
        public const int MaxConfig      = 512;
        /// <summary>
        /// Used here as the most characters a cleaned part name keeps.
        /// </summary>
        public const int MaxWireTotal   = 96;
        public const int MaxWireV5      = 24;
        public const int MaxValueWireSize = 25;
        public const int MaxPart        = 32;     // legacy numeric-suffix guard
        /// <summary>
        /// Clean clamps every component to ±MaxMagnitude, so 12345 is stored as 10000.
        /// </summary>
        public const float MaxMagnitude = 10000f;

        // --- keys -------------------------------------------------------------------------
        public static uint PartKey(string partName)
        {
            // HashName never returns 0, so a named part can never get the global key 0, which null
            // or empty names receive.
            return string.IsNullOrEmpty(partName) ? 0u : HashName("part:" + partName);
        }

        // partName must be wire-safe (see CleanPartName).
        public static string CleanPartName(string name)
        {
            // Removes the wire separators ';', '=' and '@' and all control characters, trims the
            // result and cuts it to 96 characters; a name with nothing left becomes null, which
            // callers treat as a part to drop.
            if (string.IsNullOrWhiteSpace(name)) return null;
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (c == ';' || c == '=' || c == '@') continue;
                if (char.IsControl(c)) continue;
                sb.Append(c);
            }
            string s = sb.ToString().Trim();
            if (s.Length > MaxWireTotal) s = s.Substring(0, MaxWireTotal);
            return s.Length == 0 ? null : s;
        }

        public static string PartNameOf(string role, int materialIndex)
        {
            // The index is zero-based in and one-based out: ("tp0", 2) gives "tp0#3", and a null
            // role gives "?#3".
            return CleanPartName((role ?? "?") + "#" + (materialIndex + 1).ToString(CultureInfo.InvariantCulture));
        }

        public static bool SameList(ShaderValue[] a, ShaderValue[] b)
        {
            // Same reference, including both null, counts as equal; otherwise order matters, and
            // entries are compared with Same.
            if (a == b) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (!Same(a[i], b[i])) return false;
            return true;
        }

        public static uint HashName(string name)   // 32-bit FNV-1a
        {
            // Null, empty and a hash that works out to 0 all give 1, keeping 0 free as the "no
            // part" key used by PartKey.
            if (string.IsNullOrEmpty(name)) return 1u;
            unchecked
            {
                uint h = 2166136261u;
                // Each UTF-16 char is XORed in whole rather than byte by byte, so the result
                // matches byte-wise FNV-1a only for ASCII names.
                for (int i = 0; i < name.Length; i++) { h ^= name[i]; h *= 16777619u; }
                return h == 0 ? 1u : h;
            }
        }

        public static bool ValidName(string name)
        {
            // Names must be 1 to 128 characters and free of whitespace and of the separators ';',
            // '=', ':' and ',' that the text format relies on.
            if (string.IsNullOrEmpty(name) || name.Length > 128) return false;
            foreach (char c in name)
                if (c == ';' || c == '=' || c == ':' || c == ',' || char.IsWhiteSpace(c))
                    return false;
            return true;
        }

        // --- parse / format ---------------------------------------------------------
        // Syntax "Name@part=kind:floats" where kind is f/c/v/i ; '@part' optional and
        // when omitted the value is global.
        public static List<ShaderValue> Parse(string text)
        {
            var list = new List<ShaderValue>();
            // Null, empty or whitespace text gives an empty list, never null.
            if (string.IsNullOrWhiteSpace(text)) return list;
            foreach (string item in text.Split(';'))
            {
                string raw = item.Trim();
                int eq = raw.IndexOf('=');
                // Requires a name before '=', a one-letter kind right after it and ':' after that.
                // In "_Color=c:1,0,0,1" eq is 6, raw[7] is 'c' and raw[8] is ':'. Malformed items
                // are skipped silently.
                if (eq <= 0 || eq + 2 >= raw.Length || raw[eq + 2] != ':') continue;
                string name = raw.Substring(0, eq).Trim();
                string partName = null;
                int at = name.IndexOf('@');
                // Only an '@' after the first character starts a part spec.
                if (at > 0)
                {
                    string spec = name.Substring(at + 1).Trim();
                    name = name.Substring(0, at);
                    int legacyN;
                    if (int.TryParse(spec, NumberStyles.Integer, CultureInfo.InvariantCulture, out legacyN))
                    {
                        // A legacy "@3" becomes the part "tp0#3"; "@0" or "@33" drops the whole
                        // entry.
                        if (legacyN < 1 || legacyN > MaxPart) continue;
                        partName = PartNameOf("tp0", legacyN - 1);   // v2: numeric ordinal
                    }
                    else
                    {
                        partName = CleanPartName(spec);              // v3+: stable name
                        if (partName == null) continue;
                    }
                }
                if (!ValidName(name)) continue;
                ShaderValueKind kind;
                switch (raw[eq + 1])
                {
                    case 'f': kind = ShaderValueKind.Float; break;
                    case 'c': kind = ShaderValueKind.Color; break;
                    case 'v': kind = ShaderValueKind.Vector; break;
                    case 'i': kind = ShaderValueKind.Int; break;
                    default: continue;
                }
                // FloatCount decides how many comma fields must parse. Fewer fields drop the
                // entry, and fields beyond that count are ignored.
                string[] parts = raw.Substring(eq + 3).Split(',');
                var v = new ShaderValue { Name = name, Hash = HashName(name), Kind = kind, Part = PartKey(partName), PartName = partName };
                int n = v.FloatCount;
                if (parts.Length < n) continue;
                // Components that are not parsed stay 0.
                float[] f = new float[4];
                bool ok = true;
                for (int i = 0; i < n && ok; i++)
                    ok = float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f[i]);
                if (!ok) continue;
                v.X = f[0]; v.Y = f[1]; v.Z = f[2]; v.W = f[3];
                v = Sanitize(v);
                int existing = Find(list, name, v.Part);
                // A repeated name and part replaces the earlier value at the earlier position.
                // Once 512 entries exist, new keys are dropped, but replacements still apply.
                if (existing >= 0) list[existing] = v;           // last one wins
                else if (list.Count < MaxConfig) list.Add(v);
            }
            return list;
        }

        // Does this wire/config text use the v2 '@n' numeric suffix anywhere?
        public static bool HasLegacyParts(string text)
        {
            // A quick exit when there is no '@'. The number is not range-checked here, so
            // "A@0=f:1" still counts as legacy.
            if (string.IsNullOrEmpty(text) || text.IndexOf('@') < 0) return false;
            foreach (string raw in text.Split(';'))
            {
                string head; int n; string rest;
                if (LegacyNumber(raw, out head, out n, out rest)) return true;
            }
            return false;
        }

        // v2->v3: rewrite 'Name@n=...' to 'Name@tp0#n=...'; an n equal to the index
        // at the end of faceLightPart maps to faceLightPart instead.
        public static string MigrateLegacyParts(string text, string faceLightPart)
        {
            // Text with no legacy item comes back unchanged.
            if (!HasLegacyParts(text)) return text;
            int faceIndex = -1;
            if (!string.IsNullOrEmpty(faceLightPart))
            {
                // The index is read after the last '#': "head#2" gives 2, so a legacy "@2" becomes
                // "@head#2" instead of "@tp0#2". Both numbers are one-based, as PartNameOf makes
                // them.
                int sep = faceLightPart.LastIndexOf('#');
                if (sep < 0 || !int.TryParse(faceLightPart.Substring(sep + 1), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out faceIndex))
                    faceIndex = -1;
            }
            var sb = new StringBuilder(text.Length + 16);
            foreach (string raw in text.Split(';'))
            {
                string head; int n; string rest;
                if (LegacyNumber(raw, out head, out n, out rest))
                {
                    // Out-of-range numbers are dropped here, as Parse would drop them.
                    if (n < 1 || n > MaxPart) continue;
                    string partName = n == faceIndex ? faceLightPart : PartNameOf("tp0", n - 1);
                    // rest starts at '=', so the kind and values pass through verbatim.
                    // "A@1=f:0.5; B=f:1" becomes "A@tp0#1=f:0.5;B=f:1", with empty items removed
                    // and each item trimmed.
                    string body = head + "@" + partName + rest;
                    if (sb.Length > 0) sb.Append(';');
                    sb.Append(body.Trim());
                }
                else if (raw.Trim().Length > 0)
                {
                    if (sb.Length > 0) sb.Append(';');
                    sb.Append(raw.Trim());
                }
            }
            return sb.ToString();
        }

        // Decompose "Name@N=kind:..." -> (name, n, "=kind:..."); false if <name>'s first
        // '@' part is not all digits (i.e. no legacy marker).
        private static bool LegacyNumber(string raw, out string name, out int n, out string rest)
        {
            name = rest = null; n = 0;
            int eq = raw.IndexOf('=');
            // Only the first '=' and the first '@' before it are looked at.
            if (eq <= 0) return false;
            string head = raw.Substring(0, eq);
            int at = head.IndexOf('@');
            if (at <= 0) return false;
            // NumberStyles.Integer allows a sign, so "@-1" also counts as legacy and is left to
            // the callers' range checks.
            if (!int.TryParse(head.Substring(at + 1).Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out n)) return false;
            name = head.Substring(0, at).Trim();
            rest = raw.Substring(eq);
            return true;
        }

        public static string Format(List<ShaderValue> list)
        {
            var sb = new StringBuilder();
            // Only the first 512 list entries are looked at, and entries skipped below still count
            // toward that limit.
            for (int i = 0; i < list.Count && i < MaxConfig; i++)
            {
                var v = list[i];
                if (!ValidName(v.Name)) continue;
                // '@' + name only with a resolved (named) part; an unresolved non-zero part
                // is skipped, since writing it without one would misapply the value globally.
                if (v.Part != 0 && string.IsNullOrEmpty(v.PartName)) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(v.Name);
                // Global entries, with part 0, are written with no '@' at all.
                if (v.Part != 0)
                    sb.Append('@').Append(v.PartName);
                sb.Append('=');
                // A kind outside the four letters is written as "f".
                switch (v.Kind)
                {
                    case ShaderValueKind.Color: sb.Append("c:"); break;
                    case ShaderValueKind.Vector: sb.Append("v:"); break;
                    case ShaderValueKind.Int: sb.Append("i:"); break;
                    default: sb.Append("f:"); break;
                }
                sb.Append(Num(v.X));
                // Only four-component values write Y, Z and W; all other kinds write X alone.
                if (v.FloatCount == 4)
                    sb.Append(',').Append(Num(v.Y)).Append(',').Append(Num(v.Z)).Append(',').Append(Num(v.W));
            }
            return sb.ToString();
        }

        private static string Num(float f)
        {
            // "R" formatting lets Parse read back the exact same float.
            return f.ToString("R", CultureInfo.InvariantCulture);   // round-trip
        }

        // --- small utilities ---------------------------------------------------------
        public static int Find(List<ShaderValue> list, string name, uint part = 0u)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].Part == part && string.Equals(list[i].Name, name, StringComparison.Ordinal)) return i;
            return -1;
        }

        public static void Set(List<ShaderValue> list, ShaderValue value)
        {
            // The hash is recomputed from Name, so a caller's stale Hash cannot make Same or
            // SameList disagree with the name.
            value.Hash = HashName(value.Name);
            value = Sanitize(value);
            int i = Find(list, value.Name, value.Part);
            // Like Parse, this replaces an existing key in place and silently ignores a new key
            // once the list holds 512 entries.
            if (i >= 0) list[i] = value;
            else if (list.Count < MaxConfig) list.Add(value);
        }

        public static bool Remove(List<ShaderValue> list, string name, uint part = 0u)   // false if it wasn't there
        {
            int i = Find(list, name, part);
            if (i < 0) return false;
            // Removes only the first match, which is enough while Parse and Set keep at most one
            // entry per key.
            list.RemoveAt(i);
            return true;
        }

        public static bool Same(ShaderValue a, ShaderValue b)
        {
            // Compares the name hash rather than the name, and ignores PartName, so two values
            // with equal hashes, kinds, part keys and components count as the same.
            return a.Hash == b.Hash && a.Kind == b.Kind && a.Part == b.Part && a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
        }

        public static ShaderValue Sanitize(ShaderValue v)
        {
            // Any Kind value above Int, such as one cast from a bad number, is treated as Float.
            if (v.Kind > ShaderValueKind.Int) v.Kind = ShaderValueKind.Float;
            v.X = Clean(v.X); v.Y = Clean(v.Y); v.Z = Clean(v.Z); v.W = Clean(v.W);
            // Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
            if (v.Kind == ShaderValueKind.Int) v.X = (float)Math.Round(v.X);
            // Zeroing the unused components lets Same treat two single-value entries as equal
            // whatever their Y, Z and W were.
            if (v.FloatCount == 1) v.Y = v.Z = v.W = 0f;
            return v;
        }

        private static float Clean(float f)
        {
            // NaN and infinities become 0, and finite values are clamped to [-10000, 10000].
            if (float.IsNaN(f) || float.IsInfinity(f)) return 0f;
            if (f < -MaxMagnitude) return -MaxMagnitude;
            if (f > MaxMagnitude) return MaxMagnitude;
            return f;
        }

        /// <summary>
        /// A shared empty array for callers that need an empty list without allocating one.
        /// </summary>
        public static readonly ShaderValue[] None = new ShaderValue[0];
    }
}
