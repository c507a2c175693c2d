using UnityEngine;

/// <summary>
/// Plays one use of a skill and applies it (IgUnit.ApplyAttack) when it lands. The owner turns to
/// the target, plays the attack of the skill's slot, and at the fire moment (the skill's damage
/// delay, else the middle of the attack) the hit is applied, the hit units flinch and bleed and the
/// skill's effects play. A grenade is thrown instead when its prefab exists: it then applies the
/// hit itself on landing (EventFire and the Play* calls). The task ends when the attack, the
/// damage duration and the throw are over. Without a shown owner (no owner, a dead owner, turbo
/// mode) or for a use that is not queued (a lasting effect hitting again) everything happens at
/// once.
/// </summary>
public class IgAiTaskDoDamage : IgAiTask
{
	private const float turnSpeed = 720f;
	private const float throwSpeed = 12f;

	private readonly IgUnit targetUnit;
	private readonly IgCoord[] targetCells;
	private readonly IgSkill skill;
	private readonly bool mainSkill;
	private readonly bool thisIsReturnFire;
	private readonly bool queued;
	private readonly int wave;

	private IgUnit[] affected = new IgUnit[0];
	private bool fired;
	private bool hitsPlayed;
	private bool bloodPlayed;
	private bool effectsPlayed;

	private bool turning;
	private float time;
	private float fireTime;
	private float endTime;
	private IgThrowableObject thrown;
	private bool throwing;

	public IgAiTaskDoDamage(IgUnit owner, IgUnit targetUnit, IgCoord[] targetCells, IgSkill skill, bool mainSkill, bool thisIsReturnFire, bool queued, int wave, bool singleSkill)
		: base(owner)
	{
		this.targetUnit = targetUnit;
		this.targetCells = targetCells;
		this.skill = skill;
		this.mainSkill = mainSkill;
		this.thisIsReturnFire = thisIsReturnFire;
		this.queued = queued;
		this.wave = wave;
	}

	private bool instant
	{
		get { return unit == null || !queued || !unit.alive || unit.turboMode || !unit.gameObject.activeInHierarchy || unit.animator == null; }
	}

	private Vector3 targetPoint
	{
		get
		{
			if (targetUnit != null)
				return targetUnit.position;
			if (targetCells != null)
			{
				foreach (IgCoord c in targetCells)
				{
					if (c.isValid)
						return IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(c);
				}
			}
			return unit != null ? unit.position : Vector3.zero;
		}
	}

	public override void OnStart()
	{
		if (instant)
		{
			Land();
			ChangeState(State.Finished);
			return;
		}

		time = 0f;
		Vector3 d = targetPoint - unit.position;
		turning = skill.type != IgSkill.Type.Mortal && (d.x != 0f || d.z != 0f) && targetUnit != unit;
		if (!turning)
			StartAttack();
	}

	public override void OnExecute(float dt)
	{
		base.OnExecute(dt);

		float speed = IgSingletonClassic<IgGameOptions>.instance.runSpeed;

		if (turning)
		{
			Vector3 d = targetPoint - unit.position;
			float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
			Vector3 e = unit.transform.eulerAngles;
			float next = Mathf.MoveTowardsAngle(e.y, yaw, turnSpeed * dt * speed);
			unit.transform.eulerAngles = new Vector3(e.x, next, e.z);
			if (Mathf.Abs(Mathf.DeltaAngle(next, yaw)) < 0.5f)
				StartAttack();
			return;
		}

		time += dt * speed;

		if (!fired && !throwing && time >= fireTime)
			Fire();

		if (throwing)
		{
			// A thrown object that is gone before landing still delivers the hit.
			if (thrown != null && !thrown.finished)
				return;
			throwing = false;
			Land();
		}

		if (fired && time >= endTime)
			ChangeState(State.Finished);
	}

	public override void OnFinish()
	{
		if (!fired)
			Land();
		if (unit != null && !instant)
		{
			unit.resources.MuzzleFlash(false, 0);
			if (unit.alive)
				unit.animator.SwitchToIdle();
		}
	}

