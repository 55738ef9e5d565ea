// Stand-in for the game's networking library: a small working replacement over loopback TCP, so a
// host and its clients can run as processes on this machine. Only the members src/ and example/ call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode {
public enum NetworkDelivery { ReliableSequenced }
public sealed class NetworkManager {
 public const ulong ServerClientId = 0;
 public static NetworkManager Singleton { get; private set; }
 public bool IsListening { get; private set; }
 public bool IsServer { get; private set; }
 public ulong LocalClientId { get; private set; }
 public readonly CustomMessagingManager CustomMessagingManager;
 public readonly NetworkSpawnManager SpawnManager = new NetworkSpawnManager();
 /// <summary>
 /// The streams to the peers by client id: on the host each client, on a client the host alone.
 /// </summary>
 internal readonly ConcurrentDictionary<ulong, BinaryWriter> peers = new ConcurrentDictionary<ulong, BinaryWriter>();
 internal readonly ConcurrentQueue<(ulong sender, string name, byte[] data)> arrived = new ConcurrentQueue<(ulong, string, byte[])>();
 public NetworkManager() { CustomMessagingManager = new CustomMessagingManager(this); }
 public IReadOnlyList<ulong> ConnectedClientsIds { get { return new[] { ServerClientId }.Concat(peers.Keys.Where(id => id != ServerClientId)).ToList(); } }
 /// <summary>
 /// Listens on 127.0.0.1 as client 0. Clients are accepted in the background and numbered 1, 2, …
 /// </summary>
 public void StartHost(int port) {
  TcpListener listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); IsServer = true; Started();
  ulong last = 0; new Thread(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); ulong id = ++last; BinaryWriter w = new BinaryWriter(c.GetStream()); w.Write(id); w.Flush(); peers[id] = w; Listen(id, c); } }) { IsBackground = true }.Start();
 }
 /// <summary>
 /// Connects to the host on this machine, retrying while it comes up, and takes the id it gives.
 /// </summary>
 public void StartClient(int port) {
  TcpClient c = null; for (int tries = 0; c == null; tries++) { try { c = new TcpClient("127.0.0.1", port); } catch (SocketException) { if (tries == 50) throw; Thread.Sleep(100); } }
  LocalClientId = new BinaryReader(c.GetStream()).ReadUInt64(); peers[ServerClientId] = new BinaryWriter(c.GetStream()); Listen(ServerClientId, c); Started();
 }
 void Started() { IsListening = true; Singleton = this; }
 void Listen(ulong sender, TcpClient c) {
  new Thread(() => { BinaryReader r = new BinaryReader(c.GetStream()); try { while (true) { string name = r.ReadString(); arrived.Enqueue((sender, name, r.ReadBytes(r.ReadInt32()))); } } catch (IOException) { peers.TryRemove(sender, out _); } }) { IsBackground = true }.Start();
 }
 /// <summary>
 /// Called each frame: hands every message that arrived to its named handler on this thread.
 /// </summary>
 public void Poll() { while (arrived.TryDequeue(out var m)) { CustomMessagingManager.HandleNamedMessageDelegate handler; if (CustomMessagingManager.handlers.TryGetValue(m.name, out handler)) handler(m.sender, new FastBufferReader(m.data)); } }
}
public sealed class CustomMessagingManager {
 public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
 internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
 readonly NetworkManager manager;
 internal CustomMessagingManager(NetworkManager m) { manager = m; }
 public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) { handlers[name] = handler; }
 public void UnregisterNamedMessageHandler(string name) { handlers.Remove(name); }
 /// <summary>
 /// Messages to a peer arrive in the order sent; one to the local client is delivered at the next poll.
 /// </summary>
 public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery) {
  byte[] data = writer.ToArray(); BinaryWriter w;
  if (clientId == manager.LocalClientId) manager.arrived.Enqueue((clientId, name, data));
  else if (manager.peers.TryGetValue(clientId, out w)) { w.Write(name); w.Write(data.Length); w.Write(data); w.Flush(); }
 }
}
/// <summary>
/// A class, so copies share one buffer.
/// </summary>
public sealed class FastBufferWriter : IDisposable {
 readonly MemoryStream data;
 public FastBufferWriter(int size, Allocator allocator) { data = new MemoryStream(size); }
 public void WriteValueSafe(int value) { Write(value); }
 public void WriteValueSafe(ulong value) { Write(value); }
 public void WriteValueSafe(float value) { Write(value); }
 void Write<T>(T value) where T : unmanaged { data.Write(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(ref value))); }
 internal byte[] ToArray() { return data.ToArray(); }
 public void Dispose() {}
}
public struct FastBufferReader {
 readonly byte[] data;
 internal FastBufferReader(byte[] d) { data = d; Position = 0; }
 public int Length { get { return data.Length; } }
 public int Position { get; private set; }
 public void ReadValueSafe(out int value) { value = Read<int>(); }
 public void ReadValueSafe(out ulong value) { value = Read<ulong>(); }
 public void ReadValueSafe(out float value) { value = Read<float>(); }
 T Read<T>() where T : unmanaged { T value = MemoryMarshal.Read<T>(data.AsSpan(Position)); Position += Marshal.SizeOf<T>(); return value; }
}
public sealed class NetworkSpawnManager { public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>(); }
public sealed class NetworkObject : MonoBehaviour {
 public ulong NetworkObjectId, OwnerClientId;
 public bool IsSpawned { get { NetworkObject o; return NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out o) && o == this; } }
 public void Spawn() { NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this; }
}
public class NetworkBehaviour : MonoBehaviour {
 NetworkObject Net { get { return GetComponentInParent<NetworkObject>(true); } }
 public bool IsOwner { get { return Net != null && Net.OwnerClientId == NetworkManager.Singleton.LocalClientId; } }
 public bool IsSpawned { get { return Net != null && Net.IsSpawned; } }
 public ulong NetworkObjectId { get { return Net.NetworkObjectId; } }
 /// <summary>
 /// The index among the NetworkBehaviours under its NetworkObject.
 /// </summary>
 public ushort NetworkBehaviourId { get { return (ushort)Array.IndexOf(Net.GetComponentsInChildren<NetworkBehaviour>(true), this); } }
}
}
