// Stand-in for Unity.Netcode (Netcode for GameObjects 1.x): NetworkManager, CustomMessagingManager, NetworkDelivery,
// NetworkBehaviour. No transport: the host (test or example) connects peers and delivers messages by hand, and reads
// what was sent from CustomMessagingManager.Sent.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        static NetworkManager()
        {
            StandIn.ResetHooks += () => Singleton = null;
        }

        private readonly List<ulong> connectedIds = new List<ulong>();

        public NetworkManager()
        {
            Singleton = this;
        }

        public bool IsListening { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }

        // stand-in only: settable (before StartClient) so the host picks the client's id; ConnectPeer also sets it.
        public ulong LocalClientId { get; set; }

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        // Only the server knows the connected list; NGO 1.x throws on clients.
        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get
            {
                if (!IsServer) throw new InvalidOperationException("ConnectedClientIds should only be accessed on server.");
                return connectedIds;
            }
        }

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool StartHost()
        {
            if (IsListening) return false;
            Begin(server: true);
            LocalClientId = ServerClientId;
            connectedIds.Add(ServerClientId);
            IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) return false;
            Begin(server: false);
            return true;
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            IsListening = false;
            IsServer = false;
            IsConnectedClient = false;
            connectedIds.Clear();
            CustomMessagingManager = null;
        }

        // stand-in only: a peer's connection completes. Server: clientId joins ConnectedClientsIds and the callback
        // fires with it. Client: this client (now with id clientId) is connected and the callback fires with its id.
        public void ConnectPeer(ulong clientId)
        {
            if (!IsListening) throw new InvalidOperationException("NetworkManager is not listening.");
            if (IsServer)
            {
                if (connectedIds.Contains(clientId)) return;
                connectedIds.Add(clientId);
            }
            else
            {
                LocalClientId = clientId;
                IsConnectedClient = true;
            }
            OnClientConnectedCallback?.Invoke(clientId);
        }

        // stand-in only: a peer drops. Server: clientId leaves ConnectedClientsIds. Client: this client is no longer
        // connected (clientId must be its own id). The disconnect callback fires with clientId.
        public void DisconnectPeer(ulong clientId)
        {
            if (!IsListening) throw new InvalidOperationException("NetworkManager is not listening.");
            if (IsServer)
            {
                if (!connectedIds.Remove(clientId)) return;
            }
            else
            {
                if (clientId != LocalClientId || !IsConnectedClient) return;
                IsConnectedClient = false;
            }
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        private void Begin(bool server)
        {
            Singleton = this;
            IsListening = true;
            IsServer = server;
            IsConnectedClient = false;
            connectedIds.Clear();
            CustomMessagingManager = new CustomMessagingManager();
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        // stand-in only: one recorded SendNamedMessage call.
        public sealed class SentMessage
        {
            public string Name;
            public ulong ClientId;
            public byte[] Payload;
            public NetworkDelivery Delivery;
        }

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager()
        {
        }

        // stand-in only: every message sent, oldest first; the host reads and clears it.
        public List<SentMessage> Sent { get; } = new List<SentMessage>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            handlers.Remove(name);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Sent.Add(new SentMessage { Name = messageName, ClientId = clientId, Payload = messageStream.ToArray(), Delivery = networkDelivery });
        }

        // stand-in only: a named message arrives from senderClientId; ignored when no handler is registered for it.
        public void Deliver(string name, ulong senderClientId, byte[] payload)
        {
            HandleNamedMessageDelegate handler;
            if (!handlers.TryGetValue(name, out handler) || handler == null) return;
            using (FastBufferReader reader = new FastBufferReader(payload, Unity.Collections.Allocator.Temp))
            {
                handler(senderClientId, reader);
            }
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        // stand-in only: the setters let the host place an object's owner and spawn state.
        public ulong OwnerClientId { get; set; }
        public bool IsOwner { get; set; }
        public bool IsSpawned { get; set; }
    }
}
