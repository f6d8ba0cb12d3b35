// Stands in for Netcode for GameObjects (Unity.Netcode) and Unity.Collections: a host and its clients linked in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }
}

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Anyone can set the owner here; in Netcode for GameObjects this setter is internal, and
        /// ownership changes through the NetworkObject.
        /// </summary>
        public ulong OwnerClientId { get; set; }
        public bool IsOwner => NetworkManager.Singleton && OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        static NetworkManager host;
        List<NetworkManager> session;
        ulong lastClientId;
        public bool IsListening => session != null;
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => session?.Select(m => m.LocalClientId).ToList() ?? new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public void SetSingleton() => Singleton = this;

        public bool StartHost()
        {
            if (IsListening) return false;
            host = this;
            IsServer = true;
            lastClientId = ServerClientId;
            return Join(ServerClientId, new List<NetworkManager>());
        }

        // Joins the host running in this process; client ids count up from 1.
        public bool StartClient() => !IsListening && host && host.IsListening && Join(++host.lastClientId, host.session);

        bool Join(ulong clientId, List<NetworkManager> members)
        {
            LocalClientId = clientId;
            (session = members).Add(this);
            CustomMessagingManager = new CustomMessagingManager(this);
            Singleton = this;
            return true;
        }

        // Leaves the session; a host's shutdown ends it for everyone.
        public void Shutdown()
        {
            foreach (NetworkManager member in IsServer ? session.ToArray() : IsListening ? new[] { this } : new NetworkManager[0])
            {
                member.session.Remove(member);
                member.session = null;
                member.IsServer = false;
                member.CustomMessagingManager = null;
            }
        }

        void OnDestroy() => Shutdown();
        internal NetworkManager Peer(ulong clientId) => session?.Find(m => m.LocalClientId == clientId);
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager owner;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream) => SendNamedMessage(name, new[] { clientId }, messageStream);

        // Delivers at once to each target's handler, with this manager's id as the sender.
        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream)
        {
            // Netcode for GameObjects queues named messages and delivers them over the transport
            // later, so there a handler never runs inside the send call.
            foreach (ulong id in clientIds)
            {
                CustomMessagingManager target = owner.Peer(id)?.CustomMessagingManager;
                if (target != null && target.handlers.TryGetValue(name, out var handler)) handler(owner.LocalClientId, new FastBufferReader(messageStream.Written));
            }
        }
    }

    // Raw bytes in machine (little-endian) order.
    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;
        int position;
        public FastBufferWriter(int size, Allocator allocator) { buffer = new byte[size]; }
        internal byte[] Written => buffer.AsSpan(0, position).ToArray();
        public void Dispose() { }

        /// <summary>
        /// The buffer never grows and space is not checked first: a write past its size throws from
        /// MemoryMarshal here, where Netcode throws an OverflowException.
        /// </summary>
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            MemoryMarshal.Write(buffer.AsSpan(position), ref copy);
            position += MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)).Length;
        }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] data;
        int position;
        internal FastBufferReader(byte[] data) { this.data = data; }
        public bool TryBeginRead(int bytes) => position + bytes <= data.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(data.AsSpan(position));
            position += MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)).Length;
        }
    }
}
