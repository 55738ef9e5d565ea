using UnityEngine;

namespace WELVOTO.Remakes {
/// <summary>
/// One request or state. Wire sends the fields in this order and three padding ints after them, 64
/// bytes in all. A struct, so a copy of a stored state can change without changing the stored one.
/// </summary>
internal struct Packet { public int Op, Value; public ulong Id, Actor; public int Scalar; public Vector3 Position, Direction; }
}
