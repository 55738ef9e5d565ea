/*
 * Carries fixed-size packets between server and clients over two named messages, one toward the
 * server for requests and one toward clients for state. Tick must run regularly: it binds the
 * handlers to the current NetworkManager and rebinds if the manager changes or stops listening.
 * The host never messages itself; Ask, Publish and Reply call the request or state callbacks
 * directly for the server's own id.
 */
using System;
using GameNetcodeStuff;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace WELVOTO.Remakes {
internal sealed class Wire {
 readonly string name; readonly Action<ulong, Packet> request; readonly Action<Packet> state; NetworkManager attached;
 internal Wire(string n, Action<ulong, Packet> r, Action<Packet> s) { name = n; request = r; state = s; }
 /// <summary>
 /// Ready needs a listening manager, and Server is false whenever Ready is.
 /// </summary>
 internal bool Ready { get { return attached != null && attached.IsListening; } } internal bool Server { get { return Ready && attached.IsServer; } }
 internal void Tick() {
  NetworkManager current = NetworkManager.Singleton;
  // Nothing to do while still bound to the same listening manager.
  if (current == attached && Ready) return;
  if (attached != null) {
   // Unregister failures are ignored so rebinding can proceed.
   try { attached.CustomMessagingManager.UnregisterNamedMessageHandler(name + ".request"); attached.CustomMessagingManager.UnregisterNamedMessageHandler(name + ".state"); } catch {}
  }
  attached = null;
  if (current == null || !current.IsListening || current.CustomMessagingManager == null) return;
  attached = current;
  current.CustomMessagingManager.RegisterNamedMessageHandler(name + ".request", OnRequest);
  current.CustomMessagingManager.RegisterNamedMessageHandler(name + ".state", OnState);
 }
 /// <summary>
 /// Only a server accepts requests, and only payloads with exactly 64 bytes remaining, the size
 /// Send allocates.
 /// </summary>
 void OnRequest(ulong sender, FastBufferReader reader) { if (Server && reader.Length - reader.Position == 64) request(sender, Read(reader)); }
 /// <summary>
 /// Clients accept state only from the server; the host gets its states through direct calls
 /// instead.
 /// </summary>
 void OnState(ulong sender, FastBufferReader reader) { if (Ready && !Server && sender == NetworkManager.ServerClientId && reader.Length - reader.Position == 64) state(Read(reader)); }
 internal void Ask(Packet p) { if (Ready) { if (Server) request(attached.LocalClientId, p); else Send(name + ".request", NetworkManager.ServerClientId, p); } }
 /// <summary>
 /// Server only: applies locally first, then sends to each connected client except the server.
 /// </summary>
 internal void Publish(Packet p) { if (!Server) return; state(p); foreach (ulong id in attached.ConnectedClientsIds) if (id != NetworkManager.ServerClientId) Send(name + ".state", id, p); }
 internal void Reply(ulong id, Packet p) { if (id == NetworkManager.ServerClientId) state(p); else Send(name + ".state", id, p); }
 /// <summary>
 /// Field order must match Read exactly; the three zero ints are padding within the 64 bytes
 /// receivers check, and Read ignores them. Delivery is reliable and sequenced.
 /// </summary>
 void Send(string channel, ulong target, Packet p) { using (FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp)) { writer.WriteValueSafe(p.Op); writer.WriteValueSafe(p.Value); writer.WriteValueSafe(p.Id); writer.WriteValueSafe(p.Actor); writer.WriteValueSafe(p.Scalar); writer.WriteValueSafe(p.Position.x); writer.WriteValueSafe(p.Position.y); writer.WriteValueSafe(p.Position.z); writer.WriteValueSafe(p.Direction.x); writer.WriteValueSafe(p.Direction.y); writer.WriteValueSafe(p.Direction.z); SendPadding(writer); attached.CustomMessagingManager.SendNamedMessage(channel, target, writer, NetworkDelivery.ReliableSequenced); } }
 static void SendPadding(FastBufferWriter w) {
  w.WriteValueSafe(0);w.WriteValueSafe(0);w.WriteValueSafe(0);
 }
 static Packet Read(FastBufferReader r) { Packet p = default(Packet); r.ReadValueSafe(out p.Op); r.ReadValueSafe(out p.Value); r.ReadValueSafe(out p.Id); r.ReadValueSafe(out p.Actor); r.ReadValueSafe(out p.Scalar); r.ReadValueSafe(out p.Position.x); r.ReadValueSafe(out p.Position.y); r.ReadValueSafe(out p.Position.z); r.ReadValueSafe(out p.Direction.x); r.ReadValueSafe(out p.Direction.y); r.ReadValueSafe(out p.Direction.z); return p; }
 /// <summary>
 /// Maps a client id to its player only while that player is controlled and alive; requests from
 /// anyone else resolve to null and are ignored.
 /// </summary>
 internal static PlayerControllerB Player(ulong sender) { StartOfRound round = StartOfRound.Instance; if (round == null || round.allPlayerScripts == null) return null; foreach (PlayerControllerB player in round.allPlayerScripts) if (player != null && player.actualClientId == sender && player.isPlayerControlled && !player.isPlayerDead) return player; return null; }
 /// <summary>
 /// Null when there is no manager or the id is not a spawned object.
 /// </summary>
 internal static T Object<T>(ulong id) where T : Component { NetworkManager m = NetworkManager.Singleton; NetworkObject obj; return m == null || m.SpawnManager == null || !m.SpawnManager.SpawnedObjects.TryGetValue(id, out obj) ? null : obj.GetComponent<T>(); }
}

}
