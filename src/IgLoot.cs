/*
 * Declares the save-serializable contract for loot that reacts to a unit picking it up at a world
 * position.
 */
using UnityEngine;

[SaveGameSerialize]
public interface IgLoot
{
	void Pickup ( Vector3 position, IgUnit gravedigger );
}
