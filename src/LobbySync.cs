using System;
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace SkinRecolor;

/// <summary>
/// Shares color profiles with everyone in the current Steam lobby. Each
/// client publishes its own profile as lobby member data and reads the others'
/// locally. Best effort: only members running SkinRecolor publish anything.
/// </summary>
internal sealed class LobbySync
{
    /// <summary>Lobby member-data key; the suffix bumps when the payload format changes.</summary>
    private const string Key = "landatix.skinrecolor.v4";
    /// <summary>Publishes happen at most once per throttle.</summary>
    private const float PublishThrottle = 0.4f;
    /// <summary>Backstop poll (seconds): catches join-time races and lost data-changed callbacks.</summary>
    private const float PollInterval = 1f;
    /// <summary>Refuse anything bigger than a profile can ever be before decoding it.</summary>
    private const int MaxValueLength = 8192;

    public LobbySync(SkinRecolorPlugin plugin) => this.plugin = plugin;

    private readonly SkinRecolorPlugin plugin;
    private readonly Dictionary<ulong, ColorProfile> profiles = new Dictionary<ulong, ColorProfile>();
    /// <summary>Last raw string read per member, so only genuine changes get decoded.</summary>
    private readonly Dictionary<ulong, string> lastRaw = new Dictionary<ulong, string>();
    /// <summary>Scratch set rebuilt each poll.</summary>
    private readonly HashSet<ulong> seen = new HashSet<ulong>();
    private readonly List<ulong> staleBuffer = new List<ulong>();
    private readonly HashSet<ulong> warnedMembers = new HashSet<ulong>();

    private ulong currentLobby;
    private string lastPublished;
    private float lastPublishTime;
    /// <summary>
    /// Both start true, so the first tick in a lobby publishes and polls at once.
    /// </summary>
    private bool publishPending = true;
    /// <summary>
    /// Volatile because the Steam event handlers set it outside TickInner.
    /// </summary>
    private volatile bool dirty = true;
    private float nextPublishTime;
    private float nextPollTime;
    private bool eventsHooked;
    private bool disabled;
    private string disabledReason;

    private Action<Lobby, Friend> memberDataHandler;
    private Action<Lobby, Friend> memberJoinedHandler;
    private Action<Lobby, Friend> memberLeftHandler;
    private Action<Lobby> lobbyEnteredHandler;

    /// <summary>True while in a lobby and sync is not disabled.</summary>
    public bool IsActive => !disabled && currentLobby != 0;

    public int RemoteCount => profiles.Count;
    public string DisabledReason => disabledReason;

    /// <summary>Latest profile a lobby member published; null if they publish none.</summary>
    public ColorProfile GetProfile(ulong steamId)
    {
        // 0 is never stored, since Poll skips that id.
        if (steamId == 0) return null;
        return profiles.TryGetValue(steamId, out var profile) ? profile : null;
    }

    /// <summary>Marks the local profile for publishing on a coming tick.</summary>
    public void MarkLocalDirty() => publishPending = true;

