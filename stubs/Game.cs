// Stand-in for the game's own classes: plain fields and methods, only those src/ and example/ call.
// The methods that the plug-in patches are NoInlining, so the patched body is what runs.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace GameNetcodeStuff {
public class PlayerControllerB : NetworkBehaviour {
 public Camera gameplayCamera; public GrabbableObject currentlyHeldObjectServer; public ulong actualClientId; public bool isPlayerControlled, isPlayerDead;
 /// <summary>
 /// The held item leaves the hand and the spawned objects.
 /// </summary>
 public void DespawnHeldObject() { GrabbableObject held = currentlyHeldObjectServer; if (held == null) return; currentlyHeldObjectServer = null; held.playerHeldBy = null; NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(held.NetworkObjectId); }
}
}

public class GrabbableObject : NetworkBehaviour {
 public PlayerControllerB playerHeldBy;
 [MethodImpl(MethodImplOptions.NoInlining)] public void UseItemOnClient(bool buttonDown = true) { ItemActivate(true, buttonDown); }
 [MethodImpl(MethodImplOptions.NoInlining)] public virtual void ItemActivate(bool used, bool buttonDown = true) {}
}
public class Shovel : GrabbableObject {
 public int shovelHitForce = 1;
 [MethodImpl(MethodImplOptions.NoInlining)] public override void ItemActivate(bool used, bool buttonDown = true) { HitShovel(); }
 /// <summary>
 /// The body is empty in this stub, so a swing hits nothing; in the game it finds what is in front
 /// of the player and damages it.
 /// </summary>
 [MethodImpl(MethodImplOptions.NoInlining)] public void HitShovel(bool cancel = false) {}
}
public class KeyItem : GrabbableObject {
 [MethodImpl(MethodImplOptions.NoInlining)] public override void ItemActivate(bool used, bool buttonDown = true) {}
}
public class StartOfRound : MonoBehaviour {
 public static StartOfRound Instance;
 public int randomMapSeed; public bool inShipPhase; public PlayerControllerB[] allPlayerScripts; public PlayerControllerB localPlayerController;
 [MethodImpl(MethodImplOptions.NoInlining)] public void ShipHasLeft() { inShipPhase = true; }
}
public class HUDManager : MonoBehaviour {
 public static HUDManager Instance;
 /// <summary>
 /// This stub prints the tip to standard output, while the game shows it on the player's screen.
 /// </summary>
 public void DisplayTip(string headerText, string bodyText) { Console.WriteLine("[Tip] " + headerText + ": " + bodyText); }
}
public class InteractTrigger : MonoBehaviour { public bool interactable = true; public string hoverTip, disabledHoverTip, holdTip; public float timeToHold, timeToHoldSpeedMultiplier = 1; }
public class TriggerPointToDoor : MonoBehaviour { public DoorLock pointToDoor; }
public class AnimatedObjectTrigger : MonoBehaviour {
 public bool boolValue;
 [MethodImpl(MethodImplOptions.NoInlining)] public void SetBoolOnClientOnly(bool setTo) { boolValue = setTo; }
 [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerAnimation(PlayerControllerB playerWhoTriggered) { boolValue = !boolValue; }
 [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerAnimationNonPlayer() { boolValue = !boolValue; }
}
/// <summary>
/// Awake takes the NavMeshObstacle added before it. Open or shut is the AnimatedObjectTrigger's boolValue.
/// </summary>
public class DoorLock : NetworkBehaviour {
 public bool isLocked, isPickingLock; public DoorLock twinDoor; public InteractTrigger doorTrigger, doorTriggerB;
 float defaultTimeToHold = 0.3f; NavMeshObstacle navMeshObstacle;
 void Awake() { navMeshObstacle = GetComponent<NavMeshObstacle>(); }
 [MethodImpl(MethodImplOptions.NoInlining)] public void LockDoor(float timeToLockAlready = 30) { isLocked = true; }
 [MethodImpl(MethodImplOptions.NoInlining)] public void UnlockDoor() { isLocked = false; }
 [MethodImpl(MethodImplOptions.NoInlining)] public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered) { GetComponent<AnimatedObjectTrigger>().TriggerAnimation(playerWhoTriggered); }
 [MethodImpl(MethodImplOptions.NoInlining)] public void SetDoorAsOpen(bool open) { GetComponent<AnimatedObjectTrigger>().boolValue = open; }
}
