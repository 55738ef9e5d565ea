using System;
using System.Collections.Generic;

namespace WELVOTO.DoorTools {
/// <summary>
/// The hit force of each weapon the plugin knows, registered by item type. An item without an
/// adapter, such as a key, has no force.
/// </summary>
static class WeaponAdapters {
 static readonly Dictionary<Type, Func<GrabbableObject, int>> adapters = new Dictionary<Type, Func<GrabbableObject, int>>();
 internal static void Install() { adapters[typeof(Shovel)] = held => Plugin.ShovelForce(held as Shovel); }
 internal static int Force(GrabbableObject held) { Func<GrabbableObject, int> adapter; return held != null && adapters.TryGetValue(held.GetType(), out adapter) ? adapter(held) : 0; }
}
}
