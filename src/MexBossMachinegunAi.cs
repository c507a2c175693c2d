using LORROTEC.FendeTia.Ai;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.AI.Units;

/// <summary>
/// The AI of the machine-gun boss (Desperado), who stays where he stands. Until the mission
/// activates him he does nothing; then, once a turn, he sweeps with his machine gun the side
/// (the "primary_left" or "primary_right" zone of his model) where more enemies stand, if any
/// do. Once the mission lets him, he also throws mines on random free cells of his mine zone
/// once a turn.
/// </summary>
public class MexBossMachinegunAi : UnitAi
{
	private bool active;
	private bool throwMines;
	private bool firedThisTurn;
	private bool minesThisTurn;
	private ActionFactory actions;

	public MexBossMachinegunAi(IUnit unit)
		: base(unit)
	{
	}

	public override void Init(IServiceLocator locator)
	{
		base.Init(locator);
		actions = locator.FindService<ActionFactory>();
	}

	public void ActivateBoss()
	{
		active = true;
		Unit.Activate();
	}

	public void ActivateThrowMines()
	{
		throwMines = true;
	}

	public override void OnNewTurn()
	{
		base.OnNewTurn();
		firedThisTurn = false;
		minesThisTurn = false;
	}

	protected override IAiAction Choose()
	{
		Perception.Update();
		if (!active)
			return null;

		IgUnit boss = Unit.IgUnit;
		if (!firedThisTurn)
		{
			firedThisTurn = true;
			int left = EnemiesIn(boss, "primary_left");
			int right = EnemiesIn(boss, "primary_right");
			if ((left > 0 || right > 0) && CanUse(boss, boss.parms.primary))
				return actions.CreateCustomAction(Unit, () => IgBossStuff.DesperadoPrimary(boss, left >= right));
		}

		if (throwMines && !minesThisTurn)
		{
			minesThisTurn = true;
			if (CanUse(boss, boss.parms.secondaryB))
				return actions.CreateCustomAction(Unit, () => IgBossStuff.DesperadoSecondaryB(boss));
		}

		return null;
	}

	private static bool CanUse(IgUnit boss, IgSkill skill)
	{
		return skill != null && boss.ap >= skill.actualUseCost && !IgSingletonMonoBehaviour<IgCombat>.i.IsSkillInCooldown(skill);
	}

	/// <summary>
	/// The living enemies standing in the boss's zone of that name.
	/// </summary>
	private static int EnemiesIn(IgUnit boss, string zoneKey)
	{
		IgZone zone = boss.GetSkillCustomZone(zoneKey);
		if (zone == null)
			return 0;
		int count = 0;
		foreach (IgUnit u in IgUnit.FindAliveUnits(boss.enemySide))
		{
			if (zone.Check(u.coord))
				++count;
		}
		return count;
	}
}
