// Stand-in for the Unity engine: only the members that src/ and example/ call, doing their work
// plainly on this machine. No rendering, no scene; Physics knows sphere colliders alone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace Unity.Collections { public enum Allocator { Temp } }
namespace UnityEngine.AI { public class NavMeshObstacle : Behaviour { public bool carving; } }

namespace UnityEngine {
public class Object {
 static int next; readonly int id = ++next;
 public virtual string name { get; set; }
 public int GetInstanceID() { return id; }
}
public sealed class GameObject : Object {
 internal readonly List<Component> components = new List<Component>();
 public int layer; public readonly Transform transform;
 public GameObject(string name) { this.name = name; transform = (Transform)Add(new Transform()); }
 Component Add(Component c) { c.gameObject = this; components.Add(c); return c; }
 /// <summary>
 /// As the engine does, a new component's Awake runs before AddComponent returns.
 /// </summary>
 public Component AddComponent(Type type) { Component c = Add((Component)Activator.CreateInstance(type)); Call(c, "Awake"); return c; }
 public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
 /// <summary>
 /// Unity's SendMessage requires a receiver by default and logs an error when no component has the
 /// method. This stub skips such components silently.
 /// </summary>
 public void SendMessage(string method) { foreach (Component c in components.ToArray()) Call(c, method); }
 static void Call(Component c, string method) { MethodInfo m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (m != null) m.Invoke(c, null); }
}
public class Component : Object {
 public GameObject gameObject { get; internal set; }
 public Transform transform { get { return gameObject.transform; } }
 public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
 public T GetComponent<T>() where T : Component { foreach (Component c in gameObject.components) if (c is T t) return t; return null; }
 public T GetComponentInParent<T>(bool includeInactive = false) where T : Component { for (Transform t = transform; t != null; t = t.parent) { T c = t.GetComponent<T>(); if (c != null) return c; } return null; }
 public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component { List<T> found = new List<T>(); transform.Collect(found); return found.ToArray(); }
}
public class Behaviour : Component {}
public class MonoBehaviour : Behaviour {}
public sealed class Camera : Behaviour {}
public sealed class Transform : Component {
 readonly List<Transform> children = new List<Transform>(); Transform up;
 public Vector3 position, forward = new Vector3(0, 0, 1);
 public Transform parent { get { return up; } set { if (up != null) up.children.Remove(this); up = value; if (up != null) up.children.Add(this); } }
 internal void Collect<T>(List<T> found) { foreach (Component c in gameObject.components) if (c is T t) found.Add(t); foreach (Transform child in children) child.Collect(found); }
}
/// <summary>
/// A sphere of the given radius around its transform's position.
/// </summary>
public class Collider : Component {
 /// <summary>
 /// Every collider ever constructed stays in this list for Raycast to scan. In Unity the base
 /// Collider has no radius, and destroyed or disabled colliders are not hit.
 /// </summary>
 internal static readonly List<Collider> All = new List<Collider>();
 public float radius = 0.5f; public bool isTrigger;
 public Collider() { All.Add(this); }
}
public struct Vector3 {
 public float x, y, z;
 public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
 public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
 public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
 public static float Distance(Vector3 a, Vector3 b) { return (float)Math.Sqrt(Dot(a - b, a - b)); }
}
public struct Ray { public Vector3 origin, direction; public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; } }
public struct RaycastHit { public Collider collider; }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public static class Physics {
 public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query) { return Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, query); }
 /// <summary>
 /// The nearest collider in the mask that the ray enters within maxDistance. Triggers count unless
 /// the query ignores them, UseGlobal following the engine's default of hitting them.
 /// </summary>
 public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) {
  hit = default(RaycastHit); float nearest = maxDistance, length = (float)Math.Sqrt(Vector3.Dot(direction, direction));
  foreach (Collider c in Collider.All) {
   if ((layerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
   Vector3 to = c.transform.position - origin; float along = Vector3.Dot(to, direction) / length, side = c.radius * c.radius - (Vector3.Dot(to, to) - along * along);
   if (side < 0) continue; float enter = along - (float)Math.Sqrt(side);
   if (enter >= 0 && enter <= nearest) { nearest = enter; hit.collider = c; }
  }
  return hit.collider != null;
 }
}
/// <summary>
/// Unity's unscaledTime holds the time at the start of the current frame. This stub reads a running
/// stopwatch, so two reads within one call can differ.
/// </summary>
public static class Time { static readonly Stopwatch clock = Stopwatch.StartNew(); public static float unscaledTime { get { return (float)clock.Elapsed.TotalSeconds; } } }
}
