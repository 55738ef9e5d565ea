/*
 * Checks the DoorTools rules without the game processes: damage arithmetic, the key press gate,
 * refusing to start beside an older door plugin, and Wire carrying packets over NetworkManager.
 * OldDoorPlugin exists only as a BepInPlugin named DoorBreach, for Chainloader to load together
 * with Plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using WELVOTO.DoorTools;
using WELVOTO.Remakes;
using Xunit;

[BepInPlugin("test.doorbreach", "DoorBreach", "1.0")]
public sealed class OldDoorPlugin : BaseUnityPlugin {}

public class RuleTests {
 [Fact]
 public void DamageLeavesHealthAndNeverOverflows() {
  Assert.Equal(80, DoorDamage.Remaining(100, 1, 20));
  Assert.Equal(0, DoorDamage.Remaining(0, 1, 20));
  Assert.Equal(100, DoorDamage.Remaining(100, 0, 20));
  // 70000 × 70000 is 4.9 billion, beyond int range, and the result must still be 0 rather than a
  // wrapped value.
  Assert.Equal(0, DoorDamage.Remaining(int.MaxValue, 70000, 70000));
 }
 [Fact]
 public void KeyGateTakesPressesOnlyAfterTheRepeatTime() {
  KeyPressGate gate = new KeyPressGate();
  // A press with the second argument false is refused.
  Assert.False(gate.Accept(1, false, 1));
  Assert.True(gate.Accept(1, true, 1));
  Assert.False(gate.Accept(1, true, 1.2f));
  Assert.True(gate.Accept(1, true, 1.4f));
  // A time earlier than the last accepted press is taken as well.
  Assert.True(gate.Accept(1, true, 0.5f));
 }
 [Fact]
 public void OldDoorPluginStopsTheStart() {
  StringWriter output = new StringWriter(); TextWriter console = Console.Out; Console.SetOut(output);
  // Console output is captured so the plugin's message can be read, and it is restored even if
  // Start throws.
  try { Chainloader.Start(typeof(OldDoorPlugin), typeof(Plugin)); } finally { Console.SetOut(console); }
  Assert.Contains("Disable old door plugins before DoorTools.", output.ToString());
  Assert.Null(Plugin.Instance); Assert.Null(Plugin.Bus); Assert.False(Harmony.HasAnyPatches("welvoto.doortools"));
 }
 [Fact]
 public void WireCarriesWholePacketsAndDropsOthers() {
  List<(ulong, Packet)> requests = new List<(ulong, Packet)>(); List<Packet> states = new List<Packet>();
  NetworkManager host = new NetworkManager(); host.StartHost(7821); Wire server = new Wire("test", (sender, p) => requests.Add((sender, p)), p => {}); server.Tick();
  NetworkManager client = new NetworkManager(); client.StartClient(7821); Wire remote = new Wire("test", (sender, p) => {}, states.Add); remote.Tick();
  // Extreme and fractional field values check that every field survives the round trip unchanged.
  Packet sent = new Packet { Op = 2, Value = -7, Id = ulong.MaxValue, Actor = 3, Scalar = 1, Position = new Vector3(1, 2, 3), Direction = new Vector3(-4, 5.5f, 6) };
  // A 60-byte message under the request name comes first. Only the whole packet from Ask should
  // reach the handler, and it should come from client 1.
  Send(client, "test.request", 15, NetworkManager.ServerClientId); remote.Ask(sent);
  Until(host, () => requests.Count > 0); Assert.Equal((1UL, sent), Assert.Single(requests));
  server.Publish(sent);
  Until(client, () => states.Count > 0); Assert.Equal(sent, Assert.Single(states));
  // A state that the client sends to itself does not come from the server.
  Send(client, "test.state", 16, client.LocalClientId); client.Poll(); Assert.Single(states);
 }
 static void Send(NetworkManager from, string name, int ints, ulong to) { using (FastBufferWriter w = new FastBufferWriter(ints * 4, Allocator.Temp)) { for (int i = 0; i < ints; i++) w.WriteValueSafe(i); from.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced); } }
 /// <summary>
 /// Polls for up to 500 × 10 ms, about 5 s, then returns without failing.
 /// </summary>
 static void Until(NetworkManager m, Func<bool> done) { for (int i = 0; i < 500 && !done(); i++) { m.Poll(); Thread.Sleep(10); } }
}
