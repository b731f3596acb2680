// Stand-in for Facepunch.Steamworks (SteamClient, SteamId, Friend, SteamMatchmaking, Steamworks.Data.Lobby): an
// in-memory Steam with lobbies, members and member data that the host (test or example) sets up. Events fire
// synchronously. State is static and cleared by StandIn.Reset (or SteamClient.ResetStandIn).
using System;
using System.Collections.Generic;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId value) => value.Value;

        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid)
        {
            Id = steamid;
        }

        public override string ToString() => Id.ToString();
    }

    public static class SteamClient
    {
        static SteamClient()
        {
            UnityEngine.StandIn.ResetHooks += ResetStandIn;
        }

        // stand-in only: settable; true while "Steam is running".
        public static bool IsValid { get; set; }

        // stand-in only: settable; the local user's id.
        public static SteamId SteamId { get; set; }

        // Runs the static constructor above, so StandIn.Reset clears the state whichever Steam type is touched first.
        internal static void EnsureResetHooked()
        {
        }

        // stand-in only: forgets Steam: not valid, no local id, no lobbies, no event subscribers.
        public static void ResetStandIn()
        {
            IsValid = false;
            SteamId = default;
            LobbyTable.Lobbies.Clear();
            SteamMatchmaking.ClearEvents();
        }
    }

    public static class SteamMatchmaking
    {
        public static event Action<Lobby, Friend> OnLobbyMemberDataChanged;
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
        public static event Action<Lobby, Friend> OnLobbyMemberDisconnected;
        public static event Action<Lobby> OnLobbyEntered;

        static SteamMatchmaking()
        {
            SteamClient.EnsureResetHooked();
        }

        internal static void RaiseMemberDataChanged(Lobby lobby, Friend member) => OnLobbyMemberDataChanged?.Invoke(lobby, member);
        internal static void RaiseMemberJoined(Lobby lobby, Friend member) => OnLobbyMemberJoined?.Invoke(lobby, member);
        internal static void RaiseMemberLeave(Lobby lobby, Friend member) => OnLobbyMemberLeave?.Invoke(lobby, member);
        internal static void RaiseMemberDisconnected(Lobby lobby, Friend member) => OnLobbyMemberDisconnected?.Invoke(lobby, member);
        internal static void RaiseEntered(Lobby lobby) => OnLobbyEntered?.Invoke(lobby);

        internal static void ClearEvents()
        {
            OnLobbyMemberDataChanged = null;
            OnLobbyMemberJoined = null;
            OnLobbyMemberLeave = null;
            OnLobbyMemberDisconnected = null;
            OnLobbyEntered = null;
        }
    }

    // The in-memory lobbies, keyed by lobby id.
    internal static class LobbyTable
    {
        internal sealed class Entry
        {
            public readonly List<ulong> Members = new List<ulong>();
            public readonly Dictionary<ulong, Dictionary<string, string>> Data = new Dictionary<ulong, Dictionary<string, string>>();
        }

        internal static readonly Dictionary<ulong, Entry> Lobbies = new Dictionary<ulong, Entry>();

        static LobbyTable()
        {
            SteamClient.EnsureResetHooked();
        }

        internal static Entry Get(ulong lobbyId, bool create)
        {
            Entry e;
            if (!Lobbies.TryGetValue(lobbyId, out e) && create)
            {
                e = new Entry();
                Lobbies[lobbyId] = e;
            }
            return e;
        }

        internal static void Set(ulong lobbyId, ulong member, string key, string value)
        {
            Entry e = Get(lobbyId, true);
            Dictionary<string, string> d;
            if (!e.Data.TryGetValue(member, out d))
            {
                d = new Dictionary<string, string>();
                e.Data[member] = d;
            }
            d[key] = value ?? string.Empty;
        }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id { get; internal set; }

        public Lobby(SteamId id)
        {
            Id = id;
        }

        public IEnumerable<Friend> Members
        {
            get
            {
                LobbyTable.Entry e = LobbyTable.Get(Id.Value, false);
                if (e == null) return Array.Empty<Friend>();
                Friend[] list = new Friend[e.Members.Count];
                for (int i = 0; i < list.Length; i++) list[i] = new Friend(e.Members[i]);
                return list;
            }
        }

        // Sets the local user's (SteamClient.SteamId) data in this lobby.
        public void SetMemberData(string key, string value)
        {
            SteamId me = SteamClient.SteamId;
            LobbyTable.Set(Id.Value, me.Value, key, value);
            SteamMatchmaking.RaiseMemberDataChanged(this, new Friend(me));
        }

        // Empty string when the member has no value under key.
        public string GetMemberData(Friend member, string key)
        {
            LobbyTable.Entry e = LobbyTable.Get(Id.Value, false);
            Dictionary<string, string> d;
            string value;
            if (e == null || !e.Data.TryGetValue(member.Id.Value, out d) || !d.TryGetValue(key, out value)) return string.Empty;
            return value;
        }

        // stand-in only: member joins this lobby. The local user gets OnLobbyEntered, anyone else raises
        // OnLobbyMemberJoined (as on Steam, where you are not told about your own join).
        public void Join(SteamId member)
        {
            LobbyTable.Entry e = LobbyTable.Get(Id.Value, true);
            if (e.Members.Contains(member.Value)) return;
            e.Members.Add(member.Value);
            if (member.Value == SteamClient.SteamId.Value) SteamMatchmaking.RaiseEntered(this);
            else SteamMatchmaking.RaiseMemberJoined(this, new Friend(member));
        }

        // stand-in only: member leaves (or, with disconnected, drops from) this lobby; their member data goes with
        // them. Raises OnLobbyMemberLeave (OnLobbyMemberDisconnected) unless it is the local user.
        public void Leave(SteamId member, bool disconnected = false)
        {
            LobbyTable.Entry e = LobbyTable.Get(Id.Value, false);
            if (e == null || !e.Members.Remove(member.Value)) return;
            e.Data.Remove(member.Value);
            if (member.Value == SteamClient.SteamId.Value) return;
            if (disconnected) SteamMatchmaking.RaiseMemberDisconnected(this, new Friend(member));
            else SteamMatchmaking.RaiseMemberLeave(this, new Friend(member));
        }

        // stand-in only: sets another member's data (as if they published it) and raises OnLobbyMemberDataChanged.
        public void SetMemberDataFor(SteamId member, string key, string value)
        {
            LobbyTable.Set(Id.Value, member.Value, key, value);
            SteamMatchmaking.RaiseMemberDataChanged(this, new Friend(member));
        }

        public override string ToString() => Id.ToString();
    }
}
