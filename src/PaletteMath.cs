/*
 * Recolors textures by palette. A config string of per-texture source-to-target color pairs is
 * parsed into entries keyed by a hashed texture scope. Each texture's dominant colors are found by
 * k-means clustering over a pixel sample, and those cluster centers are matched to entries within
 * a color tolerance. Matching fills per-center target colors and mapped flags. Remap applies them
 * pixel by pixel by fitting each pixel as a shaded copy of its two nearest centers, after an
 * optional whole-texture adjustment. Relevant picks the entries that worn textures need, and
 * HashMapping fingerprints a finished mapping from the same center-indexed arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SkinRecolor
{
    internal static class PaletteMath
    {
        public const int MinRegions = 2;
        /// <summary>
        /// Upper bound on cluster count in Analyze, and on entries kept per unanalyzed texture in
        /// Relevant.
        /// </summary>
        public const int MaxRegions = 16;
        public const int DefaultRegions = 6;
        /// <summary>
        /// Cap applied by Parse, Format and ToEntries; entries past it are dropped without error.
        /// </summary>
        public const int MaxEntries = 1024;
        /// <summary>
        /// Total entries Relevant may return, shared between center-matched and cap-selected
        /// entries.
        /// </summary>
        public const int MaxWireEntries = 64;
        /// <summary>
        /// Euclidean RGB distance on 0..1 channels, whose maximum is about 1.732. A difference in
        /// one channel alone matches up to 17 of 255 (17/255 is about 0.0667) and fails at 18
        /// (about 0.0706).
        /// </summary>
        public const float MatchTolerance = 0.07f;

        /// <summary>
        /// Sample count Analyze aims for; it sets the sampling stride, not an exact limit.
        /// </summary>
        private const int SampleTarget = 65536;
        /// <summary>
        /// Upper bound on k-means refinement passes; Analyze stops sooner once no center moves.
        /// </summary>
        private const int Iterations = 14;
        /// <summary>
        /// Weight pulling RemapOne's fitted shade toward 1, used both in the fit and in the fit
        /// cost.
        /// </summary>
        private const float ShadePenalty = 0.25f;
        /// <summary>
        /// Bounds for the fitted shade, so a region is never matched as much darker or brighter
        /// than its center.
        /// </summary>
        private const float MinShade = 0.25f;
        private const float MaxShade = 1.6f;

        /// <summary>
        /// Shared empty result returned by Relevant when nothing applies.
        /// </summary>
        public static readonly PaletteEntry[] NoEntries = new PaletteEntry[0];

        /// <summary>A texture's scope and its detected palette. Palette may be null.</summary>
        public struct WornTexture
        {
            /// <summary>
            /// 0 marks the wildcard scope from ScopeOf, so only wildcard entries can match it in
            /// BestEntry and Relevant.
            /// </summary>
            public uint Scope;
            /// <summary>
            /// When null, Relevant treats the texture as unanalyzable and takes the cap path
            /// instead of matching centers.
            /// </summary>
            public PaletteResult Palette;
        }

        /// <summary>FNV-1a scope hash of a texture name (case-insensitive). 0 only for the wildcard textures "" and "*".</summary>
        public static uint ScopeOf(string textureName)
        {
            // Null, empty and "*" share scope 0, which BestEntry and Relevant read as an entry
            // that applies to every texture.
            if (string.IsNullOrEmpty(textureName) || textureName == "*")
                return 0u;
            // FNV-1a 32-bit offset basis; each step XORs in one UTF-16 char, then multiplies by
            // the FNV prime with wraparound.
            uint hash = 2166136261u;
            // Lowercasing first makes "Body" and "body" hash to the same scope.
            var name = textureName.ToLowerInvariant();
            for (int i = 0; i < name.Length; i++)
            {
                hash = (hash ^ name[i]) * 16777619u;
            }
            // A real name that happens to hash to 0 is moved to 1, so it can never be confused
            // with the wildcard.
            return hash != 0u ? hash : 1u;
        }

        /// <summary>
        /// Removes the characters Parse and Format use as separators, plus line breaks, so a name
        /// survives a Format/Parse round trip. An empty or all-stripped result becomes the wildcard
        /// "*".
        /// </summary>
        public static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "*";
            var stripped = new StringBuilder(name.Length);
            foreach (var c in name)
            {
                if (c != '|' && c != ';' && c != '>' && c != '\n' && c != '\r') stripped.Append(c);
            }
            var cleaned = stripped.ToString().Trim();
            return cleaned.Length == 0 ? "*" : cleaned;
        }

        /// <summary>
        /// Reads tokens of the form "texture|RRGGBB&gt;RRGGBB" separated by ';'. For example,
        /// "Body|#FF0000&gt;00FF00" gives texture "Body", source red and target green. A token
        /// without '|' applies to every texture, and a malformed token is skipped without error.
        /// </summary>
        public static List<PaletteConfigEntry> Parse(string text)
        {
            var list = new List<PaletteConfigEntry>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            foreach (var token in text.Split(';'))
            {
                var part = token.Trim();
                if (part.Length == 0) continue;
                var texture = "*";
                // The last '|' splits off the texture, so any earlier bars stay inside the texture
                // part and are then stripped by CleanName.
                var bar = part.LastIndexOf('|');
                if (bar >= 0)
                {
                    texture = CleanName(part.Substring(0, bar));
                    part = part.Substring(bar + 1);
                }
                var gt = part.IndexOf('>');
                if (gt < 0) continue;
                Color32 source, target;
                // Both colors must parse, or the whole token is dropped rather than half-added.
                if (!TryParseHex(part.Substring(0, gt), out source) || !TryParseHex(part.Substring(gt + 1), out target)) continue;
                list.Add(new PaletteConfigEntry { Texture = texture, Source = source, Target = target });
                if (list.Count >= MaxEntries) break;
            }
            return list;
        }

        /// <summary>
        /// Inverse of Parse: always writes the texture prefix (even "*"), uses Hex without '#', and
        /// stops at MaxEntries.
        /// </summary>
        public static string Format(List<PaletteConfigEntry> list)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < list.Count && i < MaxEntries; i++)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(CleanName(list[i].Texture)).Append('|').Append(Hex(list[i].Source)).Append('>').Append(Hex(list[i].Target));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turns config entries into scope-hashed entries for BestEntry; the texture name is hashed
        /// as stored, so ScopeOf maps "*" to 0.
        /// </summary>
        public static PaletteEntry[] ToEntries(List<PaletteConfigEntry> list)
        {
            var entries = new PaletteEntry[Math.Min(list.Count, MaxEntries)];
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i] = new PaletteEntry { Scope = ScopeOf(list[i].Texture), Source = list[i].Source, Target = list[i].Target };
            }
            return entries;
        }

        /// <summary>
        /// Same selection rule as BestEntry, run on config entries so a caller can find which entry
        /// governs a detected region color. Returns -1 when no in-scope entry is within tolerance.
        /// </summary>
        public static int FindEntry(List<PaletteConfigEntry> list, string texture, Color32 regionColor)
        {
            // The texture name is cleaned before hashing so it hashes the same way as names that
            // went through Parse.
            var scope = ScopeOf(CleanName(texture));
            int best = -1;
            var bestDist = MatchTolerance;
            bool bestSpecific = false;
            for (int i = 0; i < list.Count; i++)
            {
                var entryScope = ScopeOf(list[i].Texture);
                // Only wildcard entries and entries of this exact texture compete.
                if (entryScope != 0u && entryScope != scope) continue;
                var specific = entryScope != 0u;
                var dist = Distance(list[i].Source, regionColor);
                if (dist > MatchTolerance) continue;
                // A texture-specific entry beats any wildcard whatever the distance: a wildcard at
                // 0.01 loses to a specific entry at 0.06. Between equals, only a strictly smaller
                // distance replaces, so ties keep the earlier index.
                if (best < 0 || (specific && !bestSpecific) || (specific == bestSpecific && dist < bestDist))
                {
                    best = i;
                    bestDist = dist;
                    bestSpecific = specific;
                }
            }
            return best;
        }

        // ---- colors ----------------------------------------------------------

        public static string Hex(Color32 c)
        {
            // Two uppercase hex digits per channel with no '#' and no alpha, so pure red gives
            // "FF0000".
            var r = c.r.ToString("X2", CultureInfo.InvariantCulture);
            var g = c.g.ToString("X2", CultureInfo.InvariantCulture);
            var b = c.b.ToString("X2", CultureInfo.InvariantCulture);
            return r + g + b;
        }

        public static bool TryParseHex(string text, out Color32 color)
        {
            // On any failure the output is opaque black and false is returned.
            color = new Color32(0, 0, 0, 255);
            if (text == null) return false;
            // Surrounding whitespace and leading '#' characters are removed, so " #ff8000 "
            // parses.
            var s = text.Trim().TrimStart('#');
            // Exactly six hex digits are required; shorthand such as "F00" and eight-digit RGBA
            // are rejected.
            if (s.Length != 6) return false;
            byte r, g, b;
            if (!byte.TryParse(s.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)) return false;
            if (!byte.TryParse(s.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)) return false;
            if (!byte.TryParse(s.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b)) return false;
            color = new Color32(r, g, b, 255);
            return true;
        }

        /// <summary>RGB distance, each channel 0..1.</summary>
        public static float Distance(Color32 a, Color32 b)
        {
            var dr = (a.r - b.r) / 255f;
            var dg = (a.g - b.g) / 255f;
            var db = (a.b - b.b) / 255f;
            // Range is 0 to sqrt(3); MatchTolerance is measured in these units.
            return (float)Math.Sqrt(dr * dr + dg * dg + db * db);
        }

        // ---- detection -------------------------------------------------------

        public static PaletteResult Analyze(Color32[] pixels, int width, int height, int regions)
        {
            var palette = new PaletteResult();
            // Missing or empty input yields a palette with no centers set.
            if (pixels == null || pixels.Length == 0 || width <= 0 || height <= 0) return palette;

            // Sample along both axes, roughly capped at 65536 pixels.
            var step = Math.Max(1, (int)Math.Sqrt(pixels.Length / (double)SampleTarget));
            var sampleList = new List<float>(SampleTarget * 3 + 64);
            // A 1024x1024 texture has 1,048,576 pixels; divided by 65,536 that gives 16, whose
            // square root is 4, so every fourth row and column is read, giving 256x256 = 65,536
            // samples.
            for (int y = 0; y < height; y += step)
            {
                int row = y * width;
                for (int x = 0; x < width; x += step)
                {
                    var p = pixels[row + x];
                    sampleList.Add(p.r / 255f);
                    sampleList.Add(p.g / 255f);
                    sampleList.Add(p.b / 255f);
                }
            }
            int n = sampleList.Count / 3;
            // Cluster count is the requested count bounded by MaxRegions and the sample count, and
            // at least 1; a request of 0 or less gives one cluster.
            int K = Math.Max(1, Math.Min(Math.Min(regions, MaxRegions), n));
            var s = sampleList.ToArray();

            // Distance-weighted seeding, deterministic from a fixed seed.
            var centers = new float[K * 3];
            // A fixed seed makes the same pixels always give the same palette.
            var rng = new System.Random(24301);
            var minDist = new float[n];
            int first = rng.Next(n);
            centers[0] = s[first * 3]; centers[1] = s[first * 3 + 1]; centers[2] = s[first * 3 + 2];
            for (int i = 0; i < n; i++) minDist[i] = float.MaxValue;
            // Each new center is drawn with probability proportional to a sample's squared
            // distance to its nearest existing center. minDist is updated only against the newest
            // center, which keeps the running minimum.
            for (int k = 1; k < K; k++)
            {
                double total = 0;
                for (int i = 0; i < n; i++)
                {
                    var dd = Dist2(s, i, centers, k - 1);
                    if (dd < minDist[i]) minDist[i] = dd;
                    total += minDist[i];
                }
                // If every sample sits on an existing center (total 0), the uniform pick drawn
                // here is used instead.
                int pick = rng.Next(n);
                if (total > 0)
                {
                    var target = rng.NextDouble() * total;
                    double acc = 0;
                    for (int i = 0; i < n; i++)
                    {
                        acc += minDist[i];
                        if (acc >= target) { pick = i; break; }
                    }
                }
                centers[k * 3] = s[pick * 3]; centers[k * 3 + 1] = s[pick * 3 + 1]; centers[k * 3 + 2] = s[pick * 3 + 2];
            }

            var assign = new int[n];
            var sums = new double[K * 3];
            var counts = new int[K];
            // Lloyd iterations: assign each sample to its nearest center, then move each center to
            // the mean of its samples.
            for (int it = 0; it < Iterations; it++)
            {
                Array.Clear(sums, 0, sums.Length);
                Array.Clear(counts, 0, counts.Length);
                for (int i = 0; i < n; i++)
                {
                    int best = 0;
                    var bestDist = float.MaxValue;
                    for (int k = 0; k < K; k++)
                    {
                        var dd = Dist2(s, i, centers, k);
                        if (dd < bestDist) { bestDist = dd; best = k; }
                    }
                    assign[i] = best;
                    // minDist now holds each sample's squared distance to its own center;
                    // empty-cluster reseeding reads it.
                    minDist[i] = bestDist;
                    counts[best]++;
                    sums[best * 3] += s[i * 3];
                    sums[best * 3 + 1] += s[i * 3 + 1];
                    sums[best * 3 + 2] += s[i * 3 + 2];
                }
                var moved = false;
                for (int k = 0; k < K; k++)
                {
                    float nr, ng, nb;
                    if (counts[k] == 0)
                    {
                        // Empty cluster: reseed at the pixel worst served by the others.
                        var worst = 0;
                        // Picks the sample farthest from its assigned center.
                        for (int i = 1; i < n; i++) if (minDist[i] > minDist[worst]) worst = i;
                        nr = s[worst * 3]; ng = s[worst * 3 + 1]; nb = s[worst * 3 + 2];
                        // Zeroing that sample stops a second empty cluster in the same pass from
                        // reseeding on the same pixel.
                        minDist[worst] = 0;
                    }
                    else
                    {
                        nr = (float)(sums[k * 3] / counts[k]);
                        ng = (float)(sums[k * 3 + 1] / counts[k]);
                        nb = (float)(sums[k * 3 + 2] / counts[k]);
                    }
                    // A center counts as moved if any channel changes by more than 1e-5.
                    if (Math.Abs(nr - centers[k * 3]) > 1e-5f || Math.Abs(ng - centers[k * 3 + 1]) > 1e-5f || Math.Abs(nb - centers[k * 3 + 2]) > 1e-5f) moved = true;
                    centers[k * 3] = nr; centers[k * 3 + 1] = ng; centers[k * 3 + 2] = nb;
                }
                if (!moved) break;
            }

            // Coverage from a final assignment over the finished centers.
            Array.Clear(counts, 0, counts.Length);
            // Centers changed after the last assignment pass, so coverage is recounted against the
            // final centers.
            for (int i = 0; i < n; i++)
            {
                int best = 0;
                var bestDist = float.MaxValue;
                for (int k = 0; k < K; k++)
                {
                    var dd = Dist2(s, i, centers, k);
                    if (dd < bestDist) { bestDist = dd; best = k; }
                }
                counts[best]++;
            }

            // Drop empty clusters, merge identical colors, order by coverage.
            var survived = new List<Color32>();
            var coverage = new List<float>();
            for (int k = 0; k < K; k++)
            {
                if (counts[k] == 0) continue;
                // Centers are rounded to bytes here, which can make two clusters identical.
                var c = new Color32(ToByte(centers[k * 3]), ToByte(centers[k * 3 + 1]), ToByte(centers[k * 3 + 2]), 255);
                int merge = -1;
                for (int j = 0; j < survived.Count; j++)
                {
                    if (survived[j].r == c.r && survived[j].g == c.g && survived[j].b == c.b) { merge = j; break; }
                }
                // Identical rounded colors are merged and their coverage fractions added; coverage
                // over all survivors sums to 1.
                if (merge >= 0) coverage[merge] += counts[k] / (float)n;
                else { survived.Add(c); coverage.Add(counts[k] / (float)n); }
            }
            var order = new int[survived.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // Sorted by descending coverage, with ties broken by packed RGB ascending, so equal
            // coverage still gives a fixed order.
            Array.Sort(order, (a, b) =>
            {
                var byCov = coverage[b].CompareTo(coverage[a]);
                if (byCov != 0) return byCov;
                var ka = (survived[a].r << 16) | (survived[a].g << 8) | survived[a].b;
                var kb = (survived[b].r << 16) | (survived[b].g << 8) | survived[b].b;
                return ka.CompareTo(kb);
            });
            palette.Centers = new Color32[order.Length];
            palette.Coverage = new float[order.Length];
            for (int i = 0; i < order.Length; i++)
            {
                palette.Centers[i] = survived[order[i]];
                palette.Coverage[i] = coverage[order[i]];
            }
            return palette;
        }

        /// <summary>
        /// Squared distance between sample i and center c; the square root is skipped because only
        /// comparisons use it.
        /// </summary>
        private static float Dist2(float[] s, int i, float[] centers, int c)
        {
            var dr = s[i * 3] - centers[c * 3];
            var dg = s[i * 3 + 1] - centers[c * 3 + 1];
            var db = s[i * 3 + 2] - centers[c * 3 + 2];
            return dr * dr + dg * dg + db * db;
        }

        /// <summary>
        /// Rounds to nearest with .NET's default midpoint-to-even rounding and clamps to 0..255, so
        /// 1.2 becomes 255 and -0.1 becomes 0.
        /// </summary>
        private static byte ToByte(float v)
        {
            var i = (int)Math.Round(v * 255f);
            return i < 0 ? (byte)0 : i > 255 ? (byte)255 : (byte)i;
        }

        // ---- apply -----------------------------------------------------------

        /// <summary>Index of the best in-scope entry for a center color, -1 if none within MatchTolerance. Specific beats wildcard, then closest.</summary>
        public static int BestEntry(PaletteEntry[] entries, uint scope, Color32 center)
        {
            int best = -1;
            var bestSpecific = false;
            var bestDist = MatchTolerance;
            for (int e = 0; e < entries.Length; e++)
            {
                var entryScope = entries[e].Scope;
                // Scope 0 means a wildcard entry; any other scope must equal the texture's.
                if (entryScope != 0u && entryScope != scope) continue;
                var specific = entryScope != 0u;
                var dist = Distance(entries[e].Source, center);
                if (dist > MatchTolerance) continue;
                // Specific entries win over wildcards regardless of distance; among equals,
                // strictly closer wins, so ties keep the earlier index.
                if (best < 0 || (specific && !bestSpecific) || (specific == bestSpecific && dist < bestDist))
                {
                    best = e;
                    bestDist = dist;
                    bestSpecific = specific;
                }
            }
            return best;
        }

        /// <summary>Matches each detected center against the entries in scope for one texture. Returns whether anything changed.</summary>
        public static bool Match(PaletteResult palette, PaletteEntry[] entries, uint scope, Color32[] targets, bool[] mapped)
        {
            // targets and mapped are indexed like palette.Centers and must be at least that long.
            var any = false;
            for (int i = 0; i < palette.Centers.Length; i++)
            {
                var center = palette.Centers[i];
                var e = BestEntry(entries, scope, center);
                if (e >= 0)
                {
                    var t = entries[e].Target;
                    // An entry whose target equals its center leaves the region unmapped, so it
                    // changes nothing and does not count as a change.
                    mapped[i] = t.r != center.r || t.g != center.g || t.b != center.b;
                    targets[i] = t;
                }
                else
                {
                    mapped[i] = false;
                    // Unmatched regions target their own center color.
                    targets[i] = center;
                }
                any |= mapped[i];
            }
            return any;
        }

        /// <summary>
        /// The subset of entries the worn textures need. An analyzed texture claims the best entry of each of its
        /// detected centers; an unanalyzable one keeps up to MaxRegions in-scope entries nearest the end of the list.
        /// The result is capped at MaxWireEntries, centered entries first. Empty when nothing is relevant.
        /// </summary>
        public static PaletteEntry[] Relevant(PaletteEntry[] entries, IList<WornTexture> worn)
        {
            // Null or empty inputs give the shared empty array.
            if (entries == null || entries.Length == 0 || worn == null || worn.Count == 0) return NoEntries;
            // 0 irrelevant, 1 relevant via an analyzed center (centers carry kept priority), 2 relevant via the cap.
            var relevant = new byte[entries.Length];
            for (int w = 0; w < worn.Count; w++)
            {
                var palette = worn[w].Palette;
                var scope = worn[w].Scope;
                if (palette != null)
                {
                    // Mirrors Match.
                    for (int c = 0; c < palette.Centers.Length; c++)
                    {
                        var e = BestEntry(entries, scope, palette.Centers[c]);
                        // A center-matched entry is marked 1, replacing an earlier cap mark of 2.
                        if (e >= 0) relevant[e] = 1;
                    }
                }
                else
                {
                    // At most MaxRegions in-scope entries from the end.
                    int cap = MaxRegions;
                    // Walks from the end of the list, counting only in-scope entries, until
                    // MaxRegions have been visited.
                    for (int e = entries.Length - 1; e >= 0 && cap > 0; e--)
                    {
                        var entryScope = entries[e].Scope;
                        if (entryScope != 0u && entryScope != scope) continue;
                        cap--;
                        if (relevant[e] == 0) relevant[e] = 2;
                    }
                }
            }
            int centered = 0;
            int capped = 0;
            for (int e = 0; e < relevant.Length; e++)
            {
                if (relevant[e] == 1) centered++;
                else if (relevant[e] == 2) capped++;
            }
            if (centered + capped == 0) return NoEntries;
            // The wire budget: centered entries keep global index order first (a worn center beats the cap whatever
            // the indices); cap entries pick up the leftover seats, in index order too.
            var capSeats = Math.Max(0, MaxWireEntries - centered);
            var list = new List<PaletteEntry>(Math.Min(centered + capped, MaxWireEntries));
            int seats = MaxWireEntries;
            for (int e = 0; e < relevant.Length; e++)
            {
                // Output keeps index order, with centered and cap entries interleaved as they
                // occur in the list.
                if (relevant[e] == 1 && seats > 0) { list.Add(entries[e]); seats--; }
                else if (relevant[e] == 2 && capSeats > 0) { list.Add(entries[e]); capSeats--; }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Remap without any whole-texture adjustment.
        /// </summary>
        public static void Remap(Color32[] source, Color32[] destination, Color32[] centers, bool[] mapped, Color32[] targets)
        {
            Remap(source, destination, centers, mapped, targets, TexAdjust.None);
        }

        public static void Remap(Color32[] source, Color32[] destination, Color32[] centers, bool[] mapped, Color32[] targets, TexAdjust adjust)
        {
            // destination must be at least as long as source; centers, mapped and targets are
            // indexed alike.
            var adjusting = !adjust.IsNone;
            var K = centers.Length;
            var c = new float[K * 3];
            var t = new float[K * 3];
            var c2 = new float[K];
            // The centers after the whole-texture adjust: a mapped region is shifted from the adjusted pixel.
            var a = adjusting ? new float[K * 3] : c;
            // Precomputes normalized centers, targets, center squared lengths for the shade fit,
            // and adjusted centers. Without an adjustment, a aliases c.
            for (int k = 0; k < K; k++)
            {
                c[k * 3] = centers[k].r / 255f; c[k * 3 + 1] = centers[k].g / 255f; c[k * 3 + 2] = centers[k].b / 255f;
                t[k * 3] = targets[k].r / 255f; t[k * 3 + 1] = targets[k].g / 255f; t[k * 3 + 2] = targets[k].b / 255f;
                c2[k] = c[k * 3] * c[k * 3] + c[k * 3 + 1] * c[k * 3 + 1] + c[k * 3 + 2] * c[k * 3 + 2];
                // Adjusted centers let Shift keep each pixel's offset from its region measured
                // after the adjustment.
                if (adjusting) { var ac = Adjust(centers[k], adjust); a[k * 3] = ac.r / 255f; a[k * 3 + 1] = ac.g / 255f; a[k * 3 + 2] = ac.b / 255f; }
            }
            // Cache to reuse identical remaps within a texture (a GetPixels32 pixel array has far fewer unique colors than pixels).
            var cacheKeys = new int[65536];
            // Direct-mapped cache of 65,536 slots keyed by packed RGB; a colliding color
            // overwrites the slot.
            var cacheVals = new Color32[65536];
            // -1 marks an empty slot, since packed RGB keys are never negative.
            for (int i = 0; i < cacheKeys.Length; i++) cacheKeys[i] = -1;

            for (int i = 0; i < source.Length; i++)
            {
                var px = source[i];
                var adjusted = adjusting ? Adjust(px, adjust) : px;
                // With no centers, the output is just the adjusted pixel.
                if (K == 0)
                {
                    destination[i] = adjusted;
                    continue;
                }
                // Alpha is left out of the key, because the remap reads only RGB and alpha is
                // taken from the adjusted pixel afterwards.
                int key = (px.r << 16) | (px.g << 8) | px.b;
                // Multiplicative hashing: the 32-bit product's top 16 bits index the cache.
                int h = (int)((uint)(key * unchecked((int)0x9E3779B1)) >> 16);
                if (cacheKeys[h] == key)
                {
                    var cached = cacheVals[h];
                    // The slot stores the full key, so a hit is an exact color match.
                    destination[i] = new Color32(cached.r, cached.g, cached.b, adjusted.a);
                    continue;
                }
                var result = RemapOne(px, adjusted, K, c, c2, t, a, mapped);
                cacheKeys[h] = key;
                cacheVals[h] = result;
                destination[i] = new Color32(result.r, result.g, result.b, adjusted.a);
            }
        }

        /// <summary>
        /// Fits the pixel against each region and blends the results for its two best-fitting
        /// regions, weighted by fit error.
        /// </summary>
        private static Color32 RemapOne(Color32 px, Color32 adjusted, int k, float[] c, float[] c2, float[] t, float[] a, bool[] mapped)
        {
            var pr = px.r / 255f; var pg = px.g / 255f; var pb = px.b / 255f;
            var ar = adjusted.r / 255f; var ag = adjusted.g / 255f; var ab = adjusted.b / 255f;
            int i1 = -1, i2 = -1;
            float r1d = float.MaxValue, r2d = float.MaxValue;
            float p1 = 1f, p2 = 1f;
            for (int j = 0; j < k; j++)
            {
                var cr = c[j * 3]; var cg = c[j * 3 + 1]; var cb = c[j * 3 + 2];
                // Closed-form minimizer of |p - s*c|^2 + ShadePenalty*(s-1)^2. Pixel
                // (0.25,0.25,0.25) against center (0.5,0.5,0.5) gives (0.375+0.25)/(0.75+0.25) =
                // 0.625.
                var s = (pr * cr + pg * cg + pb * cb + ShadePenalty) / (c2[j] + ShadePenalty);
                if (s < MinShade) s = MinShade; else if (s > MaxShade) s = MaxShade;
                // Fit residual of the shaded region color against the pixel.
                var rr = pr - s * cr; var rg = pg - s * cg; var rb = pb - s * cb;
                var sd = s - 1f;
                // A shade far from 1 is a chroma change; a real match should not take one.
                var dd = rr * rr + rg * rg + rb * rb + ShadePenalty * sd * sd;
                // Keeps the lowest and second-lowest costs with their region indexes and shades.
                if (dd < r1d) { r2d = r1d; i2 = i1; p2 = p1; r1d = dd; i1 = j; p1 = s; }
                else if (dd < r2d) { r2d = dd; i2 = j; p2 = s; }
            }
            bool m1 = mapped[i1], m2 = i2 >= 0 && mapped[i2];
            // If neither nearby region is mapped, the pixel keeps its adjusted color.
            if (!m1 && !m2) return adjusted;
            float w = 1f, w2 = 0f;
            if (i2 >= 0)
            {
                // Weights between the two nearest regions from their squared fit errors.
                var d1 = r1d * r1d; var d2 = r2d * r2d;
                // Squared costs sharpen the split: costs 0.01 and 0.03 give w = 0.0009/0.001 = 0.9
                // and w2 = 0.1. Two zero costs give all weight to the first region.
                w = d1 + d2 > 1e-12f ? d2 / (d1 + d2) : 1f;
                w2 = 1f - w;
            }
            // An unmapped region contributes the adjusted value as is, so only the mapped share of
            // the pixel moves.
            float outR = w * (m1 ? Shift(ar, true, t, a, i1, 0, p1) : ar);
            float outG = w * (m1 ? Shift(ag, true, t, a, i1, 1, p1) : ag);
            float outB = w * (m1 ? Shift(ab, true, t, a, i1, 2, p1) : ab);
            if (i2 >= 0 && w2 > 0f)
            {
                outR += w2 * (m2 ? Shift(ar, true, t, a, i2, 0, p2) : ar);
                outG += w2 * (m2 ? Shift(ag, true, t, a, i2, 1, p2) : ag);
                outB += w2 * (m2 ? Shift(ab, true, t, a, i2, 2, p2) : ab);
            }
            // Alpha here is the source pixel's; Remap replaces it with the adjusted alpha.
            return new Color32(ToByte(outR), ToByte(outG), ToByte(outB), px.a);
        }

        /// <summary>
        /// TexAdjust with the mapping's exact arithmetic: saturation, then contrast, then
        /// clamp to [0,1], then midtone gamma, then additive brightness, then clamp to
        /// [0,1] again at encode. Alpha passes through.
        /// </summary>
        public static Color32 Adjust(Color32 c, TexAdjust a)
        {
            // Each step is skipped when its factor is within 1e-4 of 1, so neutral settings leave
            // values untouched.
            float r = c.r / 255f, g = c.g / 255f, b = c.b / 255f;
            if (Math.Abs(a.Saturation - 1f) > 1e-4f)
            {
                // Rec. 709 luminance; saturation scales each channel's distance from it, with 0
                // giving gray.
                var l = 0.2126f * r + 0.7152f * g + 0.0722f * b;
                r = l + (r - l) * a.Saturation;
                g = l + (g - l) * a.Saturation;
                b = l + (b - l) * a.Saturation;
            }
            if (Math.Abs(a.Contrast - 1f) > 1e-4f)
            {
                // Contrast pivots on 0.5: factor 2 sends 0.75 to 1.0 and 0.25 to 0.0.
                r = (r - 0.5f) * a.Contrast + 0.5f;
                g = (g - 0.5f) * a.Contrast + 0.5f;
                b = (b - 0.5f) * a.Contrast + 0.5f;
            }
            // Clamping before the gamma keeps Math.Pow away from negative bases.
            r = Clamp01(r); g = Clamp01(g); b = Clamp01(b);
            // A Midtones value of 0 or less is ignored.
            if (Math.Abs(a.Midtones - 1f) > 1e-4f && a.Midtones > 0f)
            {
                // v^(1/gamma)
                var exp = 1.0 / a.Midtones;
                r = (float)Math.Pow(r, exp);
                g = (float)Math.Pow(g, exp);
                b = (float)Math.Pow(b, exp);
            }
            // Brightness is added last; ToByte clamps the result.
            r += a.Brightness; g += a.Brightness; b += a.Brightness;
            return new Color32(ToByte(r), ToByte(g), ToByte(b), c.a);
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }

        /// <summary>s * target + (px - s * source), a pure hue shift carrying the region's shading.</summary>
        private static float Shift(float value, bool mapped, float[] t, float[] c, int i, int channel, float shade)
        {
            if (!mapped) return value;
            // Moves the shaded center to the shaded target and keeps the pixel's residual, so
            // texture detail around the region color survives.
            return shade * t[i * 3 + channel] + (value - shade * c[i * 3 + channel]);
        }

        // ---- network identity ------------------------------------------------

        /// <summary>A short fingerprint of a mapping. The adjust suffix is appended only when an adjustment is active, so unadjusted nodes keep their old hash.</summary>
        public static int HashMapping(Color32[] centers, bool[] mapped, Color32[] targets, TexAdjust adjust)
        {
            // Mixing in adjust.Hash() makes an adjusted mapping hash differently from the same
            // mapping without adjustment.
            return adjust.IsNone
                ? HashMapping(centers, mapped, targets)
                : unchecked(HashMapping(centers, mapped, targets) * 486187739 + adjust.Hash());
        }

        public static int HashMapping(Color32[] centers, bool[] mapped, Color32[] targets)
        {
            unchecked
            {
                // Order-dependent 31-multiplier hash with wraparound over each center, and over
                // each target only where the region is mapped.
                int h = 17;
                for (int i = 0; i < centers.Length; i++)
                {
                    h = h * 31 + ((centers[i].r << 16) | (centers[i].g << 8) | centers[i].b);
                    if (mapped[i])
                    {
                        var t = targets[i];
                        // The +1 keeps a mapped black target distinct from an unmapped region.
                        h = h * 31 + ((t.r << 16) | (t.g << 8) | t.b) + 1;
                    }
                    else
                    {
                        // An unmapped region contributes only a multiply, equivalent to adding 0.
                        h *= 31;
                    }
                }
                return h;
            }
        }
    }
}