    public void Tick()
    {
        // Nothing clears disabled, so after Disable the sync stays off for the run.
        if (disabled)
        {
            return;
        }

        try
        {
            TickInner();
        }
        catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or MissingFieldException
                                       or DllNotFoundException or EntryPointNotFoundException or System.IO.FileNotFoundException or System.IO.FileLoadException)
        {
            Disable("Steam lobby sync unavailable on this game build (" + ex.GetType().Name + ": " + ex.Message +
                    "). Colors still sync through the host if the host runs SkinRecolor.");
        }
        catch (Exception ex)
        {
            // Transient (lobby mid-change); never fatal.
            SkinRecolorPlugin.Log.LogDebug("Lobby sync tick failed: " + ex.Message);
            // Pushes the next poll a full interval out, so a failing lobby is not retried every
            // frame unless an event sets dirty first.
            nextPollTime = Time.unscaledTime + PollInterval;
        }
    }

    public void Shutdown()
    {
        UnhookEvents();
        try
        {
            // Clears only what was actually published. An empty value reads to others as no
            // profile.
            if (currentLobby != 0 && !string.IsNullOrEmpty(lastPublished) && SteamClient.IsValid)
                new Lobby(new SteamId { Value = currentLobby }).SetMemberData(Key, string.Empty);
        }
        catch
        {
            // Steam can already be shut down, in which case there is nothing left to clear.
        }

        ResetLobbyState(0);
    }

    private void TickInner()
    {
        if (!SteamClient.IsValid)
        {
            // Without a valid Steam client, lobby state is dropped once and then kept empty.
            if (currentLobby != 0 || profiles.Count > 0) ResetLobbyState(0);
            return;
        }

        HookEvents();

        ulong lobbyId = Online.LobbyID;
        if (lobbyId != currentLobby)
        {
            // Any change, including leaving to 0, drops the old lobby's data before anything new
            // is read.
            ResetLobbyState(lobbyId);
            if (lobbyId != 0) SkinRecolorPlugin.Log.LogInfo("Joined a Steam lobby; syncing colors through lobby data.");
        }

        if (lobbyId == 0) return;

        var lobby = new Lobby(new SteamId { Value = lobbyId });
        float now = Time.unscaledTime;

        if (publishPending && now >= nextPublishTime)
        {
            // The throttle is stamped even when Publish sends nothing. Edits at 10.0 s and 10.1 s
            // go out at 10.0 s and 10.4 s.
            nextPublishTime = now + PublishThrottle;
            Publish(lobby);
            publishPending = false;
        }

        if (dirty || now >= nextPollTime)
        {
            dirty = false;
            nextPollTime = now + PollInterval;
            Poll(lobby, now);
        }
    }

    private void Publish(Lobby lobby)
    {
        // With sharing off, an empty value is published, which Poll on other clients treats as no
        // profile.
        string encoded = plugin.Settings.ShareMyColors.Value
            ? Convert.ToBase64String(plugin.LocalProfile.ToBytes())
            : string.Empty;
        // Identical payloads are not re-sent. Clearing lastPublished to null forces the next call
        // to send, even an empty value.
        if (string.Equals(encoded, lastPublished, StringComparison.Ordinal)) return;
        lobby.SetMemberData(Key, encoded);
        lastPublished = encoded;
        lastPublishTime = Time.unscaledTime;
    }

    private void Poll(Lobby lobby, float now)
    {
        ulong me = SteamClient.SteamId.Value;
        bool changed = false;

        seen.Clear();

        // If our own published data no longer reads back, publish it again.
        if (lastPublished != null && now - lastPublishTime > 2f &&
            !string.Equals(lobby.GetMemberData(new Friend(me), Key) ?? string.Empty, lastPublished, StringComparison.Ordinal))
        {
            lastPublished = null;
            publishPending = true;
        }

        foreach (var friend in lobby.Members)
        {
            ulong id = friend.Id.Value;
            // Id 0 and our own entry are skipped. The local profile is not kept here.
            if (id == 0 || id == me) continue;
            seen.Add(id);

            string raw = lobby.GetMemberData(friend, Key);
            if (string.IsNullOrEmpty(raw))
            {
                // An empty value means the member shares nothing, so any profile held for them is
                // removed.
                if (profiles.Remove(id)) changed = true;
                lastRaw.Remove(id);
                continue;
            }

            // An unchanged string is not decoded again, including one that already failed. Bad
            // data is therefore neither re-decoded nor re-warned.
            if (lastRaw.TryGetValue(id, out string previous) && string.Equals(previous, raw, StringComparison.Ordinal))
                continue;

            lastRaw[id] = raw;
            // Length is checked before the Base64 decode to bound the work on oversized values.
            // 8192 characters decode to at most 6144 bytes.
            if (raw.Length > MaxValueLength || !TryDecode(raw, out var profile))
            {
                // Different mod version or someone else's data under our key.
                if (warnedMembers.Add(id))
                    SkinRecolorPlugin.Log.LogWarning($"Ignoring unreadable SkinRecolor lobby data from Steam user {id} (different mod version?).");
                if (profiles.Remove(id)) changed = true;
                continue;
            }

            profile.ReceivedAt = now;
            profiles[id] = profile;
            changed = true;
        }

        // Anyone missing from the lobby list is purged on the poll.
        staleBuffer.Clear();
        foreach (var id in profiles.Keys)
            if (!seen.Contains(id)) staleBuffer.Add(id);
        foreach (ulong id in staleBuffer)
        {
            profiles.Remove(id);
            lastRaw.Remove(id);
            changed = true;
        }

        // A rescan is requested only when some profile was added, replaced or removed.
        if (changed) plugin.Engine.RequestScan();
    }

    private static bool TryDecode(string raw, out ColorProfile profile)
    {
        profile = null;
        byte[] payload;
        try
        {
            payload = Convert.FromBase64String(raw);
        }
        catch (FormatException)
        {
            return false;
        }

        return ColorProfile.TryFromBytes(payload, out profile);
    }

    /// <summary>Member data belongs to a specific lobby, so everything read from another lobby is dropped when the lobby changes.</summary>
    private void ResetLobbyState(ulong lobbyId)
    {
        currentLobby = lobbyId;
        profiles.Clear();
        lastRaw.Clear();
        warnedMembers.Clear();
        lastPublished = null;
        publishPending = true;
        nextPublishTime = 0f;
        nextPollTime = 0f;
        dirty = true;
        plugin.Engine?.RequestScan();
    }

    private void Disable(string reason)
    {
        disabled = true;
        disabledReason = reason;
        UnhookEvents();
        profiles.Clear();
        lastRaw.Clear();
        currentLobby = 0;
        SkinRecolorPlugin.Log.LogWarning(reason);
    }

    private void HookEvents()
    {
        if (eventsHooked) return;
        // Set before the handlers are added, so a second call never adds them twice.
        eventsHooked = true;
        // The handlers are kept in fields so UnhookEvents removes exactly the
        // delegates that were added.
        memberDataHandler = (lobby, friend) =>
        {
            dirty = true;
        };
        memberJoinedHandler = (lobby, friend) =>
        {
            dirty = true;
        };
        memberLeftHandler = (lobby, friend) =>
        {
            dirty = true;
        };
        lobbyEnteredHandler = lobby =>
        {
            // Entering a lobby clears lastPublished, so the profile is sent again even if it is
            // unchanged.
            lastPublished = null;
            dirty = true;
            publishPending = true;
        };
        SteamMatchmaking.OnLobbyMemberDataChanged += memberDataHandler;
        SteamMatchmaking.OnLobbyMemberJoined += memberJoinedHandler;
        SteamMatchmaking.OnLobbyMemberLeave += memberLeftHandler;
        // Leaving and disconnecting share one handler. Both just set dirty for the next poll.
        SteamMatchmaking.OnLobbyMemberDisconnected += memberLeftHandler;
        SteamMatchmaking.OnLobbyEntered += lobbyEnteredHandler;
    }

    private void UnhookEvents()
    {
        if (!eventsHooked) return;
        eventsHooked = false;
        try
        {
            SteamMatchmaking.OnLobbyMemberDataChanged -= memberDataHandler;
            SteamMatchmaking.OnLobbyMemberJoined -= memberJoinedHandler;
            SteamMatchmaking.OnLobbyMemberLeave -= memberLeftHandler;
            SteamMatchmaking.OnLobbyMemberDisconnected -= memberLeftHandler;
            SteamMatchmaking.OnLobbyEntered -= lobbyEnteredHandler;
        }
        catch
        {
            // Steam may already be gone; there is nothing left to unhook then.
        }
    }
}
