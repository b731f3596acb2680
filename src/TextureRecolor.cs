/*
 * Turns slot textures into recolored copies through a chain of queues that Tick drives once per
 * frame on the main thread. Callers ask GetPalette or GetRecolored. A source texture is first read
 * back to CPU pixels, then analyzed into palette regions on a worker thread, and its remap then
 * runs on another worker. Finished pixels are uploaded as a Texture2D. Until a variant is ready,
 * GetRecolored returns the last texture shown for the same source and owner, or null. Every
 * dictionary and queue is touched only on the main thread; workers write only their job object and
 * then set its volatile Done flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace SkinRecolor;

/// <summary>Produces texture-recolored variants of slot textures.
/// Remaps run on background threads (pure pixel math on CPU); uploads and
/// Texture2D writes happen on the main thread. Readback goes through the
/// resize blit so textures that were imported non-readable still work.
/// Variants are cached per source texture and remap mapping; memory is
/// reclaimed shortly after nothing references the variant.</summary>
internal sealed class TextureRecolor
{
    /// <summary>
    /// Longest side, in pixels, of the CPU copy; larger sources are scaled down during readback.
    /// </summary>
    private const int MaxSize = 2048;
    /// <summary>
    /// Seconds a newly requested variant must wait before its remap may start.
    /// </summary>
    private const float RequestDebounce = 0.2f;
    private const float OutputTtl = 5f;
    private const float PixelsTtl = 30f;
    private const int MaxMemo = 1024;

    /// <summary>
    /// Per-texture state keyed by instance id; Pixels may be dropped and read back again later.
    /// </summary>
    private sealed class Source
    {
        public Texture Tex;
        public int Id;
        public string Name;
        public uint Scope;
        public int Width, Height;
        public Color32[] Pixels;
        /// <summary>
        /// Finished palettes keyed by region count; AnalysisQueued holds the region counts still
        /// pending, so each count is analyzed once.
        /// </summary>
        public readonly Dictionary<int, PaletteResult> Palettes = new();
        public readonly HashSet<int> AnalysisQueued = new();
        public bool ReadbackQueued, Failed;
        public float LastUsed, LastPixelUse;
    }

    private sealed class AnalysisJob
    {
        public Source Src;
        public int Regions;
        public Color32[] Pixels;
        public int Width, Height;
        public PaletteResult Result;
        public string Error;
        /// <summary>
        /// Set last by the worker thread and polled by Tick; volatile so the main thread sees the
        /// result fields written before it.
        /// </summary>
        public volatile bool Done;
    }

    /// <summary>
    /// One recolored variant, keyed by source id plus a hash of the mapping, so owners with
    /// identical mappings share it.
    /// </summary>
    private sealed class Output
    {
        public long Key;
        public Source Src;
        public TexAdjust Adjust = TexAdjust.None;
        public Color32[] Centers;
        public bool[] Mapped;
        public Color32[] Targets;
        public float FirstRequested, LastUsed;
        public Texture2D Tex;
        public bool Running, Failed;
        public Color32[] Result;
        public string Error;
        public volatile bool Done;
    }

    private readonly Dictionary<int, Source> sources = new();
    private readonly Dictionary<long, Output> outputs = new();
    private static readonly PaletteResult NoRegions = new();
    /// <summary>
    /// Last ready variant per (source id, owner) pair, returned while a newer variant is still
    /// being built.
    /// </summary>
    private readonly Dictionary<long, Output> fallbacks = new();
    /// <summary>
    /// Caches the variant key for an (fx, source, hue) triple; a key of 0 means the triple needs no
    /// recolor.
    /// </summary>
    private readonly Dictionary<MemoKey, long> memo = new();
    private readonly List<Source> readbackQueue = new();
    private readonly List<AnalysisJob> analysisQueue = new();
    private AnalysisJob runningAnalysis;
    private Output runningRemap;
    private float nextEviction;
    private bool warnedReadback;

    private readonly List<long> keyBuffer = new();
    private readonly List<int> idBuffer = new();

    /// null while analysis is still running.
    public PaletteResult GetPalette(Texture tex, int regions)
    {
        Source s = GetSource(tex);
        if (s == null || s.Failed) return null;
        // Every out-of-range count maps onto one of the clamped region counts, so they share its
        // cache entry and its job.
        regions = Mathf.Clamp(regions, PaletteMath.MinRegions, PaletteMath.MaxRegions);
        if (s.Palettes.TryGetValue(regions, out PaletteResult r)) return r;
        // Add fails while a job for this count is pending, which stops duplicate jobs.
        if (s.AnalysisQueued.Add(regions))
        {
            analysisQueue.Add(new AnalysisJob { Src = s, Regions = regions });
            if (s.Pixels == null) QueueReadback(s);
        }
        return null;
    }

    public bool IsFailed(Texture tex) =>
        tex != null && sources.TryGetValue(tex.GetInstanceID(), out Source s) && s.Failed;

    public Texture GetRecolored(Texture tex, SlotFx fx, float hueTurns, bool exact, int ownerKey)
    {
        if (tex == null || fx == null || !fx.TextureActive) return null;
        Source s = GetSource(tex);
        if (s == null || s.Failed) return null;
        float now = Time.unscaledTime;
        s.LastUsed = now;
        // Owner key in the low 32 bits and source id in the high bits keep fallback entries
        // separate per owner and texture.
        long fallbackKey = ((long)s.Id << 32) ^ (uint)ownerKey;
        // Hue is quantized to 1440 steps per turn. For example, 1.25 turns wraps to 0.25 and gives
        // 360, while 0.9999 rounds to 1440 and the modulo folds it to 0, the same as no hue.
        int hueQ = exact ? Mathf.RoundToInt(Mathf.Repeat(hueTurns, 1f) * 1440f) % 1440 : 0;
        MemoKey mkey = new(fx, s.Id, hueQ);
        if (!memo.TryGetValue(mkey, out long key))
        {
            // With no palette entries, the empty NoRegions palette is used, so only the global
            // Adjust can make a variant.
            PaletteResult src = fx.PaletteEntries.Length == 0 ? NoRegions
                : GetPalette(tex, fx.PaletteRegions);
            // The palette is not analyzed yet, so the memo is not filled and the lookup runs again
            // on the next call.
            if (src == null) return Fallback(fallbackKey, now);
            int regions = src.Centers.Length;
            var targets = new Color32[regions];
            var mapped = new bool[regions];
            // A variant is worth building when some region matched or an adjustment is set;
            // otherwise key 0 records that nothing changes.
            bool ok = PaletteMath.Match(src, fx.PaletteEntries, s.Scope, targets, mapped)
                      || !fx.Adjust.IsNone;
            if (!ok) key = 0;
            else
            {
                // Only mapped targets get hue compensation; unmapped regions keep their source
                // colors in the remap.
                if (hueQ != 0)
                {
                    float h = hueQ / 1440f;
                    for (int i = 0; i < regions; i++)
                        if (mapped[i]) targets[i] = ColorUtil.CompensateHue(targets[i], h);
                }
                key = ((long)s.Id << 32) ^ (uint)PaletteMath.HashMapping(
                    src.Centers, mapped, targets, fx.Adjust);
                // 0 is reserved for "no variant", so a hash that collapses to 0 is moved to 1.
                if (key == 0) key = 1;
                if (!outputs.ContainsKey(key))
                    outputs[key] = new Output { Key = key, Src = s, Centers = src.Centers,
                        Mapped = mapped, Targets = targets, Adjust = fx.Adjust,
                        FirstRequested = now, LastUsed = now };
            }
            // The memo is wiped wholesale rather than trimmed once it reaches MaxMemo entries.
            if (memo.Count >= MaxMemo) memo.Clear();
            memo[mkey] = key;
        }
        if (key == 0) return null;
        // The memo can outlive an output removed by eviction; the stale entry is dropped and
        // rebuilt on a later call.
        if (!outputs.TryGetValue(key, out Output o)) { memo.Remove(mkey); return Fallback(fallbackKey, now); }
        o.LastUsed = now;
        // The ready texture is recorded as this owner's fallback, so it stays on screen while a
        // later mapping is still building.
        if (o.Tex != null) { fallbacks[fallbackKey] = o; return o.Tex; }
        return Fallback(fallbackKey, now);
    }

    private Texture Fallback(long fallbackKey, float now)
    {
        if (fallbacks.TryGetValue(fallbackKey, out Output o) && o.Tex != null)
        {
            o.LastUsed = now;
            return o.Tex;
        }
        return null;
    }

    public void Tick()
    {
        float now = Time.unscaledTime;
        // At most one readback per tick. Entries whose texture was destroyed or that already have
        // pixels are discarded without using up the tick.
        while (readbackQueue.Count > 0)
        {
            Source s = readbackQueue[0];
            readbackQueue.RemoveAt(0);
            s.ReadbackQueued = false;
            if (s.Tex == null || s.Pixels != null) continue;
            Readback(s);
            break;
        }
        if (runningAnalysis is { Done: true } a)
        {
            runningAnalysis = null;
            // The pending mark is cleared even on failure, so a later GetPalette call queues that
            // region count again.
            a.Src.AnalysisQueued.Remove(a.Regions);
            if (a.Result != null) a.Src.Palettes[a.Regions] = a.Result;
            else SkinRecolorPlugin.Log.LogWarning(
                $"Analyzing texture '{a.Src.Name}' failed: {a.Error}");
        }
        if (runningAnalysis == null) StartNextAnalysis();
        // A failed remap stays in outputs marked Failed, so StartNextRemap skips it until eviction
        // removes it.
        if (runningRemap is { Done: true } r)
        {
            runningRemap = null;
            r.Running = false;
            if (r.Result != null && r.Src.Tex != null) Upload(r);
            else
            {
                r.Failed = true;
                if (r.Error != null)
                    SkinRecolorPlugin.Log.LogWarning(
                        $"Recoloring texture '{r.Src.Name}' failed: {r.Error}");
            }
            r.Result = null;
        }
        if (runningRemap == null) StartNextRemap(now);
        // Eviction runs at most once per second of unscaled time.
        if (now >= nextEviction) { nextEviction = now + 1f; Evict(now); }
    }

    public void Shutdown()
    {
        // Only main-thread state is cleared; a worker already running still finishes writing into
        // its own job object.
        foreach (Output o in outputs.Values)
            if (o.Tex != null) UnityEngine.Object.Destroy(o.Tex);
        outputs.Clear();
        fallbacks.Clear();
        memo.Clear();
        sources.Clear();
        readbackQueue.Clear();
        analysisQueue.Clear();
    }

    // --- main thread work ------------------------------------------------

    private Source GetSource(Texture tex)
    {
        if (tex == null) return null;
        int id = tex.GetInstanceID();
        if (!sources.TryGetValue(id, out Source s))
        {
            // Scope is derived from the cleaned name and passed to PaletteMath.Match when targets
            // are chosen.
            s = new Source { Tex = tex, Id = id, Name = PaletteMath.CleanName(tex.name),
                LastUsed = Time.unscaledTime };
            s.Scope = PaletteMath.ScopeOf(s.Name);
            sources[id] = s;
        }
        s.LastUsed = Time.unscaledTime;
        return s;
    }

    private void QueueReadback(Source s)
    {
        // Does nothing for a source that is already queued, already has pixels, or has failed.
        if (s.ReadbackQueued || s.Pixels != null || s.Failed) return;
        s.ReadbackQueued = true;
        readbackQueue.Add(s);
    }

    private void Readback(Source s)
    {
        Texture tex = s.Tex;
        int w = tex.width, h = tex.height;
        if (w <= 0 || h <= 0) { s.Failed = true; return; }
        // The longest side is scaled to fit MaxSize without upscaling. For example, 4096x1024
        // gives scale 0.5 and becomes 2048x512.
        float scale = Mathf.Min(1f, MaxSize / (float)Mathf.Max(w, h));
        w = Mathf.Max(1, Mathf.RoundToInt(w * scale));
        h = Mathf.Max(1, Mathf.RoundToInt(h * scale));
        RenderTexture previous = RenderTexture.active;
        RenderTexture rt = null;
        Texture2D tmp = null;
        try
        {
            rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            // Blitting into a render texture and reading that back works even when the source
            // texture itself cannot be read on the CPU.
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            tmp = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
            // ReadPixels reads from RenderTexture.active, which is why rt is made active first;
            // finally restores the previous target.
            tmp.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            s.Pixels = tmp.GetPixels32();
            s.Width = w;
            s.Height = h;
            s.LastPixelUse = Time.unscaledTime;
        }
        catch (Exception e)
        {
            s.Failed = true;
            // Every failing texture is marked Failed, but only the first failure is logged.
            if (!warnedReadback)
            {
                warnedReadback = true;
                SkinRecolorPlugin.Log.LogWarning(
                    $"Couldn't read texture '{s.Name}' for region recoloring (shown once): {e.Message}");
            }
        }
        finally
        {
            RenderTexture.active = previous;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            if (tmp != null) UnityEngine.Object.Destroy(tmp);
        }
    }

    private void StartNextAnalysis()
    {
        // Jobs whose source is gone or failed are removed, and i-- keeps the index on the next
        // job. Jobs that are still waiting for pixels stay queued.
        for (int i = 0; i < analysisQueue.Count; i++)
        {
            AnalysisJob job = analysisQueue[i];
            Source s = job.Src;
            if (s.Tex == null || s.Failed)
            {
                s.AnalysisQueued.Remove(job.Regions);
                analysisQueue.RemoveAt(i--);
                continue;
            }
            if (s.Pixels == null) { QueueReadback(s); continue; }
            analysisQueue.RemoveAt(i);
            s.LastPixelUse = Time.unscaledTime;
            job.Pixels = s.Pixels;
            job.Width = s.Width;
            job.Height = s.Height;
            runningAnalysis = job;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { job.Result = PaletteMath.Analyze(job.Pixels, job.Width, job.Height, job.Regions); }
                catch (Exception e) { job.Error = e.Message; }
                finally
                {
                    // The worker drops its pixel reference, so eviction can free the source pixels
                    // once Source.Pixels is also cleared.
                    job.Pixels = null;
                    job.Done = true;
                }
            });
            break;
        }
    }

    private void StartNextRemap(float now)
    {
        Output job = null;
        foreach (Output o in outputs.Values)
        {
            // Eligible variants have no texture yet, are not running or failed, are at least
            // RequestDebounce seconds old, were used in the last 0.5 s, and have a live source.
            if (o.Tex != null || o.Running || o.Failed
                || now - o.FirstRequested < RequestDebounce
                || now - o.LastUsed > 0.5f || o.Src.Tex == null || o.Src.Failed) continue;
            if (o.Src.Pixels == null) { QueueReadback(o.Src); continue; }
            // The most recently used eligible variant is built first.
            if (job == null || o.LastUsed > job.LastUsed) job = o;
        }
        if (job == null) return;
        // The pixel array is held in a local, so clearing Source.Pixels during eviction does not
        // affect this remap.
        Color32[] pixels = job.Src.Pixels;
        job.Src.LastPixelUse = now;
        job.Running = true;
        // Done is reset before the worker is queued, so Tick does not see a finished flag left
        // over from an earlier run.
        job.Done = false;
        runningRemap = job;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var result = new Color32[pixels.Length];
                PaletteMath.Remap(pixels, result, job.Centers, job.Mapped, job.Targets, job.Adjust);
                job.Result = result;
            }
            catch (Exception e) { job.Error = e.Message; }
            finally { job.Done = true; }
        });
    }

    private void Upload(Output o)
    {
        Source s = o.Src;
        try
        {
            // Sized to the downscaled readback size. Wrap, filter and aniso are copied from the
            // source so the variant samples the same way.
            var tex = new Texture2D(s.Width, s.Height, TextureFormat.RGBA32, true, false)
            {
                name = "SkinRecolor " + s.Name,
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = s.Tex.wrapMode,
                filterMode = s.Tex.filterMode,
                anisoLevel = s.Tex.anisoLevel
            };
            tex.SetPixels32(o.Result);
            // Mipmaps are generated, and the CPU copy is released because the texture is never
            // read again.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            o.Tex = tex;
        }
        catch (Exception e)
        {
            o.Failed = true;
            SkinRecolorPlugin.Log.LogWarning($"Uploading recolored texture '{s.Name}' failed: {e.Message}");
        }
    }

    private void Evict(float now)
    {
        keyBuffer.Clear();
        foreach (Output o in outputs.Values)
            if (!o.Running && (now - o.LastUsed > OutputTtl || o.Src.Tex == null)) keyBuffer.Add(o.Key);
        if (keyBuffer.Count > 0)
        {
            foreach (long key in keyBuffer)
            {
                Output o = outputs[key];
                outputs.Remove(key);
                if (o.Tex != null) UnityEngine.Object.Destroy(o.Tex);
                o.Tex = null;
            }
            // Fallbacks that point at evicted outputs are dropped, and the memo is cleared because
            // its keys may name removed outputs.
            List<long> dropped = new();
            foreach (var kv in fallbacks)
                if (kv.Value.Tex == null || !outputs.ContainsKey(kv.Value.Key)) dropped.Add(kv.Key);
            foreach (long k in dropped) fallbacks.Remove(k);
            memo.Clear();
        }
        idBuffer.Clear();
        foreach (var kv in sources)
        {
            Source s = kv.Value;
            // Unity's null check treats a destroyed texture as null, so sources of destroyed
            // textures are forgotten.
            if (s.Tex == null) { idBuffer.Add(kv.Key); continue; }
            // Pixels unused for PixelsTtl seconds are freed; a later analysis or remap queues a
            // new readback.
            if (s.Pixels != null && now - s.LastPixelUse > PixelsTtl) s.Pixels = null;
        }
        foreach (int id in idBuffer) sources.Remove(id);
    }

    private readonly struct MemoKey : IEquatable<MemoKey>
    {
        public readonly SlotFx Fx;
        public readonly int SourceId, HueQ;
        public MemoKey(SlotFx fx, int sourceId, int hueQ)
        {
            Fx = fx;
            SourceId = sourceId;
            HueQ = hueQ;
        }
        /// <summary>
        /// Fx is compared by reference, and its hash comes from RuntimeHelpers, so any Equals or
        /// GetHashCode override on SlotFx is ignored.
        /// </summary>
        public bool Equals(MemoKey o) => ReferenceEquals(Fx, o.Fx) && SourceId == o.SourceId && HueQ == o.HueQ;
        public override bool Equals(object obj) => obj is MemoKey o && Equals(o);
        public override int GetHashCode() => (RuntimeHelpers.GetHashCode(Fx) * 397 ^ SourceId) * 397 ^ HueQ;
    }
}
