/*
 * Rewrites the local player's outgoing skin sync arrays so that each skin's seed can be replaced
 * by another seed whose full simulation matches the real roll everywhere except the Hue stat,
 * which lands near the configured hue. Harmony hooks on the character sync and the gun RPC call
 * Rewrite, which only swaps in seeds already found and records what was sent in a per-gear
 * context. Tick drains queued baseline simulations, runs seed searches inside a shared 2 ms frame
 * budget and, once the profile has been still for half a second, lets Maintain decide when to
 * re-send. Found rolled/exact hue pairs are collected per slot by RebuildPairs and handed to
 * profiles through FillPairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;

namespace SkinRecolor
{
    /// <summary>
    /// Makes your recolor visible to players without the mod.
    ///
    /// The owner's outgoing skin syncs (Player.GetEquippedSkinsForSync for the character and
    /// Gun.SyncSkins_Rpc for weapons) are rewritten right before they go out: each skin's
    /// rolled seed is swapped for one whose Hue roll decodes to the configured hue, while the
    /// rest of the skin simulates exactly as the real roll does.
    ///
    /// Nothing is swapped unless the feature is on, the slot changes hue, and a matching seed
    /// has already been found. Anything else sends your real roll, which is identical to the
    /// mod not being there.
    /// </summary>
    internal sealed class VanillaHue
    {
        /// <summary>
        /// A candidate within 2.5 degrees of the goal ends the search at once, and a goal this
        /// close to the owned hue needs no swap at all.
        /// </summary>
        const float AcceptDegrees = 2.5f;
        /// <summary>
        /// Candidates within 7 degrees are kept as the best so far, and a goal further than this
        /// from anything the skin can roll is marked Unreachable without searching.
        /// </summary>
        const float FallbackDegrees = 7f;
        /// <summary>
        /// Shared by baselines and jobs: Tick restarts the clock once, so time spent on baselines
        /// is taken out of what RunJobs gets in the same frame.
        /// </summary>
        const double FrameBudgetMs = 2d;
        /// <summary>
        /// Per-job caps; whichever of the fast-decode count, the full-replay count or the elapsed
        /// time is reached first ends the job with its best result.
        /// </summary>
        const int MaxFastCandidates = 4000000;
        const int MaxFullEvaluations = 30000;
        const double MaxJobMs = 3000d;
        /// <summary>
        /// Seconds the profile must stay unchanged before detection, resyncs and searches run.
        /// </summary>
        const float StableDelay = 0.5f;
        /// <summary>
        /// Base resync wait, doubled per futile resync up to 32 times: 1.5, 3, 6, 12, 24, then 48
        /// seconds.
        /// </summary>
        const float ResyncCooldown = 1.5f;
        /// <summary>
        /// A newly found seed waits this long before Maintain re-sends it, so quick adjustments
        /// don't each produce a send.
        /// </summary>
        const float PairLeadTime = 0.75f;
        /// <summary>
        /// Seconds a published pair that is no longer sent stays in the published lists.
        /// </summary>
        const float PairLinger = 3f;
        /// <summary>
        /// Cap on cached baselines; PruneJobs also uses it as the count that trimmed results are
        /// cut down to.
        /// </summary>
        const int MaxBaselines = 256;
        /// <summary>
        /// Minimum gap in seconds between Maintain passes.
        /// </summary>
        const float CheckInterval = 0.25f;
        const int MaxCachedResults = 512;
        /// <summary>
        /// Each hue curve is sampled at 257 evenly spaced points, 0 through 256 over 256.
        /// </summary>
        const int CurveSamples = 256;

        /// <summary>
        /// The static Harmony hooks reach the live object through this; while it is null every hook
        /// returns without touching the array.
        /// </summary>
        internal static VanillaHue Instance;

        /// <summary>
        /// Counts nested FetchCharacter_ServerRpc calls on the current thread; while above zero,
        /// Rewrite only repeats earlier seeds.
        /// </summary>
        [ThreadStatic]
        static int targetedSendDepth;

        readonly SkinRecolorPlugin plugin;
        /// <summary>
        /// Keyed by the Unity instance ID of the player or gun whose sends are tracked.
        /// </summary>
        readonly Dictionary<int, GearContext> contexts = new Dictionary<int, GearContext>();
        /// <summary>
        /// Keyed by upgrade and owned seed, so the same skin and roll shares one baseline across
        /// gear.
        /// </summary>
        readonly Dictionary<SkinKey, Baseline> baselines = new Dictionary<SkinKey, Baseline>();
        /// <summary>
        /// Processed first-in first-out by Tick within the frame budget.
        /// </summary>
        readonly List<BaselineRequest> baselineQueue = new List<BaselineRequest>();
        /// <summary>
        /// Keyed by upgrade, owned seed and quantized goal; StartJob inserts a Pending entry before
        /// any search runs.
        /// </summary>
        readonly Dictionary<JobKey, SearchResult> results = new Dictionary<JobKey, SearchResult>();
        /// <summary>
        /// Index 0 is the oldest job, and RunJobs always works on it first.
        /// </summary>
        readonly List<SearchJob> jobs = new List<SearchJob>();
        /// <summary>
        /// Rebuilt on each Maintain pass from every record that is waiting on or using a result;
        /// jobs outside this set are dropped.
        /// </summary>
        readonly HashSet<JobKey> wanted = new HashSet<JobKey>();
        /// <summary>
        /// Scratch lists reused across calls so removal from the dictionaries happens after
        /// enumeration.
        /// </summary>
        readonly List<int> deadContexts = new List<int>();
        readonly List<JobKey> keyBuffer = new List<JobKey>();
        /// <summary>
        /// A shared scratch fingerprint that every replay after the first writes into and is then
        /// compared with a baseline's Print.
        /// </summary>
        readonly Fingerprint probe = new Fingerprint();
        readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// One array per slot, null when that slot has no pairs; replaced as a whole, never edited
        /// in place.
        /// </summary>
        SpoofPair[][] publishedPairs = new SpoofPair[Settings.TargetCount][];
        bool pairsDirty;
        float nextCheck;
        /// <summary>
        /// Starts far in the past so the first Tick already counts as quiet.
        /// </summary>
        float lastProfileChange = -1000f;
        float nextEnsure;
        bool warnedPostfix;
        bool warnedResync;
        Harmony harmony;
        MethodInfo gunSyncRpc;
        bool gunHooked;
        /// <summary>
        /// Pairs that stopped being produced but stay published until their Until time.
        /// </summary>
        readonly List<LingeringPair> lingering = new List<LingeringPair>();

        public VanillaHue(SkinRecolorPlugin plugin) { this.plugin = plugin; }

        public bool Available { get; private set; }
        public string UnavailableReason { get; private set; }

        public bool FeatureOn
        {
            // Needs the hooks installed and both the sharing and vanilla-visible settings on;
            // Evaluate returns None whenever this is false, so real rolls are sent.
            get { return Available && plugin.Settings.ShareMyColors.Value && plugin.Settings.VanillaVisible.Value; }
        }

        // ---- installation ----------------------------------------------------------------

        public void Install(Harmony h)
        {
            // Instance is set before any patch so a hook that fires during patching already finds
            // it.
            harmony = h;
            Instance = this;

            try
            {
                // The empty type array selects the parameterless overload.
                MethodInfo src = AccessTools.Method(typeof(Pigeon.Movement.Player), "GetEquippedSkinsForSync", new Type[0]);
                if (src == null)
                    throw new MissingMethodException("Player.GetEquippedSkinsForSync()");
                harmony.Patch(src, postfix: new HarmonyMethod(typeof(VanillaHue), "PlayerSkinsPostfix"));
            }
            catch (Exception e)
            {
                // Without the character hook, Available stays false and the rest of installation
                // is skipped.
                UnavailableReason = "couldn't hook the game's skin sync (" + e.Message + ")";
                SkinRecolorPlugin.Log.LogWarning("Show-hue-to-players-without-the-mod is off: " + UnavailableReason + ".");
                return;
            }

            // Late joiners get a targeted answer for player skins; track when a send is one of those.
            try
            {
                // Optional hook: when it is missing, late-join answers go through the broadcast
                // branch of Rewrite.
                MethodInfo fetch = AccessTools.Method(typeof(Pigeon.Movement.Player), "FetchCharacter_ServerRpc", new[] { typeof(ulong) });
                if (fetch != null)
                    harmony.Patch(fetch,
                        prefix: new HarmonyMethod(typeof(VanillaHue), "TargetedSendPrefix"),
                        finalizer: new HarmonyMethod(typeof(VanillaHue), "TargetedSendFinalizer"));
                else
                    SkinRecolorPlugin.Log.LogDebug("Player.FetchCharacter_ServerRpc not found; late-join answers are treated as broadcasts.");
            }
            catch (Exception e)
            {
                SkinRecolorPlugin.Log.LogDebug("Hooking Player.FetchCharacter_ServerRpc failed (" + e.Message + ").");
            }

            // Weapons: the broadcast path itself.
            gunSyncRpc = AccessTools.Method(typeof(Gun), "SyncSkins_Rpc", new[] { typeof(NativeArray<SkinInstance>) });
            try
            {
                if (gunSyncRpc == null)
                    throw new MissingMethodException("Gun.SyncSkins_Rpc(NativeArray<SkinInstance>)");
                harmony.Patch(gunSyncRpc, prefix: new HarmonyMethod(typeof(VanillaHue), "GunRpcPrefix"));
                // Gates gun resyncs and gun context creation.
                gunHooked = true;
            }
            catch (Exception e)
            {
                SkinRecolorPlugin.Log.LogWarning("Couldn't hook weapon skin sync (" + e.Message + "); only your character's hue will show to players without the mod.");
            }

            // Reached even when the weapon hook failed; only the character path is then active.
            Available = true;
            SkinRecolorPlugin.Log.LogInfo(gunHooked
                ? "Hooked the game's skin sync: your hue can show to players without the mod."
                : "Hooked the game's character skin sync (weapons not hooked).");
        }

        public void Shutdown()
        {
            // The patches stay installed, but with Instance null every hook returns early.
            if (Instance == this) Instance = null;
            contexts.Clear();
            jobs.Clear();
            baselineQueue.Clear();
        }

        public void OnProfileChanged()
        {
            // Restarts the quiet window, so Maintain and RunJobs pause for StableDelay.
            lastProfileChange = Time.unscaledTime;
            pairsDirty = true;
        }

        /// <summary>Publishes the current spoof pairs into a profile.</summary>
        public void FillPairs(ColorProfile profile)
        {
            // Copies references per slot; a null entry means that slot has no pairs.
            for (int i = 0; i < Settings.TargetCount; i++)
                profile.Pairs[i] = publishedPairs[i];
        }

        // ---- hooks -----------------------------------------------------------------------

        static void PlayerSkinsPostfix(Pigeon.Movement.Player __instance, NativeArray<SkinInstance> __result)
        {
            // The postfix writes into __result; NativeArray is a struct over a native buffer, so
            // indexer writes reach the same memory the game is about to send.
            VanillaHue v = Instance;
            if (v == null) return;
            // Any exception is caught and logged once so the game's own send still goes ahead.
            try { v.RewritePlayer(__instance, __result); }
            catch (Exception e) { v.WarnPostfix(e); }
        }

        /// <summary>
        /// Prefix and finalizer wrap the RPC; the finalizer also runs when the RPC throws, and the
        /// guard keeps the depth from going negative.
        /// </summary>
        static void TargetedSendPrefix() { targetedSendDepth++; }
        static void TargetedSendFinalizer() { if (targetedSendDepth > 0) targetedSendDepth--; }

        static void GunRpcPrefix(Gun __instance, NativeArray<SkinInstance> __0)
        {
            // Runs before the RPC body, including when Resync invokes the patched method by
            // reflection, so hand-built arrays are rewritten too.
            VanillaHue v = Instance;
            if (v == null) return;
            try { v.RewriteGun(__instance, __0); }
            catch (Exception e) { v.WarnPostfix(e); }
        }

        void WarnPostfix(Exception ex)
        {
            // Shared by both hooks; only the first failure of this instance is logged.
            if (warnedPostfix) return;
            warnedPostfix = true;
            SkinRecolorPlugin.Log.LogWarning("Skin sync rewrite failed (sent your real roll instead; shown once): " + ex);
        }

        // ---- main thread: detect & maintain ------------------------------------------------

        /// <summary>Postfix of character sync: same array the game is about to send.</summary>
        void RewritePlayer(Pigeon.Movement.Player player, NativeArray<SkinInstance> skins)
        {
            // Only the owning, local player's sends are changed; every entry uses slot 0.
            if (player == null || !player.IsOwner || player != SafeLocalPlayer()) return;
            GearContext ctx = GetContext(player, true);
            ctx.Owner = player;
            ctx.Gear = player.Character;
            Rewrite(ctx, skins, _ => 0); // character slot
        }

        void RewriteGun(Gun gun, NativeArray<SkinInstance> skins)
        {
            // Guns that aren't owned by the local player are left untouched.
            if (gun == null || !gun.IsOwner) return;
            Pigeon.Movement.Player owner = gun.Player;
            if (owner == null || owner != SafeLocalPlayer()) return;
            GearContext ctx = GetContext(gun, false);
            ctx.Owner = owner;
            ctx.Gun = gun;
            ctx.Gear = gun;
            // Computed once, so the lambda returns the same slot for every entry in the array.
            int slot = SlotOf(owner, gun);
            Rewrite(ctx, skins, _ => slot);
        }

        /// <summary>
        /// The single authority for what a send looks like: reads the real rolled seeds out
        /// of `skins`, substitutes seeds found so far (never waiting -- this runs inside a
        /// send), and records exactly what was sent for Tick to maintain.
        /// </summary>
        void Rewrite(GearContext ctx, NativeArray<SkinInstance> skins, Func<int, int> slotFor)
        {
            // A default NativeArray has no buffer and cannot be indexed.
            if (!skins.IsCreated) return;

            // A targeted answer doesn't replace ctx.Records and doesn't start new work; it only
            // repeats earlier choices.
            if (targetedSendDepth > 0)
            {
                // Targeted answer: repeat what was already sent for known records, add nothing new.
                for (int i = 0; i < skins.Length; i++)
                {
                    SkinInstance si = skins[i];
                    SentRecord rec = FindRecord(ctx, si);
                    // Matched on upgrade, real seed and instance ID, because the array still
                    // carries the real seed; entries with no match are left as they are.
                    if (rec != null && rec.SentSeed != si.seed)
                    {
                        si.seed = rec.SentSeed;
                        skins[i] = si;
                    }
                }
                return;
            }

            // A broadcast builds a fresh record list that replaces the previous one as the record
            // of what was last sent.
            List<SentRecord> built = new List<SentRecord>(skins.Length);
            for (int i = 0; i < skins.Length; i++)
            {
                SkinInstance si = skins[i];
                SentRecord rec = new SentRecord
                {
                    UpgradeId = si.upgradeID,
                    OwnedSeed = si.seed,
                    InstanceId = si.instanceID,
                    SentSeed = si.seed,
                    Slot = slotFor(i),
                    Skin = SafeSkin(si)
                };

                // Never wait for a search here: this may be inside a packet broadcast.
                SearchResult res;
                // Evaluate may queue a baseline or start a job here, but only a result that is
                // already Found changes the seed.
                if (Evaluate(rec, ctx.Gear, ctx.Owner, true, out res) == Want.Ready)
                {
                    si.seed = res.Seed;
                    skins[i] = si;
                    rec.SentSeed = res.Seed;
                    rec.SentHue = res.Hue;
                    rec.Spoofed = true;
                }
                built.Add(rec);
            }

            // Tick re-sends on its own schedule, never from this path.
            if (!SameSent(ctx.Records, built)) ctx.FutileResyncs = 0;
            ctx.Records = built;
            pairsDirty = true;
            plugin.Engine.RequestScan();
        }

        static SentRecord FindRecord(GearContext ctx, SkinInstance si)
        {
            // Linear scan; returns the first record whose three identifiers all match.
            for (int i = 0; i < ctx.Records.Count; i++)
            {
                SentRecord r = ctx.Records[i];
                if (r.UpgradeId == si.upgradeID && r.OwnedSeed == si.seed && r.InstanceId == si.instanceID)
                    return r;
            }
            return null;
        }

        static bool SameSent(List<SentRecord> a, List<SentRecord> b)
        {
            // Order matters: the same records in a different order count as different; InstanceId
            // and Slot are not compared.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].UpgradeId != b[i].UpgradeId || a[i].OwnedSeed != b[i].OwnedSeed || a[i].SentSeed != b[i].SentSeed)
                    return false;
            return true;
        }

        // ---- main thread: Tick -------------------------------------------------------------

        public void Tick()
        {
            // With no hooks installed nothing is ever queued, so there is nothing to maintain.
            if (!Available) return;
            float now = Time.unscaledTime;
            bool quiet = now - lastProfileChange >= StableDelay;

            // Contexts are purged first so no later step works on destroyed gear or a former local
            // player.
            PurgeDeadContexts();

            // ---- always: finish the baselines already queued.
            clock.Restart();
            // Baselines keep draining even while the profile is changing; the check runs before
            // each request, so one slow simulation can go past the budget.
            while (baselineQueue.Count > 0 && clock.Elapsed.TotalMilliseconds < FrameBudgetMs)
            {
                BaselineRequest req = baselineQueue[0];
                baselineQueue.RemoveAt(0);
                ComputeBaseline(req);
            }

            // Detection and new work only after you stop dragging.
            if (quiet && now >= nextCheck)
            {
                nextCheck = now + CheckInterval;
                Maintain(now);
            }

            // Searches only run while quiet, and they use whatever budget the baselines left.
            if (quiet)
                RunJobs();

            // An expired lingering pair forces a rebuild so it leaves the published lists.
            if (!pairsDirty && lingering.Count > 0)
            {
                for (int i = 0; i < lingering.Count; i++)
                    if (lingering[i].Until <= now) pairsDirty = true;
            }
            if (pairsDirty)
            {
                pairsDirty = false;
                RebuildPairs(now);
            }
        }

        void Maintain(float now)
        {
            // Every record below re-adds the keys it still needs; PruneJobs at the end drops
            // everything else.
            wanted.Clear();
            // aloneAsHost is true when hosting with at most one connected client, which blocks
            // resyncs and context creation.
            bool alive = NetworkLive(out bool aloneAsHost);

            foreach (KeyValuePair<int, GearContext> kv in contexts)
            {
                GearContext ctx = kv.Value;
                bool pending = false;
                bool changing = false;

                for (int i = 0; i < ctx.Records.Count; i++)
                {
                    SentRecord rec = ctx.Records[i];

                    SearchResult res;
                    Want w = Evaluate(rec, ctx.Gear, ctx.Owner, true, out res);
                    // res is null when Evaluate stopped at the baseline, so only records that
                    // reached a result keep a job alive.
                    if (res != null && (w == Want.Pending || w == Want.Ready))
                        wanted.Add(KeyOf(res, rec));

                    // A record still waiting holds back the resync for its whole context, so one
                    // send carries every swap.
                    if (w == Want.Pending) { pending = true; continue; }

                    // The seed that should go out is the found seed when Ready; otherwise it is
                    // the real seed, which undoes an earlier swap once the hue change goes away or
                    // the search fails.
                    int should = w == Want.Ready ? res.Seed : rec.OwnedSeed;
                    if (should != rec.SentSeed)
                    {
                        changing = true;
                        // A fresh spoof waits a beat so quick adjustments don't each get sent.
                        if (w == Want.Ready && now - res.FoundAt < PairLeadTime) pending = true;
                    }
                }

                // Re-send from here, not from Rewrite, which runs inside a send; back off
                // after repeated resyncs.
                float cooldown = ResyncCooldown * (1 << Math.Min(ctx.FutileResyncs, 5));
                // Example: after two futile resyncs the cooldown is 1.5 × 4 = 6 seconds since
                // LastResync.
                if (changing && !pending && alive && !aloneAsHost && now - ctx.LastResync >= cooldown)
                {
                    // Raised before the send; the resulting Rewrite resets it only if what goes
                    // out actually changed.
                    ctx.FutileResyncs++;
                    Resync(ctx, now);
                }
            }

            if (FeatureOn && alive && !aloneAsHost && now >= nextEnsure && AnyHueChange())
            {
                // Worn gear that holds a hue change but hasn't reported in yet. Never while
                // you're hosting alone: there's no one to tell.
                nextEnsure = now + 3f;
                EnsureLocalContexts(now);
            }

            // Runs after every context has added its keys to wanted.
            PruneJobs();
        }

        void PruneJobs()
        {
            // Jobs nobody is waiting on anymore -> drop
            for (int i = jobs.Count - 1; i >= 0; i--)
            {
                SearchJob job = jobs[i];
                // Removing the result with its job means a later Evaluate starts the search over
                // instead of finding a stale Pending entry.
                if (!wanted.Contains(job.Key))
                {
                    jobs.RemoveAt(i);
                    results.Remove(job.Key);
                }
            }
            // Finished results are cached until there are more than 512.
            if (results.Count <= MaxCachedResults) return;

            // Finished results nobody is waiting on are trimmed
            keyBuffer.Clear();
            foreach (KeyValuePair<JobKey, SearchResult> kv in results)
                if (kv.Value.State != SearchState.Pending && !wanted.Contains(kv.Key))
                    keyBuffer.Add(kv.Key);
            // Pending results are never trimmed here; finished ones nobody wants are removed until
            // the count is down to 256.
            for (int i = 0; i < keyBuffer.Count && results.Count > MaxBaselines; i++)
                results.Remove(keyBuffer[i]);
        }

        void EnsureLocalContexts(float now)
        {
            Pigeon.Movement.Player p = SafeLocalPlayer();
            // Only a spawned, owned local player gets a context created for it.
            if (p == null || !p.IsSpawned || !p.IsOwner) return;

            int pid = p.GetInstanceID();
            // A character with no context yet gets one, and the resync makes the hooked send fill
            // in its records.
            if (!contexts.ContainsKey(pid))
            {
                GearContext ctx = GetContext(p, true);
                ctx.Owner = p;
                ctx.Gear = p.Character;
                Resync(ctx, now);
            }

            // Guns are only handled when their RPC is hooked, because Resync sends them through
            // that RPC.
            if (!gunHooked) return;
            IGear[] gear = p.Gear;
            if (gear == null) return;
            for (int i = 0; i < gear.Length; i++)
            {
                Gun g = gear[i] as Gun;
                if (g == null || !g.IsSpawned || !g.IsOwner) continue;
                int gid = g.GetInstanceID();
                if (contexts.ContainsKey(gid)) continue;
                // Guns with no active skins have nothing to send.
                if (g.ActiveSkins == null || g.ActiveSkins.Count == 0) continue;
                GearContext ctx = GetContext(g, false);
                ctx.Owner = p;
                ctx.Gun = g;
                ctx.Gear = g;
                Resync(ctx, now);
            }
        }

        /// <summary>Re-send with whatever the next send produces.</summary>
        void Resync(GearContext ctx, float now)
        {
            // Set before trying, so a failed send still waits out the cooldown.
            ctx.LastResync = now;
            try
            {
                if (ctx.IsCharacter)
                {
                    Pigeon.Movement.Player p = ctx.Owner;
                    if (p != null && p.IsSpawned && p.IsOwner && p.Character != null)
                        p.SyncSkins();
                }
                else
                {
                    Gun g = ctx.Gun;
                    if (g != null && g.IsSpawned && g.IsOwner && gunHooked)
                    {
                        // Must be the owner's array (the only side with seeds).
                        object array = BuildGunSkinsByHand(g);
                        gunSyncRpc.Invoke(g, new object[] { array });
                    }
                }
            }
            catch (Exception e)
            {
                if (!warnedResync)
                {
                    warnedResync = true;
                    // Reflection wraps the RPC's own exception, so the inner one is shown when
                    // present.
                    Exception inner = e as TargetInvocationException;
                    Exception show = inner != null && inner.InnerException != null ? inner.InnerException : e;
                    SkinRecolorPlugin.Log.LogWarning("Re-sending skins failed (shown once): " + show.Message);
                }
            }
        }

        /// <summary>The gun's active skins as the array SyncSkins_Rpc takes.</summary>
        static object BuildGunSkinsByHand(Gun gun)
        {
            List<SkinInstance> active = gun.ActiveSkins;
            // A Temp native array filled from the gun's active skins; boxed as object for
            // MethodInfo.Invoke.
            NativeArray<SkinInstance> arr = new NativeArray<SkinInstance>(active.Count, Allocator.Temp);
            for (int i = 0; i < active.Count; i++) arr[i] = active[i];
            return arr;
        }

        // ---- evaluation --------------------------------------------------------------------

        Want Evaluate(SentRecord rec, IUpgradable gear, Pigeon.Movement.Player owner,
                      bool enqueue, out SearchResult result)
        {
            // Returns None to send the real roll, Pending to wait, Ready when result holds a found
            // seed, and Fail when no swap is possible; enqueue false is the prediction pass, which
            // starts no new work.
            result = null;
            if (!FeatureOn || rec.InstanceId == 0 || rec.Skin == null) return Want.None;

            TargetColor target = plugin.BaseProfile.Get(rec.Slot);
            // The slot's target comes from the base profile; Slot 0 is the character.
            if (!target.ChangesHue) return Want.None;   // no hue change, nothing to do

            Baseline baseline = GetBaseline(rec, gear, owner, enqueue);
            // A missing baseline counts as Pending; with enqueue false it is never created.
            if (baseline == null || !baseline.Ready) return Want.Pending;
            if (!baseline.Ok) return Want.Fail;

            // The goal is derived from the roll's own hue; example: own hue 0.10 turns, goal
            // 0.105, distance 1.8 degrees, which is within AcceptDegrees, so None.
            float goal = target.FinalHue(baseline.OwnHue);
            if (TurnDistance(goal, baseline.OwnHue) * 360f <= AcceptDegrees) return Want.None;

            // Goals that round to the same hundredth of a degree share one job and result.
            JobKey key = new JobKey { UpgradeId = rec.UpgradeId, Seed = rec.OwnedSeed, TargetQ = Quantize(goal) };
            if (!results.TryGetValue(key, out result))
            {
                if (!enqueue) return Want.Pending; // prediction pass: ordinary wait, no new work
                result = StartJob(key, baseline, goal, gear, owner);
            }

            switch (result.State)
            {
                case SearchState.Pending:  return Want.Pending;
                case SearchState.Found:    return Want.Ready;
                default:                   return Want.Fail;
            }
        }

        static JobKey KeyOf(SearchResult r, SentRecord rec)
        { return new JobKey { UpgradeId = rec.UpgradeId, Seed = rec.OwnedSeed, TargetQ = Quantize(r.Target) }; }

        // ---- baselines ---------------------------------------------------------------------

        Baseline GetBaseline(SentRecord rec, IUpgradable gear, Pigeon.Movement.Player owner, bool enqueue)
        {
            // The seed is the real one, so a baseline describes the roll the player owns.
            SkinKey key = new SkinKey { UpgradeId = rec.UpgradeId, Seed = rec.OwnedSeed };
            Baseline b;
            if (baselines.TryGetValue(key, out b)) return b;
            // Creation needs both gear and owner, because the simulation runs against them.
            if (!enqueue || gear == null || owner == null) return null;

            if (baselines.Count >= MaxBaselines) PruneBaselines();
            // The placeholder is stored before it is computed so repeated calls find it instead of
            // queueing the same skin again; Ready stays false until ComputeBaseline finishes.
            b = new Baseline();
            baselines[key] = b;
            baselineQueue.Add(new BaselineRequest { Key = key, Skin = rec.Skin, Gear = gear,
                                                    Owner = owner, Baseline = b });
            return b;
        }

        /// <summary>Keeps only baselines still used by a sent record, a queued request or a job.</summary>
        void PruneBaselines()
        {
            // If every cached baseline is still in use, none are dropped and the cache can grow
            // past MaxBaselines.
            HashSet<SkinKey> keep = new HashSet<SkinKey>();
            foreach (KeyValuePair<int, GearContext> kv in contexts)
                foreach (SentRecord r in kv.Value.Records)
                    keep.Add(new SkinKey { UpgradeId = r.UpgradeId, Seed = r.OwnedSeed });
            foreach (BaselineRequest r in baselineQueue)
                keep.Add(r.Key);
            foreach (SearchJob j in jobs)
                keep.Add(new SkinKey { UpgradeId = j.Key.UpgradeId, Seed = j.Key.Seed });

            List<SkinKey> drop = new List<SkinKey>();
            foreach (KeyValuePair<SkinKey, Baseline> kv in baselines)
                if (!keep.Contains(kv.Key)) drop.Add(kv.Key);
            for (int i = 0; i < drop.Count; i++) baselines.Remove(drop[i]);
        }

        void ComputeBaseline(BaselineRequest req)
        {
            Baseline b = req.Baseline;
            // Dead gear or a missing owner removes the placeholder, so a later Evaluate queues it
            // again instead of seeing a permanent Pending.
            if (!IsAlive(req.Gear) || req.Owner == null) { baselines.Remove(req.Key); return; }
            try
            {
                // Every failure path calls Finish with a reason; a failed baseline stays cached,
                // so that skin and roll aren't simulated again until it is pruned.
                SkinPlan plan = SkinSandbox.GetPlan(req.Skin);
                b.Plan = plan;
                if (!plan.Supported)
                {
                    Finish(b, false, plan.Reason);
                    return;
                }

                Fingerprint first = new Fingerprint();
                SandboxResult res;
                string error;
                if (!SkinSandbox.Run(plan, req.Key.Seed, req.Gear, req.Owner, first, out res, out error))
                {
                    Finish(b, false, "couldn't simulate this skin (" + error + ")");
                    return;
                }
                // With a fast hue index, zero materials before the hue roll means the hue reaches
                // nothing; the slow path checks the same thing with HueVaries.
                if (float.IsNaN(res.Hue) || (plan.FastHueIndex > 0 && res.MaterialsBeforeHue == 0))
                {
                    Finish(b, false, "this skin's Hue roll doesn't reach any of its materials");
                    return;
                }

                b.OwnHue = res.Hue;
                b.Print = first.Clone();

                // A second run must reproduce everything, or this skin can't be compared at all
                SandboxResult second;
                // The second run writes into probe and must match the first run's fingerprint and
                // hue, because searches compare candidates against this Print.
                if (!SkinSandbox.Run(plan, req.Key.Seed, req.Gear, req.Owner, probe, out second, out error)
                    || !probe.Matches(b.Print) || !SameHue(second.Hue, res.Hue))
                {
                    Finish(b, false, "this skin doesn't simulate the same way twice, so it can't be compared");
                    return;
                }

                if (plan.FastHueIndex <= 0 && !HueVaries(plan, req, res.Hue))
                {
                    Finish(b, false, "this skin's Hue roll doesn't reach any of its materials");
                    return;
                }

                if (plan.FastHueIndex > 0)
                {
                    // The fast decode needs the hue in force before the roll; NaN falls back to 0.
                    b.DefaultHue = float.IsNaN(res.PreHue) ? 0f : res.PreHue;
                    // Candidates are decoded cheaply only when that decode reproduces the
                    // simulated hue of the real seed within 1e-5.
                    b.FastOk = Mathf.Abs(SkinSandbox.FastHue(plan, req.Key.Seed, b.DefaultHue) - res.Hue) < 1e-5f;
                    // A hue stat whose chance is below 1 can leave the default hue in place, so
                    // that hue also counts as reachable.
                    b.DefaultReachable = plan.FastHue.chance < 1f;
                }

                // Built last, once the baseline is known to be usable.
                BuildReach(b, plan);
                Finish(b, true, null);
            }
            catch (Exception e)
            {
                Finish(b, false, "couldn't simulate this skin (" + e.Message + ")");
            }
        }

        static bool SameHue(float a, float b)
        { return Mathf.Abs(a - b) < 1e-5f || (float.IsNaN(a) && float.IsNaN(b)); }

        /// <summary>Checks that other seeds actually roll a different hue.</summary>
        bool HueVaries(SkinPlan plan, BaselineRequest req, float ownHue)
        {
            // Up to 32 seeds derived from the real one; the zero check matters because xorshift
            // keeps a zero state at zero.
            uint rng = unchecked((uint)(req.Key.Seed ^ 0x51ED270B));
            if (rng == 0u) rng = 1u;
            for (int i = 0; i < 32; i++)
            {
                int candidate = NextCandidate(ref rng);
                SandboxResult res;
                string error;
                if (!SkinSandbox.Run(plan, candidate, req.Gear, req.Owner, probe, out res, out error))
                    return false;
                // Any candidate more than 1e-4 turns (about 0.04 degrees) away proves the hue
                // depends on the seed; a failed simulation counts as no variation.
                if (!float.IsNaN(res.Hue) && TurnDistance(res.Hue, ownHue) > 1e-4f) return true;
            }
            return false;
        }

        static void Finish(Baseline b, bool ok, string reason)
        {
            b.Ok = ok;
            b.Reason = reason;
            // Ready is set last, after Ok and Reason, so readers that check Ready see a complete
            // result.
            b.Ready = true;
        }

        /// <summary>
        /// Samples each hue stat's curve into a piecewise-linear table and records the
        /// range of hues the skin can roll (including the default hue when it is reachable).
        /// </summary>
        static void BuildReach(Baseline b, SkinPlan plan)
        {
            // Bounds are kept in raw turns across every curve's samples.
            float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
            foreach (SkinUpgradeProperty_Hue prop in plan.HueProps)
            {
                float[] v = new float[CurveSamples + 1];
                for (int i = 0; i <= CurveSamples; i++)
                {
                    v[i] = prop.curve.Evaluate(i / (float)CurveSamples);
                    lowest = Mathf.Min(lowest, v[i]);
                    highest = Mathf.Max(highest, v[i]);
                }
                b.Curves.Add(v);
            }
            if (b.DefaultReachable)
            {
                lowest = Mathf.Min(lowest, b.DefaultHue);
                highest = Mathf.Max(highest, b.DefaultHue);
            }
            // A spread of at least 0.999 turns means every hue can be rolled.
            b.ReachAll = highest - lowest >= 0.999f;
            b.ReachMinDeg = Mathf.Repeat(lowest, 1f) * 360f;
            // Example: samples from 0.2 to 0.6 give 72–216 degrees; a top of exactly 1.0 wraps to
            // 0, which the next line turns into 360.
            b.ReachMaxDeg = Mathf.Repeat(highest, 1f) * 360f;
            if (!b.ReachAll && Mathf.Approximately(b.ReachMaxDeg, 0f) && highest > lowest) b.ReachMaxDeg = 360f;
        }

        static float ReachDistance(Baseline b, float target)
        {
            // The distance starts at a full turn and shrinks over every segment between
            // neighbouring samples.
            float best = 1f;
            for (int c = 0; c < b.Curves.Count; c++)
            {
                float[] v = b.Curves[c];
                for (int i = 0; i + 1 < v.Length; i++)
                {
                    float lo = Mathf.Min(v[i], v[i + 1]), hi = Mathf.Max(v[i], v[i + 1]);
                    if (hi - lo >= 1f) return 0f;           // a full turn's worth of values, anything rolls
                    // Shifts the target into the window from lo to just under lo + 1, so the gap
                    // is measured past hi or around the wrap back to lo.
                    float t = lo + Mathf.Repeat(target - lo, 1f);
                    // Example: lo 0.2, hi 0.3, target 0.9 gives t 0.9 and d = min(0.6, 0.3) = 0.3
                    // turns.
                    float d = t <= hi ? 0f : Mathf.Min(t - hi, lo + 1f - t);
                    if (d < best) best = d;
                    if (best <= 0f) return 0f;
                }
            }
            // The default hue is checked as a single reachable point.
            if (b.DefaultReachable) best = Mathf.Min(best, TurnDistance(b.DefaultHue, target));
            return best;
        }

        // ---- search ------------------------------------------------------------------------

        SearchResult StartJob(JobKey key, Baseline b, float target, IUpgradable gear, Pigeon.Movement.Player owner)
        {
            SearchResult result = new SearchResult { State = SearchState.Pending, Target = target };
            // Stored before any early return so Evaluate finds the entry, Unreachable included, on
            // later calls.
            results[key] = result;

            // 7 degrees is about 0.0194 turns.
            const float tolerance = FallbackDegrees / 360f;
            if (ReachDistance(b, target) > tolerance)
            {
                result.State = SearchState.Unreachable;
                result.Reason = b.ReachAll
                    ? "this skin can't roll that hue"
                    : string.Format("this skin only rolls hues {0:0}\u00b0\u2013{1:0}\u00b0 (in Override terms)",
                        b.ReachMinDeg, b.ReachMaxDeg);
                return result;
            }

            // The seed is a hash of the key, so restarting the same job tries the same candidates
            // in the same order; zero is replaced because xorshift would stay at zero.
            uint rng = unchecked((uint)(key.UpgradeId * 73856093 ^ key.Seed * 19349663 ^ key.TargetQ * 83492791 ^ (int)0x9E3779B9));
            if (rng == 0u) rng = 0x01234567u;
            jobs.Add(new SearchJob { Key = key, Baseline = b, Target = target, Rng = rng, Gear = gear, Owner = owner, Result = result });
            return result;
        }

        /// <summary>Time- and work-bounded; works on the oldest job first.</summary>
        void RunJobs()
        {
            while (jobs.Count > 0)
            {
                // The clock was restarted in Tick, so this is time already spent this frame,
                // baselines included.
                double t0 = clock.Elapsed.TotalMilliseconds;
                if (t0 >= FrameBudgetMs) return;

                SearchJob job = jobs[0];
                // Jobs whose gear was destroyed or whose owner is gone are dropped with their
                // result, so a later Evaluate starts them over.
                if (!IsAlive(job.Gear) || job.Owner == null)
                {
                    jobs.RemoveAt(0);
                    results.Remove(job.Key);
                    continue;
                }

                // endMs is an absolute reading on the same clock, so Step stops when the whole
                // frame budget is used.
                bool done = Step(job, FrameBudgetMs);
                job.SpentMs += clock.Elapsed.TotalMilliseconds - t0;
                // Progress is the largest of the three ratios toward the caps.
                job.Result.Progress = Mathf.Clamp01(Mathf.Max(job.Fast / (float)MaxFastCandidates,
                    job.Full / (float)MaxFullEvaluations, (float)(job.SpentMs / MaxJobMs)));

                if (done || job.Fast >= MaxFastCandidates || job.Full >= MaxFullEvaluations || job.SpentMs >= MaxJobMs)
                {
                    // A job that hit a cap concludes with its best candidate, or NotFound when it
                    // has none; a job that finished in Step has already set its state.
                    if (!done) Conclude(job);
                    jobs.RemoveAt(0);
                }
            }
        }

        /// <summary>True when the job reached a final outcome during this step.</summary>
        bool Step(SearchJob job, double endMs)
        {
            Baseline b = job.Baseline;
            const float foundDistance = AcceptDegrees / 360f;
            const float acceptDistance = FallbackDegrees / 360f;
            // With a working fast decode, 256 candidates are tried between clock checks; otherwise
            // every candidate needs a full replay, and the clock is checked after each one.
            int burst = b.FastOk ? 256 : 1;

            while (clock.Elapsed.TotalMilliseconds < endMs)
            {
                for (int i = 0; i < burst; i++)
                {
                    int cand = NextCandidate(ref job.Rng);
                    // The real seed is skipped because it already rolls the hue that is being
                    // replaced.
                    if (cand == job.Key.Seed) continue; // the one that already failed

                    float hue; float dist;
                    if (b.FastOk)
                    {
                        job.Fast++;
                        hue = SkinSandbox.FastHue(b.Plan, cand, b.DefaultHue);
                        dist = TurnDistance(hue, job.Target);
                        // Only candidates within 7 degrees that beat the current best go on to the
                        // full replay.
                        if (dist > acceptDistance || (job.HaveBest && dist >= job.BestErr)) continue;

                        // Only candidates whose decoded hue matches get the full replay.
                        SandboxResult res;
                        string error;
                        if (!SkinSandbox.Run(b.Plan, cand, job.Gear, job.Owner, probe, out res, out error))
                            return Fail(job, error);
                        job.Full++;
                        // The candidate is kept only if the full replay confirms the decoded hue
                        // and reproduces the baseline's fingerprint, which means every other
                        // modifier rolls exactly as the real seed does.
                        if (Mathf.Abs(res.Hue - hue) > 1e-4f || !probe.Matches(b.Print)) continue;
                    }
                    else
                    {
                        SandboxResult res;
                        string error;
                        if (!SkinSandbox.Run(b.Plan, cand, job.Gear, job.Owner, probe, out res, out error))
                            return Fail(job, error);
                        job.Full++;
                        hue = res.Hue;
                        dist = TurnDistance(hue, job.Target);
                        if (float.IsNaN(hue) || dist > acceptDistance || (job.HaveBest && dist >= job.BestErr)) continue;
                        if (!probe.Matches(b.Print)) continue;
                    }

                    // Improvement is strict, so the first candidate at a given error stays the
                    // best.
                    job.HaveBest = true;
                    job.BestSeed = cand;
                    job.BestErr = dist;
                    job.BestHue = hue;
                    // A best within 2.5 degrees ends the search at once; anything between 2.5 and
                    // 7 degrees only becomes the answer when a cap is hit.
                    if (dist <= foundDistance)
                    {
                        Conclude(job);
                        return true;
                    }
                }

                // Caps are checked once per burst, so the fast count can overshoot by up to 255.
                if (job.Fast >= MaxFastCandidates || job.Full >= MaxFullEvaluations) return false;
            }
            return false;
        }

        static bool Fail(SearchJob job, string error)
        {
            job.Result.State = SearchState.Failed;
            job.Result.Reason = "couldn't simulate this skin (" + error + ")";
            job.Result.Progress = 1f;
            // Returning true makes RunJobs remove the job without calling Conclude.
            return true;
        }

        void Conclude(SearchJob job)
        {
            SearchResult r = job.Result;
            r.Progress = 1f;
            if (job.HaveBest)
            {
                // One last replay of the owned roll re-proves it still simulates as it did.
                SandboxResult res;
                string error;
                // The real seed is replayed once more; if it no longer matches the baseline, the
                // found seed cannot be trusted to match either.
                if (!SkinSandbox.Run(job.Baseline.Plan, job.Key.Seed, job.Gear, job.Owner, probe, out res, out error)
                    || !probe.Matches(job.Baseline.Print) || !SameHue(res.Hue, job.Baseline.OwnHue))
                {
                    r.State = SearchState.Failed;
                    // error is null when the replay itself succeeded but did not match.
                    r.Reason = error != null
                        ? "couldn't simulate this skin (" + error + ")"
                        : "this skin doesn't simulate the same way twice, so it can't be compared";
                }
                else
                {
                    r.State = SearchState.Found;
                    r.Seed = job.BestSeed;
                    r.Hue = job.BestHue;
                    r.ErrorDegrees = job.BestErr * 360f;
                    // Maintain measures PairLeadTime from this moment.
                    r.FoundAt = Time.unscaledTime;
                    pairsDirty = true; // let the next cycle show it
                }
            }
            else
            {
                r.State = SearchState.NotFound;
                r.Reason = "no roll of this skin lands on that hue without changing its other modifiers";
            }
        }

        /// <summary>Marsaglia xorshift32: a non-zero state stays non-zero, period 2^32-1.</summary>
        static int NextCandidate(ref uint state)
        {
            uint x = state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            state = x;
            // The cast can give negative values, so candidates cover the whole int range.
            return (int)x;
        }

        static int Quantize(float turns)
        {
            // Hundredths of a degree in 0–35999; the modulo folds a value that rounds up to 36000
            // back to 0, and 0.25 turns gives 9000.
            return Mathf.RoundToInt(Mathf.Repeat(turns, 1f) * 36000f) % 36000;
        }

        internal static float TurnDistance(float a, float b)
        {
            // Shortest distance around the circle, from 0 to 0.5 turns; example: 0.95 and 0.05
            // give Repeat(1.4, 1) = 0.4, minus 0.5 gives 0.1.
            return Mathf.Abs(Mathf.Repeat(a - b + 0.5f, 1f) - 0.5f);
        }

        // ---- publishing --------------------------------------------------------------------

        void RebuildPairs(float now)
        {
            // For each slot, collects pairs of the hue a vanilla roll shows and the exact hue the
            // profile wants for that roll.
            List<SpoofPair>[] lists = new List<SpoofPair>[Settings.TargetCount];
            ColorProfile profile = plugin.BaseProfile;

            foreach (KeyValuePair<int, GearContext> kv in contexts)
            {
                GearContext ctx = kv.Value;
                for (int i = 0; i < ctx.Records.Count; i++)
                {
                    SentRecord rec = ctx.Records[i];
                    Baseline b;
                    // Records without a ready, usable baseline have no own hue to derive the exact
                    // hue from.
                    if (!baselines.TryGetValue(new SkinKey { UpgradeId = rec.UpgradeId, Seed = rec.OwnedSeed }, out b)
                        || !b.Ready || !b.Ok) continue;

                    int slot = ColorProfile.ClampSlot(rec.Slot);
                    float exact = profile.Get(slot).FinalHue(b.OwnHue);

                    // A seed that is being sent now gets its pair.
                    if (rec.Spoofed && rec.SentSeed != rec.OwnedSeed)
                        AddPair(lists, slot, rec.SentHue, exact);

                    SearchResult res;
                    // The prediction pass also publishes a found seed that has not been sent yet,
                    // so the pair is already in place when Maintain re-sends.
                    if (Evaluate(rec, ctx.Gear, ctx.Owner, false, out res) == Want.Ready
                        && res.Seed != rec.SentSeed)
                        AddPair(lists, slot, res.Hue, exact);
                }
            }

            // A pair that stops being sent lingers a little while before it's dropped
            List<SpoofPair>[] expired = null;
            for (int i = lingering.Count - 1; i >= 0; i--)
            {
                LingeringPair lp = lingering[i];
                if (lp.Until <= now)
                {
                    lingering.RemoveAt(i);
                    if (expired == null) expired = new List<SpoofPair>[Settings.TargetCount];
                    // Pairs whose time ran out are kept aside so the loop below doesn't linger
                    // them again.
                    AddPair(expired, lp.Slot, lp.Pair.Rolled, lp.Pair.Exact);
                }
                else AddPair(lists, lp.Slot, lp.Pair.Rolled, lp.Pair.Exact);
            }
            for (int s = 0; s < Settings.TargetCount; s++)
            {
                SpoofPair[] old = publishedPairs[s];
                if (old == null) continue;
                for (int p = 0; p < old.Length; p++)
                {
                    // Old pairs that are still being produced are carried over as they are.
                    if (ContainsRolled(lists[s], old[p].Rolled)) continue;   // already being spoofed now
                    if (expired != null && ContainsRolled(expired[s], old[p].Rolled)) continue;
                    // An old pair that disappeared lingers for PairLinger seconds.
                    lingering.Add(new LingeringPair { Slot = s, Pair = old[p], Until = now + PairLinger });
                    AddPair(lists, s, old[p].Rolled, old[p].Exact);
                }
            }

            SpoofPair[][] fresh = new SpoofPair[Settings.TargetCount][];
            bool changed = false;
            for (int s = 0; s < Settings.TargetCount; s++)
            {
                fresh[s] = lists[s] != null && lists[s].Count > 0 ? lists[s].ToArray() : null;
                if (!SamePairs(fresh[s], publishedPairs[s])) changed = true;
            }
            // Publishing and the local profile rebuild only happen when some slot actually
            // changed.
            if (!changed) return;

            publishedPairs = fresh;
            plugin.RebuildLocalProfile(false);
        }

        static void AddPair(List<SpoofPair>[] lists, int slot, float rolled, float exact)
        {
            List<SpoofPair> list = lists[slot] ?? (lists[slot] = new List<SpoofPair>());
            // At most 8 pairs per slot; a rolled hue within 1e-6 of one already listed is skipped.
            if (list.Count >= 8 || ContainsRolled(list, rolled)) return;
            list.Add(new SpoofPair { Rolled = rolled, Exact = exact });
        }

        static bool ContainsRolled(List<SpoofPair> list, float rolled)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
                if (Mathf.Abs(list[i].Rolled - rolled) < 1e-6f) return true;
            return false;
        }

        static bool SamePairs(SpoofPair[] a, SpoofPair[] b)
        {
            // Null and empty arrays compare equal; otherwise order and exact float values must
            // match.
            int ca = a == null ? 0 : a.Length, cb = b == null ? 0 : b.Length;
            if (ca != cb) return false;
            for (int i = 0; i < ca; i++)
                if (a[i].Rolled != b[i].Rolled || a[i].Exact != b[i].Exact) return false;
            return true;
        }

        // ---- report card -------------------------------------------------------------------

        public void Describe(List<string> lines)
        {
            lines.Clear();
            if (!Available)
            {
                // Shown when Install failed to hook the character sync.
                lines.Add("Unavailable: " + (UnavailableReason ?? "the game's skin sync couldn't be hooked") + ".");
                return;
            }
            if (!FeatureOn) return;

            List<GearContext> ordered = new List<GearContext>(contexts.Values);
            // Character contexts are listed before gun contexts.
            ordered.Sort(delegate(GearContext a, GearContext b) { return a.IsCharacter == b.IsCharacter ? 0 : (a.IsCharacter ? -1 : 1); });
            foreach (GearContext ctx in ordered)
            foreach (SentRecord rec in ctx.Records)
            {
                // Records that Evaluate would skip are left out of the report.
                if (rec.InstanceId == 0 || rec.Skin == null) continue;
                string slot = Settings.TargetNames[ColorProfile.ClampSlot(rec.Slot)];
                string skin = SkinName(rec.Skin);
                lines.Add(slot + " \u2013 " + skin + ": " + StatusOf(rec, ctx));
            }
            if (lines.Count == 0)
                lines.Add("Waiting for the game to send your skins (happens when you spawn, switch gear or someone joins).");
        }

        string StatusOf(SentRecord rec, GearContext ctx)
        {
            TargetColor target = plugin.BaseProfile.Get(rec.Slot);
            if (!target.ChangesHue)
                return rec.SentSeed == rec.OwnedSeed ? "normal (no hue change)" : "putting your real roll back...";

            Baseline b;
            baselines.TryGetValue(new SkinKey { UpgradeId = rec.UpgradeId, Seed = rec.OwnedSeed }, out b);
            if (b == null || !b.Ready) return "checking this skin...";
            if (!b.Ok) return "<color=#ff9a6a>can't: " + b.Reason + "</color>";

            float goal = target.FinalHue(b.OwnHue);
            if (TurnDistance(goal, b.OwnHue) * 360f <= AcceptDegrees)
                return "your real roll already shows this hue";

            // Mirrors Evaluate's checks without queueing or starting anything.
            JobKey key = new JobKey { UpgradeId = rec.UpgradeId, Seed = rec.OwnedSeed, TargetQ = Quantize(goal) };
            SearchResult r;
            // No result yet means Maintain hasn't evaluated this goal, which only happens once the
            // profile is quiet.
            if (!results.TryGetValue(key, out r)) return "waiting for you to stop dragging...";
            switch (r.State)
            {
                case SearchState.Pending:
                    return string.Format("searching for a matching roll... {0}%", Mathf.RoundToInt(r.Progress * 100f));
                case SearchState.Found:
                    // Errors under 0.5 degrees are reported as exact.
                    string how = r.ErrorDegrees < 0.5f ? "exact" : string.Format("within {0:0.0}\u00b0", r.ErrorDegrees);
                    return rec.SentSeed == r.Seed
                        ? "<color=#8fe08f>visible (" + how + ")</color>"
                        : "found a match (" + how + "), sending...";
                default:
                    return "<color=#ff9a6a>can't: " + (r.Reason ?? "no match") + "</color>";
            }
        }

        static string SkinName(SkinUpgrade skin)
        {
            try
            {
                string name = ((Upgrade)skin).Name;
                if (!string.IsNullOrEmpty(name))
                    return name.Replace("<", "<\u200b");
            }
            catch { }
            // Falls back to the Unity object name when Name is empty or throws.
            return skin.name;
        }

        // ---- keys & lifetime ---------------------------------------------------------------

        struct SkinKey : IEquatable<SkinKey>
        {
            public int UpgradeId, Seed;
            public bool Equals(SkinKey o) { return UpgradeId == o.UpgradeId && Seed == o.Seed; }
            public override bool Equals(object obj) { return obj is SkinKey && Equals((SkinKey)obj); }
            public override int GetHashCode() { return unchecked(UpgradeId * 397 ^ Seed); }
        }

        struct JobKey : IEquatable<JobKey>
        {
            public int UpgradeId, Seed, TargetQ;
            public bool Equals(JobKey o) { return UpgradeId == o.UpgradeId && Seed == o.Seed && TargetQ == o.TargetQ; }
            public override bool Equals(object obj) { return obj is JobKey && Equals((JobKey)obj); }
            public override int GetHashCode() { return unchecked((UpgradeId * 397 ^ Seed) * 397 ^ TargetQ); }
        }

        public enum SearchState { Pending, Found, NotFound, Unreachable, Failed }

        /// <summary>
        /// None and Fail both send the real roll; Pending waits; Ready swaps in the found seed.
        /// </summary>
        enum Want { None, Pending, Ready, Fail }

        sealed class Baseline
        {
            /// <summary>
            /// Ready means computed; Ok means usable, and Reason explains why not.
            /// </summary>
            public bool Ready, Ok;
            public string Reason;
            public SkinPlan Plan;
            /// <summary>
            /// OwnHue is the real seed's simulated hue; DefaultHue is the hue before the roll, used
            /// by the fast decode.
            /// </summary>
            public float OwnHue, DefaultHue;
            public bool FastOk;
            /// <summary>
            /// The fingerprint of the real seed's full simulation that every candidate must
            /// reproduce.
            /// </summary>
            public Fingerprint Print;
            /// <summary>
            /// One sampled table per hue property, read by ReachDistance.
            /// </summary>
            public readonly List<float[]> Curves = new List<float[]>();
            public bool DefaultReachable;
            public float ReachMinDeg, ReachMaxDeg;
            public bool ReachAll;
        }

        sealed class BaselineRequest
        {
            public SkinKey Key;
            public SkinUpgrade Skin;
            public IUpgradable Gear;
            public Pigeon.Movement.Player Owner;
            public Baseline Baseline;
        }

        public sealed class SearchResult
        {
            public SearchState State;
            /// <summary>
            /// Seed, Hue and ErrorDegrees are only meaningful when State is Found; Target is the
            /// goal in turns.
            /// </summary>
            public int Seed;
            public float Hue, Target;
            public float ErrorDegrees;
            public float Progress;
            public string Reason;
            public float FoundAt;
        }

        sealed class SearchJob
        {
            public JobKey Key;
            public Baseline Baseline;
            public float Target;
            public uint Rng;
            /// <summary>
            /// Fast counts cheap decodes and Full counts full replays, each checked against its
            /// cap.
            /// </summary>
            public int Fast, Full;
            public double SpentMs;
            public bool HaveBest;
            public int BestSeed;
            public float BestErr, BestHue;
            public IUpgradable Gear;
            public Pigeon.Movement.Player Owner;
            public SearchResult Result;
        }

        sealed class SentRecord
        {
            public int UpgradeId;
            /// <summary>
            /// OwnedSeed is the real roll read from the array, and SentSeed is what actually went
            /// out; SentHue is only set when Spoofed.
            /// </summary>
            public int OwnedSeed, InstanceId;
            public int SentSeed;
            public float SentHue;
            public bool Spoofed;
            public int Slot;
            public SkinUpgrade Skin;
        }

        sealed class GearContext
        {
            /// <summary>
            /// The player or gun whose instance ID keys this context; Gun stays null for the
            /// character.
            /// </summary>
            public UnityEngine.Object KeyObject;
            public bool IsCharacter;
            public Pigeon.Movement.Player Owner;
            public Gun Gun;
            public IUpgradable Gear;
            public List<SentRecord> Records = new List<SentRecord>();
            /// <summary>
            /// Starts far in the past so the first resync isn't held back by the cooldown.
            /// </summary>
            public float LastResync = -1000f;
            public int FutileResyncs;
        }

        struct LingeringPair
        {
            public int Slot;
            public SpoofPair Pair;
            /// <summary>
            /// Unscaled time at which the pair is dropped.
            /// </summary>
            public float Until;
        }

        // ---- helpers -----------------------------------------------------------------------

        GearContext GetContext(UnityEngine.Object key, bool isCharacter)
        {
            int id = key.GetInstanceID();
            GearContext ctx;
            if (!contexts.TryGetValue(id, out ctx))
            {
                // IsCharacter is fixed by the first call for a given object.
                ctx = new GearContext { KeyObject = key, IsCharacter = isCharacter };
                contexts[id] = ctx;
            }
            return ctx;
        }

        void PurgeDeadContexts()
        {
            deadContexts.Clear();
            foreach (KeyValuePair<int, GearContext> kv in contexts)
            {
                GearContext ctx = kv.Value;
                // A destroyed key object compares equal to null through Unity's overloaded
                // operator, and a context whose owner is no longer the local player is dropped
                // too.
                if (ctx.KeyObject == null || ctx.Owner == null || ctx.Owner != SafeLocalPlayer())
                    deadContexts.Add(kv.Key);
            }
            if (deadContexts.Count == 0) return;
            for (int i = 0; i < deadContexts.Count; i++) contexts.Remove(deadContexts[i]);
            // Removed contexts take their pairs with them, so the published lists are rebuilt.
            pairsDirty = true;
        }

        bool AnyHueChange()
        {
            ColorProfile p = plugin.BaseProfile;
            for (int i = 0; i < Settings.TargetCount; i++)
                if (p.Targets[i].ChangesHue) return true;
            return false;
        }

        static bool IsAlive(IUpgradable gear)
        {
            if (gear == null) return false;
            UnityEngine.Object obj = gear as UnityEngine.Object;
            // The object cast distinguishes gear that isn't a Unity object, which counts as alive,
            // from a destroyed Unity object, which compares equal to null.
            return (object)obj == null || obj != null; // non-Unity gear counts as alive; destroyed Unity objects don't
        }

        static int SlotOf(Pigeon.Movement.Player owner, Gun gun)
        {
            IGear[] gear = owner.Gear;
            if (gear != null)
                for (int i = 0; i < gear.Length; i++)
                    if (gear[i] == gun)
                        return i == 1 ? 2 : (i == 0 ? 1 : 3);
            return 0; // unknown -> character slot
        }

        static SkinUpgrade SafeSkin(SkinInstance si)
        {
            // A failing lookup counts as no skin, which Evaluate treats as nothing to do.
            try { return si.Upgrade as SkinUpgrade; } catch { return null; }
        }

        static Pigeon.Movement.Player SafeLocalPlayer()
        {
            // Any exception while reading the local player counts as having none.
            try { return Pigeon.Movement.Player.LocalPlayer; } catch { return null; }
        }

        static bool NetworkLive(out bool aloneAsHost)
        {
            aloneAsHost = false;
            try
            {
                Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
                // No manager, not listening, shutting down, or any exception below all count as
                // offline.
                if (nm == null || !nm.IsListening || nm.ShutdownInProgress) return false;
                if (nm.IsServer)
                {
                    var ids = nm.ConnectedClientsIds;
                    // On the host, one or fewer connected client IDs means nobody else would
                    // receive a resync.
                    aloneAsHost = ids != null && ids.Count <= 1; // hosting by yourself: no one to tell
                }
                return true;
            }
            catch { return false; }
        }
    }
}
