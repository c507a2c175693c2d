/*
 * Holds a list of skirmish spawn points and narrows it with chained filters by enabled flag, by
 * mode or by wave. CollectAllSkirmishSpawns appends every IgSkirmishSpawn found in the scene and
 * returns the same instance. Each Filter method leaves its source unchanged and returns a new
 * filter holding the matching spawns in their original order.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[SaveGameSerialize]
public class IgSkirmishSpawnFilter
{

	[Serialize] private List<IgSkirmishSpawn> list = new List<IgSkirmishSpawn> ();

	public IEnumerable<IgSkirmishSpawn> GetFilteredCollection ()
	{
		return list;
	}

	public bool IsEmpty ()
	{
		return list.Count == 0;
	}

	public bool IsNotEmpty ()
	{
		return !IsEmpty ();
	}

	/// <summary>
	/// This appends to the existing list, so calling it twice on one instance adds each spawn
	/// twice.
	/// </summary>
	public IgSkirmishSpawnFilter CollectAllSkirmishSpawns ()
	{
		Array igSkirmishSpawnsArray = GameObject.FindObjectsOfType ( typeof ( IgSkirmishSpawn ) );
		for ( int index = 0; index < igSkirmishSpawnsArray.Length; index++ ) {
			IgSkirmishSpawn skirmishSpawn = (IgSkirmishSpawn)igSkirmishSpawnsArray.GetValue( index );
			list.Add( skirmishSpawn );
		}
		return this;
	}

	public IgSkirmishSpawnFilter FilterSkirmishSpawnsByEnabling ( bool enabled )
	{
		IgSkirmishSpawnFilter resp = new IgSkirmishSpawnFilter ();
		for ( int index = 0; index < list.Count; index++ ) {
			IgSkirmishSpawn skirmishSpawn = list[index];
			// The enabled flag is compared for equality, so passing false keeps only the disabled
			// spawns.
			if ( skirmishSpawn.enabled == enabled ) {
				resp.list.Add( skirmishSpawn );
			}
		}
		return resp;
	}

	public IgSkirmishSpawnFilter FilterSkirmishSpawnsByWave ( IgSkirmishWave wave ) {
		IgSkirmishSpawnFilter resp = new IgSkirmishSpawnFilter ();
		for ( int index = 0; index < list.Count; index++ ) {
			IgSkirmishSpawn skirmishSpawn = list[index];
			// The spawn itself decides whether it belongs to the given wave.
			if ( skirmishSpawn.CheckForWave( wave ) ) {
				resp.list.Add( skirmishSpawn );
			}
		}
		return resp;
	}

	public IgSkirmishSpawnFilter FilterSkirmishSpawnsByMode ( IgSkirmishScript.SkirmishMode skirmishMode )
	{
		IgSkirmishSpawnFilter resp = new IgSkirmishSpawnFilter ();
		for ( int index = 0; index < list.Count; index++ ) {
			IgSkirmishSpawn skirmishSpawn = list[index];
			if ( skirmishSpawn.CheckForMode ( skirmishMode ) ) {
				resp.list.Add( skirmishSpawn );
			}
		}
		return resp;
	}
}
