/// <summary>
/// Queued on an attacker after its attack: the attacked unit fires back with its return fire
/// skill (the special one, else its primary), if it still can once the attack is over. The
/// attacker stays busy until the return fire has been played.
/// </summary>
public class IgAiTaskReturnFire : IgAiTask
{
	private readonly IgUnit returner;
	private bool fired;

	public IgAiTaskReturnFire(IgUnit attacker, IgUnit attackee)
		: base(attacker)
	{
		returner = attackee;
	}

	public override void OnStart()
	{
		IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.instance;
		if (returner == null || unit == null || !combat.CheckReturnFire(returner, unit))
			return;

		IgSkill skill = returner.parms.special_rf != null ? returner.parms.special_rf : returner.parms.primary;
		fired = combat.UseSkill(skill, unit, true);
	}

	public override void OnExecute(float dt)
	{
		base.OnExecute(dt);

		if (fired && returner != null && returner.IsBusy())
			return;
		ChangeState(State.Finished);
	}
}
