/*
 * Immutable record of one find: a prefixed save key, a display name, an item id and an x, z
 * offset.
 */
namespace CodexCidadeViva;
using UnityEngine;

internal sealed class FindLot {
	internal readonly string Key;
	internal readonly string Name;
	internal readonly int ItemId;
	internal readonly float X, Z;
	internal FindLot(string key, string name, int id, float x, float z) { Key = "codex.finds.v1." + key; Name = name; ItemId = id; X = x; Z = z; }
}