	private void StartAttack()
	{
		turning = false;
		time = 0f;
		unit.resources.SwitchWeapon(skill.type);
		float length;
		switch (skill.type)
		{
			case IgSkill.Type.Primary:
			case IgSkill.Type.SecondaryA:
			case IgSkill.Type.SecondaryB:
				length = unit.animator.Attack(skill.type);
				break;
			default:
				length = unit.animator.PlayUse();
				break;
		}
		fireTime = skill.damageDelay > 0f ? Mathf.Min(skill.damageDelay, length) : length * 0.5f;
		endTime = Mathf.Max(length, fireTime + skill.damageDuration);
	}

	private void Fire()
	{
		if (skill.weapon == IgSkill.Weapon.Grenade && Throw())
			return;
		Land();
	}

	/// <summary>
	/// Throws the skill's grenade prefab (Prefabs/Weapons/ and the skill id) from the owner's
	/// weapon anchor; false when there is none.
	/// </summary>
	private bool Throw()
	{
		GameObject obj = IgUtils.InstantiatePrefab("Prefabs/Weapons/" + skill.id, "Throwable_" + skill.id);
		if (obj == null)
			return false;
		IgThrowableObject throwable = obj.GetComponent<IgThrowableObject>();
		if (throwable == null)
		{
			Object.Destroy(obj);
			return false;
		}
		Vector3 from = unit.GetAnchorPosition(IgUnitResources.Anchor.Weapon);
		Vector3 to = targetPoint;
		thrown = throwable;
		throwing = true;
		throwable.Throw(this, from, to, Vector3.Distance(from, to) / throwSpeed);
		return true;
	}

	private void Land()
	{
		EventFire();
		PlayHitAnimations();
		PlayBloodEffects(DamageTypeOf(skill));
		PlaySkillEffects();
	}

	/// <summary>
	/// Applies the hit once; later calls do nothing.
	/// </summary>
	public void EventFire()
	{
		if (fired)
			return;
		fired = true;
		affected = IgUnit.ApplyAttack(unit, targetUnit, targetCells, skill, mainSkill, thisIsReturnFire, queued, wave) ?? new IgUnit[0];
	}

	/// <summary>
	/// The units hit, other than the owner, flinch; a skill made to do so turns them to the
	/// attacker.
	/// </summary>
	public void PlayHitAnimations()
	{
		if (hitsPlayed || !fired)
			return;
		hitsPlayed = true;
		foreach (IgUnit u in affected)
		{
			if (u == null || u == unit || !u.alive || u.animator == null || u.turboMode)
				continue;
			u.animator.PlayMixin(IgUnitAnimator.a_hit, null, 1, WrapMode.Once);
			if (skill.raw.look_at_attacker && unit != null)
				u.FaceTarget(unit.position);
		}
	}

	public void PlayBloodEffects(IgUnit.DamageType type)
	{
		if (bloodPlayed || !fired || skill.isResurrect)
			return;
		bloodPlayed = true;
		string fx = BloodEffect(type);
		foreach (IgUnit u in affected)
		{
			if (u == null || u == unit || u.resources == null)
				continue;
			u.resources.PlayParticlesImpl(fx, 1);
		}
	}

	/// <summary>
	/// The owner's side of the use: the muzzle flash of a gun, the blast of an explosive.
	/// </summary>
	public void PlaySkillEffects()
	{
		if (effectsPlayed || unit == null || unit.resources == null)
			return;
		effectsPlayed = true;
		switch (skill.weapon)
		{
			case IgSkill.Weapon.Gun:
				if (!instant)
					unit.resources.MuzzleFlash(true, 0);
				break;
			case IgSkill.Weapon.Grenade:
				unit.resources.ExplosionFXImpl("fx_explosion_hit");
				break;
		}
	}

	private static IgUnit.DamageType DamageTypeOf(IgSkill skill)
	{
		switch (skill.weapon)
		{
			case IgSkill.Weapon.Gun: return IgUnit.DamageType.Bullet;
			case IgSkill.Weapon.Knife: return IgUnit.DamageType.Knife;
			case IgSkill.Weapon.Grenade: return IgUnit.DamageType.Explosion;
			default: return IgUnit.DamageType.Other;
		}
	}

	private static string BloodEffect(IgUnit.DamageType type)
	{
		switch (type)
		{
			case IgUnit.DamageType.Knife: return "FX_Blood_Knife";
			case IgUnit.DamageType.Explosion: return "FX_Blood_Explosion";
			default: return "FX_Blood";
		}
	}
}
