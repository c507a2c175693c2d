using System.Collections.Generic;
using IG.Ai.Combines;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units.Controllers;
using LORROTEC.FendeTia.Ai.Units.Evaluation;
using UnityEngine;

/// <summary>
/// The AI of the battle. Every unit of the battle is registered with it (an IUnit over the
/// IgUnit and the unit's AI); it plays the turns of the AI side (AiSettings.AiTeam) once the game
/// has started them, through a turn controller, and ends them (IgGame.OnNextTurn). While the game
/// is paused it waits. A mission can have it play one unit alone (SetFixedExecuteUnit). With
/// enableAi off, the AI side is left to the mission. Its services (path builder, squads,
/// registries ...) are found through a service locator.
/// </summary>
public class IgAi : IgSingletonMonoBehaviour<IgAi>, IAiApi
{
	[Serialize]
	public bool enableAi = true;

	[DoNotSerialize]
	private ServiceLocator locator;
	[DoNotSerialize]
	private readonly Dictionary<IgUnit, UnitAi> units = new Dictionary<IgUnit, UnitAi>();
	[DoNotSerialize]
	private int nextUnitId = 1;

	[DoNotSerialize]
	private TurnController turn;
	[DoNotSerialize]
	private int startedTick = -1;
	[DoNotSerialize]
	private int playedTick = -1;

	[DoNotSerialize]
	private IgUnit fixedUnit;
	[DoNotSerialize]
	private System.Action fixedDone;
	[DoNotSerialize]
	private TurnController fixedTurn;

	#region Unity

	public override bool Awake()
	{
		if (!base.Awake())
			return false;
		IgGameEvent.AddHandler(OnDispatchGameEvent);
		return true;
	}

	public override void OnDestroy()
	{
		IgGameEvent.RmHandler(OnDispatchGameEvent);
		base.OnDestroy();
	}

	private void OnDispatchGameEvent(IgGameEvent e)
	{
		IgGameEvent.Dispatch(this, e);
		if (locator != null)
			IgGameEvent.Dispatch(locator.FindService<IAttackRegistry>(), e);
	}

