// Stand-in for Unity.Netcode and Unity.Collections: only the members the mod calls, with an outbox and a
// delivery call in place of the transport (a loopback). It exists only so the mod runs off the game.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
    public struct NetworkTime { public double Time; }

    /// <summary>
    /// Always true here, whereas in Netcode IsSpawned becomes true only once the object is spawned
    /// on the network.
    /// </summary>
    public class NetworkBehaviour : MonoBehaviour { public bool IsSpawned = true; }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening, IsServer;
        public readonly CustomMessagingManager CustomMessagingManager = new();
        /// <summary>
        /// Mirrors Time.time here, so JackDirector's Clock reads the frame time; Netcode's
        /// ServerTime follows the network tick clock synchronised with the server.
        /// </summary>
        public NetworkTime ServerTime => new() { Time = UnityEngine.Time.time };
        void Awake() => Singleton = this;
        public void StartHost() => IsListening = IsServer = true;
        public void StartClient() { IsListening = true; IsServer = false; }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        // Stand-in only: what was sent, as (name, receiver or null for all, bytes).
        public readonly List<(string Name, ulong? To, byte[] Data)> Outbox = new();
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery) => Outbox.Add((name, clientId, writer.ToArray()));
        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery) => Outbox.Add((name, null, writer.ToArray()));
        // Stand-in only: hands bytes to a handler as if they came from sender.
        public void Deliver(string name, ulong sender, byte[] data) { if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data)); }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;
        int position;
        public FastBufferWriter(int size, Collections.Allocator allocator) => buffer = new byte[size];
        public void WriteValueSafe<T>(ref T value) where T : unmanaged
        {
            var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
            if (position + bytes.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(buffer.AsSpan(position)); position += bytes.Length;
        }
        public byte[] ToArray() => buffer.AsSpan(0, position).ToArray();
        /// <summary>
        /// Frees nothing, whereas Netcode's writer releases its native memory here.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] data;
        int position;
        public FastBufferReader(byte[] data) => this.data = data;
        public int Length => data.Length;
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default;
            var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
            if (position + bytes.Length > data.Length) throw new OverflowException("Reading past the end of the buffer");
            data.AsSpan(position, bytes.Length).CopyTo(bytes); position += bytes.Length;
        }
    }
}
