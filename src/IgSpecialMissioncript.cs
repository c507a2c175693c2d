/*
 * Base for scripted special missions. At init it hides the counter panel and spawns each listed
 * Team1 entry that is not auto-spawned, making the first spawned unit the selected ally if none is
 * selected yet. It also supplies coroutine helpers: walking a unit along a path to a free cell,
 * playing animations and waiting for them, snapping animations to their last frame, and opening a
 * gate inside a cutscene.
 */
using UnityEngine;
using System;
using System.Collections;

[SaveGameCoroutineSerialize]
public abstract class IgSpecialMissioncript : IgMissionScript {

	[Serializable]
	[SaveGameSerialize]
	public class SpecialSpawn
	{
		/// <summary>
		/// The spawn and block flags are inspector data that are not saved, while the spawned unit
		/// is saved and hidden from the inspector.
		/// </summary>
		[DoNotSerialize]
		public IgSpawn spawn;
		[DoNotSerialize]
		public bool blockPrimary;
		[DoNotSerialize]
		public bool blockSecondaryA;
		[DoNotSerialize]
		public bool blockSecondaryB;
		[Serialize, HideInInspector]
		public IgUnit unit;
	}

	[Serialize]
	public SpecialSpawn[] spawns;

	public static IEnumerator OnMissionInitImpl ( SpecialSpawn[] _spawns ) {

		// A null or empty list ends without yielding at all.
		if ( (_spawns == null) || _spawns.Length == 0 ) {
			yield break;
		}
		
		foreach( SpecialSpawn i in _spawns ) {
			if (i == null || i.spawn == null) {
				continue;
			}

			// Auto spawns and spawns for any side other than Team1 are skipped here.
			if (i.spawn.auto) {
				continue;
			}
			
			if (i.spawn.side != IgUnit.Side.Team1) {
				continue;
			}
			
			// The unit is stored on its entry, which keeps it in the saved data.
			i.unit = SpawnTeamUnit(i.spawn);

			if ( i.unit == null || i.unit.parms == null ) {
				continue;
			}

			// Only the first successfully spawned unit is selected, and only if no ally was
			// already selected.
			if ( IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit == null ) {
				IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = i.unit;
			}
			
			if ( i.unit.parms.primary != null ) {
				// Not XCOM
			}
			
			if ( i.unit.parms.secondaryA != null ) {
				// Not XCOM
			}
			
			if ( i.unit.parms.secondaryB != null ) {
				// Not XCOM
			}
		}
		
		// After all spawns, the coroutine yields once.
		yield return null;
	}

	public override IEnumerator OnMissionInit () {
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideCounterPanel(this);
		yield return OnMissionInitImpl( spawns );
	}

	protected IEnumerator WalkToNearestCell(IgUnit unit, IgCoord[] cells, bool spendAp) {
		
		if (unit == null || cells == null || cells.Length == 0) {
			yield break;
		}

		IgCombat.PathDetails path=null;
		IgGraph graph = IgSingletonMonoBehaviour<IgGame>.i.graph;
		// Occupied cells and cells without a graph node are skipped. Among buildable paths, the
		// one with the smallest stepsAvailable wins; for example, 5 and 3 give 3, and on a tie the
		// earlier cell is kept.
		for ( int i = 0; i != cells.Length ; ++i ) {

			if ( IgSingletonMonoBehaviour<IgGame>.i.FindUnitInCell( cells[i] ) != null ) {
				continue;
			}

			var dstIdx = graph.FindNodeIndexAt( cells[i] );
			if( dstIdx == -1 ) {
				continue;
			}
			
			var p = new IgCombat.PathDetails();
			if( IgSingletonMonoBehaviour<IgCombat>.i.BuildPath(unit, dstIdx, p) ) {
				if(( path == null ) || ( path.stepsAvailable > p.stepsAvailable) ) {
					path = p;
				}
			}
		}
		// With no buildable path the unit stays put. Otherwise the coroutine waits each frame
		// until the unit is no longer busy.
		if(path != null) {
			IgCombat.FollowPath(unit, path, !spendAp, false);
			while( unit.IsBusy() ) {
				yield return null;
			}
		}
	}

	protected IEnumerator StartAndWaitAnimations(Animation[] animations) {
		if (animations == null || animations.Length == 0) {
			yield break;
		}
		
		for (int i = 0; i < animations.Length; ++i) {
			animations [i].Play ();
		}
		
		// Every animation is checked each frame until none is playing, and the loop always yields
		// at least one frame.
		bool running = true;
		while (running) {
			running = false;
			for (int i = 0; i < animations.Length && !running; ++i) {
				running = animations [i].isPlaying;
			}
			yield return null;
		}
	}
	
	protected void RestoreEndAnimations(Animation[] animations) {
		if (animations == null || animations.Length == 0) {
			return;
		}
		
		// Stop then Play restarts each animation, and setting every state's time to its length
		// jumps it to the final pose.
		for (int anIndex = 0; anIndex < animations.Length; anIndex++) {
			animations [anIndex].Stop ();
			animations [anIndex].Play ();

			foreach (AnimationState animationState in animations[anIndex]) {
				animationState.time = animationState.length;
			}
		}
	}

	protected virtual IEnumerator OpenGate ( IgUnit unit, IgDoor gate ) {
		// A gate that is already open returns at once, without starting a cutscene.
		if ( !gate.isClosed ) {
			yield break;
		}

		using (new Cutscene(true)) {
			// With a null unit, the gate opens without the facing and use animation.
			if (unit != null) {
				unit.FaceTarget (gate.transform.position);
				yield return WaitUnitIdle (unit);
				yield return Wait (unit.animator.PlayUse ());
			}

			gate.Unlock ();
			gate.Open ();
			
			// The coroutine yields one frame before polling the gate animation, then relocks the
			// gate once it stops.
			yield return null;
			
			while (gate.animation.isPlaying) {
				yield return null;
			}
			
			gate.Lock ();
		}
	}
}