	void Update()
	{
		if (!enableAi || locator == null || LevelSerializer.IsDeserializing)
			return;
		if (!IgSingletonMonoBehaviour<IgGame>.isInstantiated || !IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return;

		IgGame game = IgSingletonMonoBehaviour<IgGame>.i;
		IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;

		if (fixedUnit != null)
		{
			if ((bool)game.pause)
				return;
			if (!fixedTurn.Step())
			{
				System.Action done = fixedDone;
				fixedDone = null;
				if (done != null)
					done();
			}
			return;
		}

		if (game.isPaused || game.awaitTurnEnd)
			return;

		if (!turn.Running)
		{
			if (!combat.IsAiTeam(combat.side) || startedTick != combat.tick || playedTick == combat.tick)
				return;
			turn.BeginTurn(combat.side, AiUnits(combat.side), true);
			// The hits kept since the AI's last turn have been taken in by its units.
			locator.FindService<IAttackRegistry>().Clear();
		}

		if (!turn.Step())
		{
			playedTick = combat.tick;
			game.OnNextTurn();
		}
	}

	void OnDrawGizmos()
	{
		if (locator == null)
			return;
		locator.FindService<IAttackRegistry>().DrawGizmos();
		if (turn != null)
			turn.DrawGizmos();
		foreach (UnitAi ai in units.Values)
		{
			if (!ai.Unit.IsDead)
				ai.Unit.DrawGizmos();
		}
	}

	#endregion

	#region Game events

	/// <summary>
	/// A side's turn has started; the AI plays it in its Update if it is the AI's side.
	/// </summary>
	public void OnGameEvent(IgGameEvent.StartTurn e)
	{
		if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			startedTick = IgSingletonMonoBehaviour<IgCombat>.i.tick;
	}

	#endregion

	#region Services

	private void EnsureServices()
	{
		if (locator != null)
			return;

		locator = new ServiceLocator(LevelSerializer.IsDeserializing);
		locator.Register<IAiApi>(this);
		locator.Register<ILogger>(new AiLogger());
		locator.Register<IPathBuilder>(new PathBuilder());
		locator.Register<ICoverFinder>(new CoverFinder());
		locator.Register<IAttackRegistry>(new AttackRegistry());
		locator.Register<IDropObjectRegistry>(new DropObjectRegistry());
		locator.Register<ISquadRouteProvider>(new SquadRouteProvider());
		locator.Register<ISquadCollection>(new SquadCollection());
		locator.Register<IBehaviourFactory>(new BehaviourFactory());
		locator.Register(new ActionFactory());
		locator.Register(new TurnPriorityCalculator());
		locator.Register(new TargetEvaluator());
		locator.InitRegistered();

		turn = new TurnController();
		turn.Init(locator);
	}

	private ISquadCollection squads
	{
		get { return locator.FindService<ISquadCollection>(); }
	}

	public IPathBuilder GetPathBuilder()
	{
		EnsureServices();
		return locator.FindService<IPathBuilder>();
	}

	#endregion

	/// <summary>
	/// The battle starts or was loaded: the units in it are registered, and after a load the
	/// squads find their services again.
	/// </summary>
	public void OnStart()
	{
		EnsureServices();
		foreach (IgUnit unit in IgUnit.units)
			RegisterUnit(unit);
		if (locator.IsDeserialization())
			squads.OnDeserialized(locator);
	}

	/// <summary>
	/// Lets the AI play unit u alone, at once, whoever's turn it is; done is called when the unit
	/// has done all it will. A null unit ends it.
	/// </summary>
	public void SetFixedExecuteUnit(IgUnit u, System.Action done)
	{
		if (fixedTurn != null)
			fixedTurn.Stop();
		fixedUnit = u;
		fixedDone = done;
		fixedTurn = null;
		if (u == null)
			return;

		EnsureServices();
		RegisterUnit(u);
		fixedTurn = new TurnController();
		fixedTurn.Init(locator);
		fixedTurn.BeginTurn(u.side, new IUnitAi[] { units[u] }, false);
	}

	public void OnUnitChangeSide(IgUnit unit, IgUnit.Side newSide)
	{
		if (newSide == AiSettings.Instance.AiTeam)
			AddUnitToAiTeam(unit);
		else
			RemoveUnitFromAiTeam(unit);
	}

	private IEnumerable<IUnitAi> AiUnits(IgUnit.Side side)
	{
		List<IUnitAi> list = new List<IUnitAi>();
		foreach (KeyValuePair<IgUnit, UnitAi> kv in units)
		{
			if (kv.Key != null && kv.Key.side == side)
				list.Add(kv.Value);
		}
		return list;
	}

	private UnitAi Find(IgUnit unit)
	{
		UnitAi ai;
		return unit != null && units.TryGetValue(unit, out ai) ? ai : null;
	}

	/// <summary>
	/// The AI of the unit: a boss's own, else the common one.
	/// </summary>
	private static UnitAi CreateUnitAi(IgUnit unit, IUnit view)
	{
		if (unit.destinationPoints != null && unit.destinationPoints.mode == IgDestinationPoints.Mode.SamBoss)
			return new SamBossAssaultAi(view);
		if (unit.GetSkillCustomZone("primary_left") != null && unit.GetSkillCustomZone("primary_right") != null)
			return new MexBossMachinegunAi(view);
		return new UnitAi(view);
	}

	#region IAiApi

	public void RegisterUnit(IgUnit unit)
	{
		if (unit == null)
			return;
		EnsureServices();
		if (units.ContainsKey(unit))
			return;

		UnitAi ai = CreateUnitAi(unit, new Unit(unit, nextUnitId++));
		ai.Init(locator);
		units.Add(unit, ai);
		if (unit.side == AiSettings.Instance.AiTeam)
			AddUnitToSquad(unit);
	}

	/// <summary>
	/// A unit went over to the AI's side: it is ready to fight and joins its squad.
	/// </summary>
	public void AddUnitToAiTeam(IgUnit unit)
	{
		RegisterUnit(unit);
		UnitAi ai = Find(unit);
		if (ai == null)
			return;
		ai.Perception.EscalateState(PerceptionState.ReadyToFight);
		AddUnitToSquad(unit);
	}

	public void RemoveUnitFromAiTeam(IgUnit unit)
	{
		RemoveUnitFromSquad(unit);
	}

	public bool UnitInAiTeam(IgUnit unit)
	{
		return enableAi && Find(unit) != null && unit.side == AiSettings.Instance.AiTeam;
	}

	public void AddUnitToSquad(IgUnit unit)
	{
		UnitAi ai = Find(unit);
		if (ai == null || string.IsNullOrEmpty(unit.squad))
			return;
		squads.GetOrCreateSquad(unit.squad).AddUnit(ai);
	}

	public void RemoveUnitFromSquad(IgUnit unit)
	{
		UnitAi ai = Find(unit);
		if (ai != null && ai.Squad != null)
			ai.Squad.RemoveUnit(ai);
	}

	public void AssignRouteToSquad(string squad, IgPatrolRoute route)
	{
		EnsureServices();
		if (!string.IsNullOrEmpty(squad))
			squads.GetOrCreateSquad(squad).SetRoute(route);
	}

	public IUnit GetUnitByIgUnit(IgUnit unit)
	{
		UnitAi ai = Find(unit);
		return ai != null ? ai.Unit : null;
	}

	public IUnitAi GetUnitAIByIgUnit(IgUnit unit)
	{
		return Find(unit);
	}

	/// <summary>
	/// The living units of the other sides that see the target.
	/// </summary>
	public IgUnit[] GetEnemiesThatSeeUnit(IgUnit target)
	{
		IUnit seen = GetUnitByIgUnit(target);
		List<IgUnit> result = new List<IgUnit>();
		if (seen == null)
			return result.ToArray();
		foreach (UnitAi ai in units.Values)
		{
			IUnit u = ai.Unit;
			if (!u.IsDead && u.Side != seen.Side && u.CheckInVisibilityRange(seen))
				result.Add(u.IgUnit);
		}
		return result.ToArray();
	}

	public IUnit[] getAllUnits()
	{
		List<IUnit> result = new List<IUnit>();
		foreach (KeyValuePair<IgUnit, UnitAi> kv in units)
		{
			if (kv.Key != null)
				result.Add(kv.Value.Unit);
		}
		return result.ToArray();
	}

	public IUnit[] getUnitsBySide(IgUnit.Side side)
	{
		List<IUnit> result = new List<IUnit>();
		foreach (KeyValuePair<IgUnit, UnitAi> kv in units)
		{
			if (kv.Key != null && kv.Key.side == side)
				result.Add(kv.Value.Unit);
		}
		return result.ToArray();
	}

	#endregion
}
