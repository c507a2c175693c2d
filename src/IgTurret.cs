/*
 * Runs a turret that fires a fixed world skill at living units inside its attack zone. It holds
 * fire while any living unit stands in its own zone. Start loads the skill from the database and
 * attaches the weapon prefab. TurretesAttack drives the sequence for each turret that can fire:
 * BeforeAttack, an optional camera move, waiting for idle, the "in" clip, DoDamage, the "primary"
 * and "out" clips, then AfterAttack. Play adds IgTurretEventHandler to the animated child so the
 * clips' animation events have a receiver.
 */
using UnityEngine;
using System.Collections;
using System.Linq;

public class IgTurret : MonoBehaviour
{
	public IgZone attackZone;
	public IgZone ownZone;
	private static readonly string skillName = "w_flameturret_1";
	public GameObject hatch;
	public string weapon;

	private IgSkill skill;

	void	Start()
	{
		hatch.active = false;
		// Built once at start from the fixed skill name; DoDamage(unit) does nothing while this is
		// null.
		skill = IgSkill.CreateSkill (IgSingletonClassic<IgDatabase>.instance.FindSkill (skillName), IgSkill.Type.World, null, null);
		skill.CalculateParametersFull ();

		string tag = "skill1";

		Transform wp1 = IgUtils.FindTransform ("Wp_R", transform);
		if (wp1) {
			// For example, weapon "flame" loads "Prefabs/Weapon/flame_R" under the Wp_R child;
			// with no Wp_R child no weapon is attached.
			IgUtils.InstantiatePrefab ("Prefabs/Weapon/" + weapon + "_R", tag, wp1.gameObject, true);
		}
	}

	public bool CheckAttack()
	{
		// Any living unit in the own zone vetoes the attack, even if targets stand in the attack
		// zone.
		if (ownZone != null) {
			foreach (var unit in IgUnit.aliveUnits) {
				if (ownZone.Check(unit.coord)) {
					return false;
				}
			}
		}

		if (attackZone == null) {
			return false;
		}

		foreach (var unit in IgUnit.aliveUnits) {
			if (attackZone.Check(unit.coord)) {
				return true;
			}
		}

		return false;
	}

	public void BeforeAttack()
	{
		if (ownZone != null) {
			foreach (var c in ownZone.cells) {
				// Bodies in the own zone are buried and their cells marked for fading; AfterAttack
				// removes the same cells, so the two calls must stay paired.
				IgSingletonMonoBehaviour<IgGame>.i.BuryDeadBodyInCell(c, null);
				IgSingletonMonoBehaviour<IgCombat>.i.AddFadeDeadBodiesCell(c);
			}

			IgSingletonMonoBehaviour<IgCombat>.i.AffectObjects(null, ownZone.cells, 0, true, null);
		}
	}

	public void AfterAttack()
	{
		if (ownZone != null) {
			foreach (var c in ownZone.cells) {
				IgSingletonMonoBehaviour<IgCombat>.i.RemoveFadeDeadBodiesCell(c);
			}
		}
	}

	public IEnumerator Play(string anim) 
	{
		Animation bodyAnimation = GetComponentInChildren<Animation>();

		if (bodyAnimation == null) { 
			yield break; 
		}
		
		// Added only when missing, so repeated Play calls don't stack duplicate components.
		if (bodyAnimation.gameObject.GetComponentIfExist<IgAudioSourceControl>() == null) {
			bodyAnimation.gameObject.AddComponent<IgAudioSourceControl>();
		}

		if (bodyAnimation.gameObject.GetComponentIfExist<IgTurretEventHandler>() == null) {
			bodyAnimation.gameObject.AddComponent<IgTurretEventHandler>();
		}

		bodyAnimation.Play(anim);
		// The coroutine lasts until the clip stops, so a caller's yield return waits for the whole
		// clip.
		while (bodyAnimation.isPlaying) { yield return null; }
	}

	public void DoDamage()
	{
		if (attackZone == null) {
			return;
		}

		foreach (var unit in IgUnit.aliveUnits) {
			if (attackZone.Check(unit.coord)) {
				DoDamage(unit);
			}
		}

		var cells = attackZone.cells;

		// Sized for every cell, then compacted: cells with no graph node (negative index) are
		// skipped; for example, 5 cells with 2 off the graph give j = 3 and a 3-element array.
		int[] nodes = new int[cells.Length];

		int j = 0;
		foreach (var c in cells) {
			var i = IgSingletonMonoBehaviour<IgGame>.i.graph.FindNodeIndexAt(c);
			if (i >= 0) {
				nodes[j++] = i;
			}
		}

		if (j < nodes.Length) {
			System.Array.Resize(ref nodes, j);
		}

		IgSingletonMonoBehaviour<IgSceneUI>.instance.ShowAffectedBySkill(nodes, IgSingletonMonoBehaviour<IgGame>.instance.graph, false);
	}

	private void	DoDamage(IgUnit target)
	{
		if (target != null  &&  target.alive  &&  skill != null) {
			target.InterruptFollowPath();
			IgSingletonMonoBehaviour<IgCombat>.i.UseSkill (skill, target, false);
		}
	}

	public static IEnumerator TurretesAttack(IgTurret[] turretes)
	{
		// Returns before opening a cutscene when no turret would fire.
		if (!turretes.Any(t => t.CheckAttack())) {
			yield break;
		}

		using (new IgMissionScript.Cutscene(true))
		{
			foreach (var turret in turretes)
			{
				// Checked again at its turn against the current alive units, since earlier turrets
				// have already dealt damage.
				if (!turret.CheckAttack()) {
					continue;
				}

				turret.BeforeAttack();
				// The camera move is skipped in turbo mode; the wait for idle still runs.
				if (!IgSingletonMonoBehaviour<IgCombat>.i.turboMode) {
					yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
						new IgCameraLookAt(turret.gameObject, 2)
						& new IgCameraZoom(0, 2));
				}
				yield return IgMissionScript.WaitForIdle();

				yield return turret.Play("in");
				turret.DoDamage();

				yield return turret.Play("primary");
				yield return turret.Play("out");
				turret.AfterAttack();
			}
		}
	}
}
