using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SkinRecolor
{
    /// <summary>
    /// <para>Multiplayer sync for the recolor profile.</para>
    ///
    /// <para>One custom named message goes from each client to the host, and the host relays it
    /// to the other clients that run this mod. Each message carries a protocol version byte, a
    /// kind byte and the owner's client ID. A "state" message then carries a length-prefixed
    /// encoded profile. A "remove" message carries nothing more.</para>
    /// </summary>
    internal sealed class NetSync
    {
        // Name of the custom named message this mod sends and receives.
        private const string Channel = "LandaTix.SkinRecolor.v4";

        // Messages with any other version are ignored.
        private const byte ProtocolVersion = 4;
        /// <summary>
        /// Kind byte values. The handlers do nothing with any other value.
        /// </summary>
        private const byte KindState = 1;
        private const byte KindRemove = 2;

        // version + kind + sender ID; a state message then carries `int length` + one encoded
        // profile, a remove none.
        private const int HeaderSize = 1 + 1 + 8;
        /// <summary>
        /// Upper bound for a received length prefix. TryReadProfile rejects zero, negative and
        /// larger values before it allocates, so a bad prefix can't force a large array.
        /// </summary>
        private const int MaxPayload = 8192;
        /// <summary>
        /// Fixed writer size. The header takes 10 bytes and the length prefix 4, so a state message
        /// has 5933 - 14 = 5919 bytes left for the encoded profile. A longer encoding makes the
        /// Safe writes in Send throw, and the catch there handles it, so that message is not sent.
        /// </summary>
        private const int MessageCapacity = 5933;

        // Collapses slider drags into one message, but trails each change by this long.
        private const float SendThrottle = 0.15f;

        // Bounds how often one client's updates are rebroadcast. Rebroadcasting every incoming
        // message let a client spam the channel and multiply it. 10 pushes/second per client is
        // plenty — nobody drags a colour picker at 20 Hz — and the newest state still wins.
        private const float MinClientInterval = 0.1f;

        private readonly SkinRecolorPlugin plugin;

        // The manager and messaging instance the handlers are currently attached to.
        private NetworkManager hookedManager;
        /// <summary>
        /// Delegate instances are kept so UnhookManager removes exactly what HookManager added.
        /// </summary>
        private CustomMessagingManager boundMessaging;
        private Action<ulong> connectedHandler;
        private Action<ulong> disconnectedHandler;

        // Client-side state.
        private bool helloSent;
        private bool sendPending;
        private float nextSendTime;
        /// <summary>
        /// Drives the three-second "host doesn't run SkinRecolor" hint in StatusText.
        /// </summary>
        private float helloSentTime;
        private bool warnedSend;

        // Host-side state. `remote` holds the last profile each client reported about itself
        // (owner ID -> profile); `moddedClients` is the [SkinRecolor]-equipped set a reported
        // profile is relayed to.
        private readonly Dictionary<ulong, ColorProfile> remote = new Dictionary<ulong, ColorProfile>();
        private readonly HashSet<ulong> moddedClients = new HashSet<ulong>();
        /// <summary>
        /// These are reused copies of the sets being iterated. A set can then change during a pass
        /// without breaking its enumerator, and no new list is allocated each time.
        /// </summary>
        private readonly List<ulong> idBuffer = new List<ulong>();
        private readonly List<ulong> pendingBuffer = new List<ulong>();
        /// <summary>
        /// Unscaled time of the last rebroadcast for each client.
        /// </summary>
        private readonly Dictionary<ulong, float> lastRelayTime = new Dictionary<ulong, float>();
        private readonly HashSet<ulong> pendingRelay = new HashSet<ulong>();
        /// <summary>
        /// Senders already logged for a bad message in this session.
        /// </summary>
        private readonly HashSet<ulong> warnedSenders = new HashSet<ulong>();

        public NetSync(SkinRecolorPlugin plugin)
        {
            this.plugin = plugin;
        }

        /// <summary>True while a networking session is up and the channel is usable.</summary>
        public bool IsOnline { get; private set; }

        /// <summary>True when this machine is the host of the current session.</summary>
        public bool IsHost { get; private set; }

        /// <summary>How many other players are currently [SkinRecolor]-equipped.</summary>
        public int RemoteCount
        {
            get { return remote.Count; }
        }

        /// <summary>The last profile <b>clientId</b> reported about itself, or null when it has
        /// none.</summary>
        public ColorProfile GetRemote(ulong clientId)
        {
            ColorProfile p;
            return remote.TryGetValue(clientId, out p) ? p : null;
        }

        /// <summary><i>true</i> while <b>clientId</b> is known to run this mod.</summary>
        public bool HasRemote(ulong clientId)
        {
            return remote.ContainsKey(clientId);
        }

        /// <summary>A short line for the Network tab.</summary>
        public string StatusText
        {
            get
            {
                NetworkManager nm = hookedManager;
                if (!IsOnline || nm == null)
                {
                    return "Offline. Your colors show for you; nothing to sync.";
                }
                if (IsHost)
                {
                    int n = moddedClients.Count;
                    return n == 0
                        ? "Hosting. No other players with SkinRecolor yet."
                        : "Hosting. Syncing with " + n + " other player" + (n == 1 ? "" : "s") + " running SkinRecolor.";
                }
                if (!nm.IsConnectedClient)
                {
                    return "Connecting...";
                }
                if (remote.Count > 0)
                {
                    return "Connected. Synced with " + remote.Count + " player" + (remote.Count == 1 ? "" : "s") + " running SkinRecolor.";
                }
                // After a short while, an empty list means the host doesn't run the mod; say so
                // rather than implying sync is broken.
                if (helloSent && Time.unscaledTime - helloSentTime > 3f)
                {
                    return "Connected. The host doesn't run SkinRecolor, so colors sync through Steam lobby data instead.";
                }
                return "Connected. Waiting for the host...";
            }
        }

        /// <summary>Called when a setting that others should see has changed locally.</summary>
        public void MarkLocalDirty()
        {
            sendPending = true;
        }

        /// <summary>
        /// Keeps the subscription aligned with the live network manager and sends pending
        /// updates. Cheap when nothing has changed, so it is safe to call every Update.
        /// </summary>
        public void Tick()
        {
            NetworkManager nm = null;
            try
            {
                nm = NetworkManager.Singleton;
            }
            catch
            {
            }

            // A manager that stops listening or shuts down ends the session but stays hooked, so
            // its callbacks stay attached if it listens again. Only a vanished manager is
            // unhooked.
            if (nm == null || !nm.IsListening || nm.ShutdownInProgress)
            {
                // This only clears when there is something to clear, so the idle path stays cheap
                // every frame.
                if (boundMessaging != null || remote.Count > 0 || moddedClients.Count > 0 || IsOnline)
                {
                    EndSession();
                }
                if (nm == null)
                {
                    UnhookManager();
                }
                return;
            }

            if (!ReferenceEquals(nm, hookedManager))
            {
                UnhookManager();
                HookManager(nm);
            }

            CustomMessagingManager msg = nm.CustomMessagingManager;
            if (msg == null)
            {
                return;
            }
            // A new messaging instance means a new session. Peer state from the old one is cleared
            // before the handler is registered on the new one.
            if (!ReferenceEquals(msg, boundMessaging))
            {
                EndSession();
                Bind(msg);
            }

            IsOnline = true;
            IsHost = nm.IsServer;

            float now = Time.unscaledTime;

            // Join: once connected, a client announces itself to the host with its profile.
            if (!nm.IsServer && nm.IsConnectedClient && !helloSent)
            {
                helloSent = true;
                helloSentTime = now;
                // The hello already carries the current profile. Any pending change is dropped,
                // and the next send waits a full throttle interval.
                sendPending = false;
                nextSendTime = now + SendThrottle;
                SendLocalToServer(nm);
                return;
            }

            // Example: a send at t=0.95 sets the next slot to 1.10, so a change made at 1.00 goes
            // out at 1.10, and the slot after that is 1.25.
            if (sendPending && now >= nextSendTime)
            {
                sendPending = false;
                nextSendTime = now + SendThrottle;
                FlushLocal(nm);
            }

            // Drain client updates the host parked because they arrived inside the relay interval.
            if (nm.IsServer && pendingRelay.Count > 0)
            {
                FlushPendingRelays(now);
            }
        }

        private void FlushPendingRelays(float now)
        {
            // This works from a copy because entries are removed from pendingRelay during the
            // pass.
            pendingBuffer.Clear();
            foreach (ulong id in pendingRelay)
            {
                pendingBuffer.Add(id);
            }
            for (int i = 0; i < pendingBuffer.Count; i++)
            {
                ulong id = pendingBuffer[i];
                float last;
                // A client with no recorded relay time counts as having an open window.
                if (!lastRelayTime.TryGetValue(id, out last) || now - last >= MinClientInterval)
                {
                    pendingRelay.Remove(id);
                    ColorProfile p;
                    // The entry is dropped without a relay when no profile is stored for the
                    // client any more.
                    if (remote.TryGetValue(id, out p))
                    {
                        lastRelayTime[id] = now;
                        Relay(id, p);
                    }
                }
            }
        }

        public void Shutdown()
        {
            EndSession();
            UnhookManager();
        }

        private void HookManager(NetworkManager nm)
        {
            hookedManager = nm;
            connectedHandler = OnClientConnected;
            disconnectedHandler = OnClientDisconnected;
            nm.OnClientConnectedCallback += connectedHandler;
            nm.OnClientDisconnectCallback += disconnectedHandler;
        }

        private void UnhookManager()
        {
            NetworkManager nm = hookedManager;
            hookedManager = null;
            if (nm == null)
            {
                return;
            }
            // Unsubscribe errors are swallowed. The delegate fields are cleared either way, so a
            // later hook starts fresh.
            try
            {
                if (connectedHandler != null)
                {
                    nm.OnClientConnectedCallback -= connectedHandler;
                }
                if (disconnectedHandler != null)
                {
                    nm.OnClientDisconnectCallback -= disconnectedHandler;
                }
            }
            catch
            {
            }
            connectedHandler = null;
            disconnectedHandler = null;
        }

        private void Bind(CustomMessagingManager messaging)
        {
            boundMessaging = messaging;
            // The hello is sent again once this session's connection is up.
            helloSent = false;
            sendPending = false;
            try
            {
                messaging.RegisterNamedMessageHandler(Channel, OnNamedMessage);
                SkinRecolorPlugin.Log.LogInfo("Multiplayer sync ready.");
            }
            catch (Exception ex)
            {
                SkinRecolorPlugin.Log.LogError("Couldn't register the sync message handler: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears all per-peer state. The manager callbacks stay hooked, and warnedSend is not
        /// reset here.
        /// </summary>
        private void EndSession()
        {
            if (boundMessaging != null)
            {
                try
                {
                    boundMessaging.UnregisterNamedMessageHandler(Channel);
                }
                catch
                {
                }
                boundMessaging = null;
            }

            helloSent = false;
            sendPending = false;
            IsOnline = false;
            IsHost = false;

            remote.Clear();
            moddedClients.Clear();
            lastRelayTime.Clear();
            pendingRelay.Clear();
            warnedSenders.Clear();
        }

        // ---- host side ----

        private void OnClientConnected(ulong clientId)
        {
            // Deliberately empty. A client joins moddedClients only once its own state message
            // arrives.
        }

        private void OnClientDisconnected(ulong clientId)
        {
            NetworkManager nm = hookedManager;
            if (nm == null || !nm.IsServer)
            {
                return;
            }
            // Every per-client table is cleared before the early return, so a reconnect under the
            // same ID starts with no relay timing or warning state.
            bool hadHello = moddedClients.Remove(clientId);
            bool hadProfile = remote.Remove(clientId);
            pendingRelay.Remove(clientId);
            lastRelayTime.Remove(clientId);
            warnedSenders.Remove(clientId);
            // A client that never sent a state is unknown to the others, so there is nothing to
            // announce.
            if (!hadHello && !hadProfile)
            {
                return;
            }

            // Tell the remaining mod users to drop clientId's profile.
            idBuffer.Clear();
            foreach (ulong id in moddedClients)
            {
                idBuffer.Add(id);
            }
            for (int i = 0; i < idBuffer.Count; i++)
            {
                Send(idBuffer[i], KindRemove, clientId, null);
            }
        }

        private ColorProfile OutgoingProfile
        {
            // With sharing off an empty profile is still sent, so peers replace whatever they held
            // for this player.
            get { return plugin.Settings.ShareMyColors.Value ? plugin.LocalProfile : ColorProfile.Empty; }
        }

        private void SendLocalToServer(NetworkManager nm)
        {
            Send(NetworkManager.ServerClientId, KindState, nm.LocalClientId, OutgoingProfile);
        }

        private void FlushLocal(NetworkManager nm)
        {
            // The host sends straight to every modded client. A client sends only to the host, and
            // only after its hello.
            if (nm.IsServer)
            {
                ColorProfile mine = OutgoingProfile;
                idBuffer.Clear();
                foreach (ulong id in moddedClients)
                {
                    idBuffer.Add(id);
                }
                for (int i = 0; i < idBuffer.Count; i++)
                {
                    Send(idBuffer[i], KindState, nm.LocalClientId, mine);
                }
            }
            else if (helloSent && nm.IsConnectedClient)
            {
                SendLocalToServer(nm);
            }
        }

        /// <summary>
        /// Brings a newly seen client up to date with the host's own profile, then every other
        /// stored profile. Its own entry is skipped, since clients drop states about themselves.
        /// </summary>
        private void SendSnapshotTo(NetworkManager nm, ulong newClient)
        {
            Send(newClient, KindState, nm.LocalClientId, OutgoingProfile);
            foreach (KeyValuePair<ulong, ColorProfile> kv in remote)
            {
                if (kv.Key != newClient)
                {
                    Send(newClient, KindState, kv.Key, kv.Value);
                }
            }
        }

        /// <summary>Forwards <b>profile</b> (sent by <b>origin</b>) to every other equipped client.</summary>
        private void Relay(ulong origin, ColorProfile profile)
        {
            idBuffer.Clear();
            foreach (ulong id in moddedClients)
            {
                idBuffer.Add(id);
            }
            for (int i = 0; i < idBuffer.Count; i++)
            {
                if (idBuffer[i] != origin)
                {
                    Send(idBuffer[i], KindState, origin, profile);
                }
            }
        }

        /// <summary>
        /// Receivers file the profile under owner. A null profile in a state message goes out as
        /// ColorProfile.Empty. A failure is logged at most once for the lifetime of this object.
        /// </summary>
        private void Send(ulong target, byte kind, ulong owner, ColorProfile profile)
        {
            CustomMessagingManager messaging = boundMessaging;
            if (messaging == null)
            {
                return;
            }
            using (FastBufferWriter writer = new FastBufferWriter(MessageCapacity, Unity.Collections.Allocator.Temp))
            {
                try
                {
                    writer.WriteValueSafe(ProtocolVersion);
                    writer.WriteValueSafe(kind);
                    writer.WriteValueSafe(owner);
                    if (kind == KindState)
                    {
                        byte[] data = (profile ?? ColorProfile.Empty).ToBytes();
                        writer.WriteValueSafe(data.Length);
                        writer.WriteBytesSafe(data);
                    }

                    // Reliable, because a one-off packet lost to a transient transport hiccup would
                    // leave a client showing colors that nothing ever corrects.
                    messaging.SendNamedMessage(Channel, target, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }
                catch (Exception ex)
                {
                    if (!warnedSend)
                    {
                        warnedSend = true;
                        SkinRecolorPlugin.Log.LogWarning("Sending colors to client " + target + " failed (shown once): " + ex.Message);
                    }
                }
            }
        }

        private void OnNamedMessage(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager nm = hookedManager;
            if (nm == null)
            {
                return;
            }
            // Reading past the end of a short message throws, which lands in the catch below.
            try
            {
                // Fields are read in the order Send writes them: version, kind, owner, then the
                // kind-specific body.
                byte version;
                reader.ReadValueSafe(out version);

                // A message from a peer on another protocol version is ignored.
                if (version != ProtocolVersion)
                {
                    return;
                }

                byte kind;
                reader.ReadValueSafe(out kind);
                ulong owner;
                reader.ReadValueSafe(out owner);

                if (nm.IsServer)
                {
                    HandleOnHost(nm, senderClientId, kind, owner, ref reader);
                }
                else
                {
                    HandleOnClient(nm, senderClientId, kind, owner, ref reader);
                }

                // This runs whenever the handlers return normally, including when they dropped the
                // message.
                plugin.Engine.RequestScan();
            }
            catch (Exception ex)
            {
                // Once per sender, not per message: a client that keeps sending junk would
                // otherwise log at network rate, and every copy is the same problem.
                if (warnedSenders.Add(senderClientId))
                {
                    SkinRecolorPlugin.Log.LogWarning("Bad SkinRecolor message from client " + senderClientId + " (further ones from it not logged): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The owner field is not used here. A profile is always stored under the sender's ID, so a
        /// client can only report about itself.
        /// </summary>
        private void HandleOnHost(NetworkManager nm, ulong sender, byte kind, ulong owner, ref FastBufferReader reader)
        {
            // The host never registers itself as a modded client.
            if (sender == nm.LocalClientId)
            {
                return;
            }

            // Clients only ever send a state about themselves.
            if (kind != KindState)
            {
                return;
            }

            // Only senders the network manager lists as connected are accepted.
            if (!IsConnected(nm, sender))
            {
                return;
            }

            ColorProfile profile;
            if (!TryReadProfile(ref reader, out profile))
            {
                return;
            }

            remote[sender] = profile;
            // On the first state from this client, it becomes a relay target and receives
            // everything the host knows.
            if (moddedClients.Add(sender))
            {
                SkinRecolorPlugin.Log.LogInfo("Client " + sender + " has SkinRecolor; syncing colors.");
                SendSnapshotTo(nm, sender);
            }

            float now = Time.unscaledTime;
            float last;
            if (lastRelayTime.TryGetValue(sender, out last) && now - last < MinClientInterval)
            {
                // Already rebroadcast recently; park the newest state and let Tick flush it once the
                // window opens. Latest-wins, so a burst collapses to one follow-up, never a loss.
                pendingRelay.Add(sender);
            }
            else
            {
                lastRelayTime[sender] = now;
                pendingRelay.Remove(sender);
                Relay(sender, profile);
            }
        }

        private void HandleOnClient(NetworkManager nm, ulong sender, byte kind, ulong owner, ref FastBufferReader reader)
        {
            // Clients accept messages only from the host, and ignore any state about themselves.
            if (sender != NetworkManager.ServerClientId || owner == nm.LocalClientId)
            {
                return;
            }

            if (kind == KindState)
            {
                ColorProfile profile;
                if (TryReadProfile(ref reader, out profile))
                {
                    remote[owner] = profile;
                }
            }
            else if (kind == KindRemove)
            {
                remote.Remove(owner);
            }
        }

        /// <summary>Decodes one length-prefixed profile; false when it is malformed.</summary>
        private static bool TryReadProfile(ref FastBufferReader reader, out ColorProfile profile)
        {
            profile = null;
            int length;
            reader.ReadValueSafe(out length);
            if (length <= 0 || length > MaxPayload)
            {
                return false;
            }
            byte[] data = new byte[length];
            // Throws when fewer bytes remain than the prefix claims. The caller's catch handles
            // it.
            reader.ReadBytesSafe(ref data, length);
            if (!ColorProfile.TryFromBytes(data, out profile))
            {
                return false;
            }
            // Stamped with the unscaled time of arrival.
            profile.ReceivedAt = Time.unscaledTime;
            return true;
        }

        /// <summary>True when NetworkManager reports <b>clientId</b> connected.</summary>
        private static bool IsConnected(NetworkManager nm, ulong clientId)
        {
            // A null list counts as connected, so the sender check passes in that case.
            IReadOnlyList<ulong> ids = nm.ConnectedClientsIds;
            if (ids == null)
            {
                return true;
            }
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] == clientId)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
