// The game's part, over the stand-ins: starts the network as host or client, builds the same world
// on both sides, loads the plug-in and runs frames while it reads commands from standard input.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using WELVOTO.DoorTools;

static class Program {
 static NetworkManager net; static DoorLock[] doors; static PlayerControllerB[] players; static ulong nextItem;
 static void Main(string[] args) {
  int port = args.Length > 1 ? int.Parse(args[1]) : 7777; net = new NetworkManager();
  if (args.Length > 0 && args[0] == "host") net.StartHost(port); else net.StartClient(port);
  GameObject root = new GameObject("Door"); NetworkObject door = root.AddComponent<NetworkObject>(); door.NetworkObjectId = 1; door.Spawn();
  doors = new[] { Door(root, "A", 0), Door(root, "B", 1.2f) }; doors[0].twinDoor = doors[1]; doors[1].twinDoor = doors[0];
  players = new[] { Player(0), Player(1) };
  StartOfRound round = StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
  round.randomMapSeed = 1; round.allPlayerScripts = players; round.localPlayerController = players[net.LocalClientId];
  HUDManager.Instance = new GameObject("HUDManager").AddComponent<HUDManager>();
  net.CustomMessagingManager.RegisterNamedMessageHandler("example.hold", (sender, r) => { int kind; ulong id; r.ReadValueSafe(out kind); r.ReadValueSafe(out id); Hold(players[sender], kind, id); });
  nextItem = 100 + 1000 * net.LocalClientId; Take(0);
  GameObject loader = Chainloader.Start(typeof(Plugin));
  ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
  new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Enqueue(line); lines.Enqueue(null); }) { IsBackground = true }.Start();
  for (float wait = 0; ; Thread.Sleep(16)) {
   net.Poll(); loader.SendMessage("Update"); string command;
   if (Time.unscaledTime >= wait && lines.TryDequeue(out command)) { if (command == null) return; wait = Time.unscaledTime + Run(command.Split(' ')); }
  }
 }
 /// <summary>
 /// Runs one command and returns the seconds to wait before the next.
 /// </summary>
 static float Run(string[] command) {
  StartOfRound round = StartOfRound.Instance; PlayerControllerB me = round.localPlayerController;
  switch (command[0]) {
   case "use": if (me.currentlyHeldObjectServer != null) me.currentlyHeldObjectServer.UseItemOnClient(true); break;
   case "open": doors[0].OpenOrCloseDoor(me); break;
   case "enemy": doors[0].GetComponent<AnimatedObjectTrigger>().TriggerAnimationNonPlayer(); break;
   case "hold": Take(command[1] == "key" ? 1 : 0); break;
   case "wait": return float.Parse(command[1], CultureInfo.InvariantCulture);
   case "land": round.randomMapSeed++; round.inShipPhase = false; foreach (DoorLock d in doors) { d.isLocked = false; d.GetComponent<AnimatedObjectTrigger>().boolValue = false; } break;
   case "leave": round.ShipHasLeft(); break;
   case "show": foreach (DoorLock d in doors) Console.WriteLine("door " + d.name + " locked=" + d.isLocked + " open=" + d.GetComponent<AnimatedObjectTrigger>().boolValue); break;
  }
  return 0;
 }
 /// <summary>
 /// A door on a layer inside the plug-in's mask, with its collider, animation, trigger and obstacle.
 /// </summary>
 static DoorLock Door(GameObject root, string name, float x) {
  GameObject g = new GameObject(name); g.layer = 9; g.transform.parent = root.transform; g.transform.position = new Vector3(x, 1.5f, 0);
  g.AddComponent<NavMeshObstacle>(); g.AddComponent<Collider>(); g.AddComponent<AnimatedObjectTrigger>();
  DoorLock d = g.AddComponent<DoorLock>(); d.doorTrigger = g.AddComponent<InteractTrigger>(); return d;
 }
 /// <summary>
 /// A player of the given client, its camera 1.5 m in front of door A and looking at it.
 /// </summary>
 static PlayerControllerB Player(ulong id) {
  GameObject g = new GameObject("Player" + id); g.AddComponent<NetworkObject>().OwnerClientId = id;
  PlayerControllerB p = g.AddComponent<PlayerControllerB>(); p.actualClientId = id; p.isPlayerControlled = true;
  GameObject eye = new GameObject("Camera" + id); eye.transform.parent = g.transform; eye.transform.position = new Vector3(0, 1.5f, -1.5f); p.gameplayCamera = eye.AddComponent<Camera>(); return p;
 }
 /// <summary>
 /// The local player takes a new shovel (0) or key (1). A client tells the host, whose copy of the
 /// player then holds the same item under the same id.
 /// </summary>
 static void Take(int kind) {
  ulong id = nextItem++; Hold(players[net.LocalClientId], kind, id);
  if (!net.IsServer) using (FastBufferWriter w = new FastBufferWriter(12, Allocator.Temp)) { w.WriteValueSafe(kind); w.WriteValueSafe(id); net.CustomMessagingManager.SendNamedMessage("example.hold", NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced); }
 }
 static void Hold(PlayerControllerB player, int kind, ulong id) {
  GameObject g = new GameObject(kind == 0 ? "Shovel" : "Key"); NetworkObject o = g.AddComponent<NetworkObject>(); o.NetworkObjectId = id; o.OwnerClientId = player.actualClientId; o.Spawn();
  GrabbableObject item = kind == 0 ? (GrabbableObject)g.AddComponent<Shovel>() : g.AddComponent<KeyItem>(); item.playerHeldBy = player; player.currentlyHeldObjectServer = item;
 }
}
