using System;

/// <summary>
/// Sets off the drop objects reached by a hit (barrels, mines): after a short pause, so that a
/// chain of blasts can be followed, each object that is still on the field uses its trigger skill
/// on its own cells. The objects of one task make up one wave; whatever their blasts reach in turn
/// is the next wave.
/// </summary>
public class IgAiTaskAffectObject : IgAiTask
{
	private const float delay = 0.3f;

	public readonly int wave;

	private IgCombat.DropObject[] objects;
	private float time;

	public IgAiTaskAffectObject(IgCombat.DropObject[] objects, int wave)
		: base(null)
	{
		this.objects = objects ?? new IgCombat.DropObject[0];
		this.wave = wave;
	}

	public void AddObjects(IgCombat.DropObject[] more)
	{
		if (more == null)
			return;
		foreach (IgCombat.DropObject obj in more)
			IgUtils.ArrayAppendUnique(ref objects, obj);
	}

	public override void OnExecute(float dt)
	{
		base.OnExecute(dt);

		IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.instance;
		time += dt * IgSingletonClassic<IgGameOptions>.instance.runSpeed;
		if (!combat.turboMode && time < delay)
			return;

		// Objects added while the wave goes off join it.
		for (int i = 0; i < objects.Length; ++i)
		{
			IgCombat.DropObject obj = objects[i];
			if (obj == null || Array.IndexOf(combat.GetDropObjects(), obj) < 0)
				continue;
			combat.ProcessDropObjectOnCells(obj, obj.coords, wave + 1);
		}

		ChangeState(State.Finished);
	}
}
