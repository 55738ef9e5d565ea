/*
 * Gives doors hit points that tool hits wear down and lets held keys lock and unlock doors, with
 * the server deciding every change. Owner clients raycast from the camera and send a request
 * through Plugin.Bus. Plugin.Request on the server rechecks player, distance, cooldown and its own
 * raycast, then publishes an APPLY packet that Plugin.Apply runs on every machine. Apply records
 * each door's last packet in States, which the Harmony patches read to keep locked doors shut and
 * broken doors from relocking. Clients re-ask the server with QUERY every five seconds, and States
 * is cleared when the map seed changes or the ship leaves.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using WELVOTO.Remakes;

namespace WELVOTO.DoorTools {
/// <summary>
/// Operation codes carried in Packet.Op. ATTACK and APPLY share 1 because requests and state
/// updates travel on separate Wire channels, so the value means ATTACK in Request and APPLY in
/// Apply.
/// </summary>
static class Codes {
 internal const int ATTACK = 1, APPLY = 1, LOCK = 2, UNLOCK = 3, CONSUME = 4, RESULT = 5, QUERY = 9;
 /// <summary>
 /// Layer mask shared by every door raycast, on clients and server alike.
 /// </summary>
 internal const int MASK = 2816;
}

public static class DoorDamage {
 /// <summary>
 /// Health after one hit of force times perForce, multiplied as long so large config values cannot
 /// wrap around. For example, health 100, force 1 and perForce 20 gives 80, and five such hits
 /// reach 0. Health at or below zero stays 0, and a non-positive force or multiplier leaves health
 /// unchanged.
 /// </summary>
 public static int Remaining(int health, int force, int perForce) {
  if (health <= 0) return 0;
  if (force <= 0 || perForce <= 0) return health;
  long damage = (long)force * perForce;
  return damage < health ? health - (int)damage : 0;
 }
}

/// <summary>
/// Drops repeated presses of the same key. A press within 0.35 s of the last accepted one is
/// rejected without moving the window, so presses at 1.0, 1.2 and 1.4 s give accept, reject,
/// accept. A time earlier than the stored one is accepted, and releases are never accepted.
/// </summary>
public sealed class KeyPressGate {
 readonly Dictionary<int, float> lastPress = new Dictionary<int, float>();
 public bool Accept(int key, bool down, float time) {
  if (!down) return false;
  float last;
  if (lastPress.TryGetValue(key, out last) && time >= last && time - last < 0.35f) return false;
  lastPress[key] = time;
  return true;
 }
}

[BepInPlugin("welvoto.doortools", "工具破门与钥匙锁门", "0.1.6")]
public sealed class Plugin : BaseUnityPlugin {
 internal static Plugin Instance;
 internal static Wire Bus;
 internal static ConfigEntry<int> Health, Damage;
 bool adaptersInstalled;
 /// <summary>
 /// Unscaled time at which a client next sends QUERY.
 /// </summary>
 float query;
 /// <summary>
 /// Per-client request cooldowns, keyed as sender*2 plus 1 for key operations, so attacks and key
 /// use are throttled separately; client 3 uses 6 for attacks and 7 for keys.
 /// </summary>
 readonly Dictionary<ulong, float> cooldown = new Dictionary<ulong, float>();
 /// <summary>
 /// Last map seed seen; int.MinValue makes the first round count as a change.
 /// </summary>
 int seed = int.MinValue;
 void Awake() {
  // If either listed plugin is loaded, Awake returns before Bus is created, so Update exits at
  // once and no patches are applied.
  foreach (PluginInfo item in Chainloader.PluginInfos.Values)
   if (item.Metadata.Name == "DoorBreach" || item.Metadata.Name == "KeysLockDoors") {
    Logger.LogError("Disable old door plugins before DoorTools.");
    return;
   }
  Instance = this;
  Health = Config.Bind("Doors", "Health", 100, new ConfigDescription("普通门生命值；铲子标准20伤害，100血需5下", new AcceptableValueRange<int>(1, 100000)));
  Damage = Config.Bind("Doors", "DamagePerHitForce", 20, new ConfigDescription("原生命中力度1换算成多少门伤害；普通铲子力度1", new AcceptableValueRange<int>(1, 10000)));
  Bus = new Wire("welvoto.doortools.v1", Request, Apply);
  new Harmony("welvoto.doortools").PatchAll();
 }
 void Update() {
  if (Bus == null) return;
  // Adapters are installed once, on the first frame after a successful Awake.
  if (!adaptersInstalled) { WeaponAdapters.Install(); adaptersInstalled = true; }
  // Tick runs every frame so Bus rebinds when the network session starts or changes.
  Bus.Tick();
  if (!Bus.Ready) return;
  StartOfRound round = StartOfRound.Instance;
  if (round == null) return;
  // A new map seed means a new level, so stored door states, cooldowns and the query timer are
  // reset.
  if (seed != round.randomMapSeed) { seed = round.randomMapSeed; States.Clear(); cooldown.Clear(); query = 0; }
  // Clients poll every 5 s outside the ship phase so door states they did not receive are filled
  // in.
  if (!Bus.Server && !round.inShipPhase && Time.unscaledTime >= query) { query = Time.unscaledTime + 5; Bus.Ask(new Packet { Op = Codes.QUERY }); }
 }
 /// <summary>
 /// Server handler for client requests, also called directly for the host's own. Every check must
 /// pass before anything is published; failures return silently except the warning for key
 /// requests.
 /// </summary>
 void Request(ulong sender, Packet p) {
  if (p.Op == Codes.QUERY) {
   // Replies go only to the asker, with the lock flag re-read from the live door rather than the
   // stored packet; states whose door no longer resolves are skipped.
   foreach (Packet state in States.Values) {
    Packet publish = state; DoorLock d = Resolve(publish);
    if (d != null) { publish.Scalar = d.isLocked ? 1 : 0; Bus.Reply(sender, publish); }
   }
   return;
  }
  PlayerControllerB player = Wire.Player(sender);
  DoorLock door = Resolve(p);
  if(p.Op==Codes.LOCK||p.Op==Codes.UNLOCK){Logger.LogInfo("Key server request op="+p.Op+" playerFound="+(player!=null)+" doorFound="+(door!=null));}
  // Rejects unknown or dead players, unresolved or unspawned doors, and cameras more than 5 units
  // from the door.
  if (player == null || door == null || !door.IsSpawned || Vector3.Distance(player.gameplayCamera.transform.position, door.transform.position) > 5) return;
  GrabbableObject held = player.currentlyHeldObjectServer;
  if (held == null) return;
  ulong limitKey = sender * 2 + (p.Op == Codes.LOCK || p.Op == Codes.UNLOCK ? 1UL : 0UL); float time;
  // Key operations need 0.35 s between accepted requests and attacks 0.12 s; the timestamp is
  // stored only when a request is accepted below.
  if (cooldown.TryGetValue(limitKey, out time) && Time.unscaledTime - time < (p.Op == Codes.LOCK || p.Op == Codes.UNLOCK ? 0.35f : 0.12f)) return;
  RaycastHit hit;
  // The server repeats the player's look ray, 3.5 units against the client's 3.2 or 3, and its
  // door must be the requested one; attacks include trigger colliders as the client's attack ray
  // does.
  if (!Physics.Raycast(new Ray(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward), out hit, 3.5f, Codes.MASK,p.Op==Codes.ATTACK?QueryTriggerInteraction.Collide:QueryTriggerInteraction.UseGlobal) || FindDoor(hit.collider) != door) {
   if (p.Op != Codes.ATTACK) Logger.LogWarning("Key request rejected: server ray target differs"); return;
  }
  // A broken door accepts no further hits or key use.
  if (Broken(door)) return;
  // A held item with no force does not count as an attack; the request then falls through to the
  // key checks, which need a KeyItem.
  if (p.Op == Codes.ATTACK && WeaponAdapters.Force(held) > 0) {
   cooldown[limitKey] = Time.unscaledTime;
   // A door with no stored state starts at the configured Health.
   Packet state; int health = States.TryGetValue(door, out state) ? state.Value : Health.Value;
   health = DoorDamage.Remaining(health, WeaponAdapters.Force(held), Damage.Value);
   // Publish applies the packet on the server and sends it to every other client; the current lock
   // flag is kept.
   Bus.Publish(new Packet { Op = Codes.APPLY, Id = p.Id, Actor = p.Actor, Value = health, Scalar = door.isLocked ? 1 : 0 });
   return;
  }
  // Locking needs a held key and an unlocked, closed door that is not being picked; health is
  // carried over so locking does not repair the door.
  if (p.Op == Codes.LOCK && held is KeyItem && !door.isLocked && !Opened(door)&&!door.isPickingLock) {
   cooldown[limitKey] = Time.unscaledTime; Packet state; int health = States.TryGetValue(door, out state) ? state.Value : Health.Value;
   Bus.Publish(new Packet { Op = Codes.APPLY, Id = p.Id, Actor = p.Actor, Value = health, Scalar = 1 });
   Logger.LogInfo("Key LOCK accepted: door="+door.NetworkObjectId+":"+door.NetworkBehaviourId+" locked="+door.isLocked);
   // RESULT makes only the requester show the locked tip, and CONSUME tells it to despawn the key
   // with this NetworkObjectId.
   Bus.Reply(sender, new Packet { Op = Codes.RESULT, Value = 1 });
   Bus.Reply(sender, new Packet { Op = Codes.CONSUME, Id = held.NetworkObjectId, Actor = sender });
  } else if (p.Op == Codes.UNLOCK && held is KeyItem && door.isLocked&&!door.isPickingLock) {
   cooldown[limitKey] = Time.unscaledTime; Packet state; int health = States.TryGetValue(door, out state) ? state.Value : Health.Value;
   Bus.Publish(new Packet { Op = Codes.APPLY, Id = p.Id, Actor = p.Actor, Value = health, Scalar = 0 });
   Logger.LogInfo("Key UNLOCK accepted: door="+door.NetworkObjectId+":"+door.NetworkBehaviourId);
   Bus.Reply(sender, new Packet { Op = Codes.CONSUME, Id = held.NetworkObjectId, Actor = sender });
  }
 }
 /// <summary>
 /// Runs on every machine for server state packets. CONSUME and RESULT act on the local player; any
 /// other op is treated as a door state keyed by the door's NetworkObjectId and NetworkBehaviourId.
 /// </summary>
 static void Apply(Packet p) {
  if (p.Op == Codes.CONSUME) {
   PlayerControllerB player = StartOfRound.Instance == null ? null : StartOfRound.Instance.localPlayerController;
   // The key is despawned only by the client whose id matches Actor while still holding that exact
   // key, so a stale packet does nothing.
   if (player != null && player.actualClientId == p.Actor && player.currentlyHeldObjectServer is KeyItem && player.currentlyHeldObjectServer.NetworkObjectId == p.Id){Instance.Logger.LogInfo("Confirmed key action: consume key="+p.Id);player.DespawnHeldObject();}
   return;
  }
  if(p.Op == Codes.RESULT){KeyInput.Notify("门已上锁");return;}
  DoorLock door = Resolve(p);if(door==null)return;
  // Captured before States is overwritten, because Broken reads the stored health.
  bool wasBroken=Broken(door);
  // changed only decides whether to log.
  Packet old;bool changed=!States.TryGetValue(door,out old)||old.Value!=p.Value||old.Scalar!=p.Scalar;
  States[door] = p;if(changed&&Instance!=null)Instance.Logger.LogInfo("Door state applied door="+p.Id+":"+p.Actor+" hp="+p.Value+" locked="+(p.Scalar>0)+" localServer="+(Bus!=null&&Bus.Server));
  // Zero health breaks the door; otherwise Scalar above zero locks it and zero unlocks it together
  // with its twin.
  if (p.Value <= 0) {
   // The first zero-health packet breaks the door open; later ones, such as QUERY replies, only
   // clear lock state so the door is not forced open again.
   if(!wasBroken)Break(door);else RestoreUnlocked(door);
   if (door.twinDoor != null) {
    // Double doors break as a pair: the twin gets its own zero-health state so Broken and NoRelock
    // treat it the same way.
    DoorLock twin = door.twinDoor; bool twinBroken=Broken(twin); States[twin] = new Packet { Op = Codes.APPLY, Id = twin.NetworkObjectId, Actor = twin.NetworkBehaviourId, Value = 0 };
    if(!twinBroken)Break(twin);else RestoreUnlocked(twin);
   }
  } else if (p.Scalar > 0 && !door.isLocked)door.LockDoor(30);
  else if (p.Scalar <= 0){if(door.isLocked)door.UnlockDoor();if(door.twinDoor!=null&&door.twinDoor.isLocked)door.twinDoor.UnlockDoor();}
 }
 /// <summary>
 /// Unlocks and clears lock state before opening, because the patches below turn SetDoorAsOpen and
 /// SetBoolOnClientOnly into a close while isLocked is true.
 /// </summary>
 static void Break(DoorLock d) { if (d.isLocked)d.UnlockDoor();RestoreUnlocked(d);d.SetDoorAsOpen(true);AnimatedObjectTrigger animation=d.GetComponent<AnimatedObjectTrigger>();if(animation!=null)animation.SetBoolOnClientOnly(true); }
 /// <summary>
 /// Clears lock and pick state and makes both interact triggers usable again with the door's
 /// default hold time, read by reflection from private DoorLock fields; nav-mesh carving is turned
 /// off.
 /// </summary>
 internal static void RestoreUnlocked(DoorLock d){d.isLocked=false;d.isPickingLock=false;float held=(float)AccessTools.Field(typeof(DoorLock),"defaultTimeToHold").GetValue(d);foreach(InteractTrigger trigger in new InteractTrigger[]{d.doorTrigger,d.doorTriggerB})if(trigger!=null){trigger.interactable=true;trigger.hoverTip="Use door : [LMB]";trigger.disabledHoverTip="";trigger.holdTip="";trigger.timeToHold=held;trigger.timeToHoldSpeedMultiplier=1;}UnityEngine.AI.NavMeshObstacle obstacle=AccessTools.Field(typeof(DoorLock),"navMeshObstacle").GetValue(d) as UnityEngine.AI.NavMeshObstacle;if(obstacle!=null)obstacle.carving=false;}
 /// <summary>
 /// Maps a packet back to a door: Id is the NetworkObjectId and Actor the NetworkBehaviourId.
 /// </summary>
 internal static DoorLock Resolve(Packet p) { Transform root = Wire.Object<Transform>(p.Id); return root == null ? null : FindNetworkDoor(root, p.Actor); }
 /// <summary>
 /// Searches inactive children too, but accepts only a DoorLock whose nearest NetworkObject is root
 /// itself, so doors of nested network objects cannot match by behaviour id.
 /// </summary>
 internal static DoorLock FindNetworkDoor(Transform root, ulong behaviour) {
  DoorLock[] doors = root.GetComponentsInChildren<DoorLock>(true);
  for (int i = 0; i < doors.Length; i++) {
   NetworkObject owner = doors[i].GetComponentInParent<NetworkObject>(true);
   if (owner != null && owner.transform == root && doors[i].NetworkBehaviourId == behaviour) return doors[i];
  }
  return null;
 }
 /// <summary>
 /// Null shovels and negative forces give 0.
 /// </summary>
 internal static int ShovelForce(Shovel weapon) { return weapon == null ? 0 : Math.Max(0, weapon.shovelHitForce); }
 internal static bool Opened(DoorLock d) { AnimatedObjectTrigger anim = d.GetComponent<AnimatedObjectTrigger>(); return anim != null && anim.boolValue; }
 /// <summary>
 /// Broken means a stored state with health at or below zero; doors never hit have no state and
 /// count as intact.
 /// </summary>
 internal static bool Broken(DoorLock d) { Packet state; return d != null && States.TryGetValue(d, out state) && state.Value <= 0; }
 /// <summary>
 /// Looks on the collider, then through a TriggerPointToDoor link, then among parents; a link with
 /// no target yields null.
 /// </summary>
 internal static DoorLock FindDoor(Collider c) { if(c==null)return null;DoorLock door=c.GetComponent<DoorLock>();if(door!=null)return door;TriggerPointToDoor trigger=c.GetComponent<TriggerPointToDoor>();return trigger!=null?trigger.pointToDoor:c.GetComponentInParent<DoorLock>(); }
 /// <summary>
 /// Last applied packet per door, kept on every machine.
 /// </summary>
 internal static readonly Dictionary<DoorLock, Packet> States = new Dictionary<DoorLock, Packet>();
 internal static void KeyLog(string message){if(Instance!=null)Instance.Logger.LogInfo(message);}
 internal static void AskKey(DoorLock d,int op){Bus.Ask(new Packet{Op=op,Id=d.NetworkObjectId,Actor=d.NetworkBehaviourId});}
 /// <summary>
 /// Client side of an attack: only the owning player asks, and only when the network is ready and
 /// the 3.2-unit look ray, triggers included, lands on a spawned door.
 /// </summary>
 internal static void Action(PlayerControllerB p, int action) {
  if (p == null || !p.IsOwner || Bus == null || !Bus.Ready) return;
  RaycastHit hit;
  if (!Physics.Raycast(p.gameplayCamera.transform.position, p.gameplayCamera.transform.forward, out hit, 3.2f, Codes.MASK, QueryTriggerInteraction.Collide))return;
  DoorLock door = FindDoor(hit.collider);
  if (door != null && door.IsSpawned) Bus.Ask(new Packet { Op = action, Id = door.NetworkObjectId, Actor = door.NetworkBehaviourId });
 }
}

[HarmonyPatch(typeof(Shovel), "HitShovel")]
static class ShovelHit {
 /// <summary>
 /// Runs after each shovel swing that was not cancelled, on the wielder's machine.
 /// </summary>
 static void Postfix(Shovel __instance, bool cancel) { if (!cancel && __instance.IsOwner) Plugin.Action(__instance.playerHeldBy, Codes.ATTACK); }
}

[HarmonyPatch(typeof(GrabbableObject), "UseItemOnClient")]
static class KeyUseEntrance {
 [HarmonyPriority(Priority.First)]
 static bool Prefix(GrabbableObject __instance, bool __0) {
  KeyItem key=__instance as KeyItem;if(key==null)return true;KeyInput.Use(key,__0);return false;
 }
}

[HarmonyPatch(typeof(KeyItem), "ItemActivate")]
static class KeyLock {
 [HarmonyPriority(Priority.First)]
 static bool Prefix(KeyItem __instance, bool __1) {
  KeyInput.Use(__instance, __1);return false;
 }
}

static class KeyInput {
 static readonly KeyPressGate Gate=new KeyPressGate();
 internal static void Notify(string text){if(HUDManager.Instance!=null)HUDManager.Instance.DisplayTip("钥匙",text);}
 /// <summary>
 /// Only the owner holding this key, on a press the gate accepts, looking at a door within 3 units,
 /// sends a request. Broken and open doors are rejected locally with a tip; the server rechecks
 /// everything before acting.
 /// </summary>
 internal static void Use(KeyItem key,bool down) {
  if (!down) return;PlayerControllerB player=key.playerHeldBy;
  if (player == null || !key.IsOwner || player.currentlyHeldObjectServer != key) return;
  if(!Gate.Accept(key.GetInstanceID(),down,Time.unscaledTime))return;
  RaycastHit hit;if(!Physics.Raycast(player.gameplayCamera.transform.position,player.gameplayCamera.transform.forward,out hit,3,Codes.MASK))
  {Plugin.KeyLog("Key use: no native ray hit");return;}
  DoorLock door=Plugin.FindDoor(hit.collider);
  Plugin.KeyLog("Key use: collider="+hit.collider.name+" door="+(door==null?"none":door.name)+" locked="+(door!=null&&door.isLocked)+" opened="+(door!=null&&Plugin.Opened(door))+" itemType="+key.GetType().FullName);
  if(door==null)return;
  if(Plugin.Broken(door)){Notify("门锁已损坏，无法上锁");return;}
  if(!door.isLocked&&Plugin.Opened(door)){Notify("请先关门再上锁");return;}
  if(Plugin.Bus==null||!Plugin.Bus.Ready||!door.IsSpawned){Plugin.KeyLog("Key use rejected: network or door not ready");Notify("门尚未准备好，请稍后再试");return;}
  Plugin.KeyLog("Key request: "+(door.isLocked?"UNLOCK":"LOCK")+" door="+door.NetworkObjectId+":"+door.NetworkBehaviourId);
  // The op follows the door's local lock flag: locked doors are asked to unlock, unlocked ones to
  // lock.
  Plugin.AskKey(door,door.isLocked?Codes.UNLOCK:Codes.LOCK);
 }
}


[HarmonyPatch(typeof(DoorLock), "OpenOrCloseDoor")]
static class LockedDoorCannotOpen {
 /// <summary>
 /// Locked doors ignore open and close interactions.
 /// </summary>
 static bool Prefix(DoorLock __instance) { return !__instance.isLocked; }
}
[HarmonyPatch(typeof(DoorLock), "SetDoorAsOpen")]
static class LockedDoorSetState {
 /// <summary>
 /// Any attempt to open a locked door becomes a close.
 /// </summary>
 static void Prefix(DoorLock __instance, ref bool __0) { if (__instance.isLocked) __0 = false; }
}
[HarmonyPatch(typeof(AnimatedObjectTrigger), "SetBoolOnClientOnly")]
static class LockedDoorSetAnimation {
 static void Prefix(AnimatedObjectTrigger __instance, ref bool __0) {
  // The door animation likewise cannot be set to open while locked.
  DoorLock door = __instance.GetComponent<DoorLock>(); if (door != null && door.isLocked) __0 = false;
 }
}
[HarmonyPatch(typeof(DoorLock), "LockDoor")]
static class NoRelock {
 /// <summary>
 /// Broken doors cannot be locked again by any caller.
 /// </summary>
 static bool Prefix(DoorLock __instance) { return !Plugin.Broken(__instance); }
}
[HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
static class Clear {
 /// <summary>
 /// Door states reset when the ship leaves; cooldowns stay until the next seed change.
 /// </summary>
 static void Postfix() { Plugin.States.Clear(); }
}
[HarmonyPatch(typeof(AnimatedObjectTrigger), "TriggerAnimation")]
static class LockedDoorAnimation {
 /// <summary>
 /// Locked doors do not play the player-triggered animation.
 /// </summary>
 static bool Prefix(AnimatedObjectTrigger __instance) { DoorLock door = __instance.GetComponent<DoorLock>(); return door == null || !door.isLocked; }
}
[HarmonyPatch(typeof(AnimatedObjectTrigger), "TriggerAnimationNonPlayer")]
static class LockedEnemyDoorAnimation {
 /// <summary>
 /// Nor the animation triggered by non-players.
 /// </summary>
 static bool Prefix(AnimatedObjectTrigger __instance) { DoorLock door = __instance.GetComponent<DoorLock>(); return door == null || !door.isLocked; }
}
}
