/*
 * Runtime form of a skill read from database data, arranged as a tree of child skills for
 * on-attack, on-kill and drop-object on-enter effects. CreateSkill builds the tree without
 * computing any numbers. CalculateParameters then evaluates the data's expressions into range,
 * damage, duration, cost and cooldown, adds the secondary upgrades up to upgradeLevel, and records
 * a matching ammunition type. Expression variables that name a skill value resolve against the
 * parent skill, and unit variables resolve against the owner. Computed values are not saved, so
 * skills created while a save is loading are collected and recalculated afterward through
 * UpdateSkillsOnDeserialized.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
[SaveGameSerialize]
public class IgSkill {
    /// <summary>
    /// Negative sentinel durations come from the expression variables "infinite", "primary" and
    /// "ranger" in ExpressionSkillDelegate. A duration of 0 means the skill is used once, and a
    /// positive duration counts down.
    /// </summary>
    [DoNotSerialize]
    private const int DurationInfinite = -1;
    [DoNotSerialize]
    private const int DurationPrimary = -2;
    [DoNotSerialize]
    private const int DurationRanger = -3;
    [Serialize]
    public Type type { get; private set; }
    [Serialize]
    public IgSkill parent { get; private set; }
    [Serialize]
    public IgUnit owner { get; private set; }
    /// <summary>
    /// The owner's range change is added only when the data allows range upgrades. For example, a
    /// base range of 4 with range_upgrade set and rangeChanged of 1 gives 5. Without an owner, the
    /// base range is used.
    /// </summary>
    public int range => baserange + (raw.range_upgrade && owner != null ? owner.rangeChanged : 0);
    [DoNotSerialize]
    public int duration { get; private set; }
    [DoNotSerialize]
    public int target_damage { get; private set; }
    [DoNotSerialize]
    public int splash_damage { get; private set; }
    [DoNotSerialize]
    public int pierce { get; private set; }
    [DoNotSerialize]
    public int health_change { get; private set; } = 0;
    public IgExpression targetDamageChange => target_damage_change;
    /// <summary>
    /// Chooses the max-AP or current-AP expression and reports true when it is not a base
    /// expression, meaning the skill data or an upgrade set it.
    /// </summary>
    public bool SkillCanChangeAp(bool max) {
        if (max) {
            return !ap_change_max.IsBaseExpression();
        }
        return !ap_change_current.IsBaseExpression();
    }
    public bool SkillCanChangeAp() {
        return SkillCanChangeAp(true) || SkillCanChangeAp(false);
    }
    public int ApChangeMax(IgUnit target) {
        return EvaluateApChange(this, target, ap_change_max, "ap_change_max");
    }
    public int ApChangeCurrent(IgUnit target) {
        return EvaluateApChange(this, target, ap_change_current, "ap_change_current");
    }
    /// <summary>
    /// The variable lookup passed to the expression answers AP names from the target and owner, and
    /// falls back to static values or 0 when either is null. Any other name goes to
    /// ExpressionSkillDelegate, or becomes 0 when there is no skill.
    /// </summary>
    public static int EvaluateApChange(IgSkill skill, IgUnit target, IgExpression expr, string resultName) {
        float result = expr.Evaluate((string variableName) => {
            var res = 0f;
            switch (variableName.ToLower()) {
                case "target_apmod":
                    res = target == null ? IgDatabase.ap_mod_static : target.apMod;
                    break;
                case "owner_apmod":
                    res = skill == null || skill.owner == null ? IgDatabase.ap_mod_static : skill.owner.apMod;
                    break;
                case "target_ap":
                    res = target == null ? 0 : target.ap;
                    break;
                case "target_maxap":
                    res = target == null ? 0 : target.parms.maxAp;
                    break;
                case "owner_ap":
                    res = skill == null || skill.owner == null ? 0 : skill.owner.ap;
                    break;
                case "owner_maxap":
                    res = skill == null || skill.owner == null ? 0 : skill.owner.parms.maxAp;
                    break;
                default:
                    if (skill != null)
                        res = ExpressionSkillDelegate(variableName, skill, resultName);
                    break;
            }
            return res;
        });
        // Mathf.RoundToInt rounds halves to the even integer, so 2.5 becomes 2 and 3.5 becomes 4.
        return Mathf.RoundToInt(result);
    }
    [DoNotSerialize]
    public bool ignore_armor { get; private set; } = false;
    [DoNotSerialize]
    public int moveChange { get; private set; }
    [Serialize]
    public IgSkill[] onAttack { get; private set; }
    [Serialize]
    public IgSkill[] onKill { get; private set; }
    [Serialize]
    public DropObject dropObject { get; private set; }
    [Serialize]
    public IgDatabase.Skill raw { get; private set; }
    public string id => raw.id;
    public string name => raw.id;
    /// <summary>
    /// Targeting flags are derived from raw.target. "All" variants count as both enemy and ally
    /// use. Self use covers SelfHostile and any target that is neither enemy nor ally, but never a
    /// resurrect skill.
    /// </summary>
    public bool useOnEnemy => raw.target == IgDatabase.Skill.Target.Enemy || raw.target == IgDatabase.Skill.Target.CellEnemy || targetAll;
    public bool useOnAlly => targetAll || raw.target == IgDatabase.Skill.Target.Ally;
    public bool useOnCell => raw.target == IgDatabase.Skill.Target.CellEnemy || raw.target == IgDatabase.Skill.Target.CellAll || raw.target == IgDatabase.Skill.Target.CellResurrect;
    public bool useOnSelf => (useOnSelfAndEnemy || (!useOnEnemy && !useOnAlly)) && !isResurrect;
    public bool useOnSelfAndEnemy => raw.target == IgDatabase.Skill.Target.SelfHostile;
    public Zone zone => raw.zone;
    public Weapon weapon => raw.weapon;
    public float targetRadius => raw.target_radius;
    public bool multipleDamage => raw.multiple_damage;
    public bool splashDamageFromTarget => raw.splash_damage_from_target;
    public float damageDelay => raw.damage_delay;
    public float damageDuration => raw.damage_duration;
    public bool destroyParent => raw.destroy_parent;
    public string onAttackEffect => raw.on_attack_effect;
    /// <summary>
    /// A side matches when the skill targets everyone, when it hits enemies and the side is the
    /// owner's enemy side, or when it is self-only or ally use and the side is the owner's own.
    /// Without an owner, only targetAll can match.
    /// </summary>
    public bool IsTargetSide(IgUnit.Side side) {
        return targetAll || ((useOnSelfAndEnemy || useOnEnemy) && owner != null && owner.enemySide == side) || ((useOnSelf && !useOnSelfAndEnemy || useOnAlly) && owner != null && owner.side == side);
    }
    public bool targetAll => raw.target == IgDatabase.Skill.Target.All || raw.target == IgDatabase.Skill.Target.CellAll || raw.target == IgDatabase.Skill.Target.ReallyAll;
    /// <summary>
    /// With an all-target skill, every unit except the owner qualifies, and ReallyAll also includes
    /// the owner. When there is no owner, every unit qualifies.
    /// </summary>
    public bool IsTarget(IgUnit u) {
        if (targetAll) {
            return (owner == null || u != owner) || raw.target == IgDatabase.Skill.Target.ReallyAll;
        }
        return IsTargetSide(u.side);
    }
    public bool hasSideEffects => onAttack != null || onKill != null || dropObject != null;
    public bool isOnceOnly => duration == 0;
    /// <summary>
    /// A negative duration other than the three sentinels counts as neither once-only nor
    /// continuous.
    /// </summary>
    public bool isContinuous => duration > 0 || duration == DurationInfinite || duration == DurationPrimary || duration == DurationRanger;
    public bool finishAfterPrimary => duration == DurationPrimary;
    /// <summary>
    /// Turns a duration into a turn count. Ranger skills count as 1, positive durations count as
    /// themselves, and once-only or other sentinel durations count as 0.
    /// </summary>
    public int limitedDuration {
        get {
            if (finishByRanger) {
                return 1;
            }
            return duration > 0 ? duration : 0;
        }
    }
    public bool finishByRanger => duration == DurationRanger;
    /// <summary>
    /// Upgrades never change once-only or sentinel durations: they add only to a positive duration.
    /// For example, 2 plus an upgrade of +1 gives 3, while -1 stays -1.
    /// </summary>
    void AddDuration(int val) {
        // limitedDuration is 0 for once-only and for the infinite and primary sentinels. Ranger
        // reports 1 there, so it has to be excluded separately to keep its -3 unchanged.
        if (limitedDuration == 0 || finishByRanger) {
            return;
        }
        duration += val;
    }
    public bool isAdditionalReturnFire => raw.logic == Logic.AdditionalReturnFire;
    public bool isTeamChange => raw.logic == Logic.TeamChange;
    public bool isPanic => raw.logic == Logic.Panic;
    public bool isGunlayer => raw.logic == Logic.Gunlayer;
    public bool isNotUseOnSmoke => raw.logic == Logic.NotUseOnSmoke;
    public bool isArmorRegen => raw.logic == Logic.ArmorRegen;
    public bool isResurrect => raw.logic == Logic.Resurrect;
    public bool isPhoenix => raw.logic == Logic.Phoenix;
    /// <summary>
    /// Without an owner, the raw computed damage is reported; otherwise the owner's active effects
    /// may change it.
    /// </summary>
    public int actualTargetDamage => owner == null ? target_damage : owner.ChangeTargetDamageByEffects(target_damage, type, true);
    /// <summary>
    /// A resurrect skill always costs the owner's full max AP. Other skills use the effect-adjusted
    /// cost clamped at 0, and a skill with no owner costs nothing.
    /// </summary>
    public int actualUseCost => owner == null ? 0 : (isResurrect ? owner.maxAp : Mathf.Max(owner.ChangeUseCostByEffects(use_cost, type), 0));
    public bool hasCooldown => cooldown > 0;
    /// <summary>
    /// Returns 0 when the skill has no base cooldown or no owner. Otherwise it returns the
    /// effect-adjusted cooldown, never below 0.
    /// </summary>
    public int actualCooldown {
        get {
            if (cooldown <= 0) {
                return 0;
            }
            if (owner == null) {
                return 0;
            }
            int cd = owner.ChangeCooldownByEffects(cooldown);
            return cd > 0 ? cd : 0;
        }
    }
    public bool ignoreVisibility => raw.logic == Logic.IgnoreVisibility || raw.logic == Logic.MoroRockets;
    /// <summary>
    /// A placement cell is needed only when there is a drop object that can be placed, and never
    /// for MoroRockets skills.
    /// </summary>
    public bool needDropPlace {
        get {
            if (dropObject == null) {
                return false;
            }
            if (dropObject.noPlace) {
                return false;
            }
            if (raw.logic == Logic.MoroRockets) {
                return false;
            }
            return true;
        }
    }
    public bool splashIgnoreSmoke => raw.splash_ignore_smoke;
    public bool targetIgnoreSmoke => raw.target_ignore_smoke;
    public int rangeChange => raw.range_change;
    public bool noLongDeath => raw.no_long_death;
    public enum Logic {
        None,
        AdditionalReturnFire,
        TeamChange,
        Panic,
        Gunlayer,
        NotUseOnSmoke,
        IgnoreVisibility,
        ArmorRegen,
        Resurrect,
        MoroRockets,
        Phoenix
    }
    public enum Type {
        Primary,
        SecondaryA,
        SecondaryB,
        Other,
        Mortal,
        Bonus,
        World
    }
    public enum Weapon {
        Gun,
        Knife,
        Grenade,
        Other
    }
    public enum Zone {
        Single,
        Line,
        Cross,
        Square,
        Area,
        Custom,
        Custom_Single
    }
    [SaveGameSerialize]
    public class DropObject {
        public IgSkill parent;
        public IgSkill onEnter;
        public IgDatabase.DropObject raw;
        public bool bonus;
        public string id => raw.id;
        public bool noShoot => raw.no_shoot;
        public bool blockAIVisibility => raw.no_ai_visibility;
        public bool noPass => raw.no_pass;
        public bool noFencePass => raw.no_fence_pass;
        public bool noPlace => raw.no_place;
        public bool notHideCorpse => raw.not_hide_corpse;
        public bool isTarget => raw.is_target;
        public Zone zone => raw.zone;
        public string[] prefabs => raw.prefabs;
        /// <summary>
        /// Ally and Enemy are judged relative to the parent skill's owner, so both fail when there
        /// is no parent or owner. Target values other than those listed also give false.
        /// </summary>
        public bool IsTargetSide(IgUnit.Side side) {
            switch (raw.target) {
                case IgDatabase.DropObject.Target.All:
                    return true;
                case IgDatabase.DropObject.Target.Ally:
                    return parent != null && parent.owner != null && parent.owner.side == side;
                case IgDatabase.DropObject.Target.Enemy:
                    return parent != null && parent.owner != null && parent.owner.enemySide == side;
            }
            return false;
        }

        /// <summary>
        /// Uses the same side rules as IsTargetSide, but reads raw.remove to decide which sides can
        /// remove the object.
        /// </summary>
        public bool IsRemoveSide(IgUnit.Side side) {
            switch (raw.remove) {
                case IgDatabase.DropObject.Target.All:
                    return true;
                case IgDatabase.DropObject.Target.Ally:
                    return parent != null && parent.owner != null && parent.owner.side == side;
                case IgDatabase.DropObject.Target.Enemy:
                    return parent != null && parent.owner != null && parent.owner.enemySide == side;
            }
            return false;
        }
    }
    /// <summary>
    /// Number of secondary upgrades applied in CalculateParameters, capped by how many upgrades the
    /// database defines.
    /// </summary>
    [Serialize]
    public int upgradeLevel;
    [Serialize]
    public bool ammunitionEffect;
    [Serialize]
    public bool isBlocked = false;
    [DoNotSerialize]
    private int baserange;
    [DoNotSerialize]
    private int use_cost;
    [DoNotSerialize]
    private int cooldown;
    /// <summary>
    /// Set when an ammunition entry in the database lists this skill's id; otherwise it keeps its
    /// previous value.
    /// </summary>
    [Serialize]
    public IgDatabase.Ammunition.AmmunitionType? ammoSkill;
    /// <summary>
    /// Skills built while LevelSerializer is loading are queued, because their unsaved computed
    /// values must be rebuilt once loading ends.
    /// </summary>
    public IgSkill() {
        if (LevelSerializer.IsDeserializing) {
            deserializedSkills.Add(this);
        }
    }
    [DoNotSerialize]
    public static readonly List<IgSkill> deserializedSkills = new List<IgSkill>();
    [DoNotSerialize]
    IgExpression target_damage_change = IgExpression.zero;
    [DoNotSerialize]
    IgExpression ap_change_current = IgExpression.zero;
    [DoNotSerialize]
    IgExpression ap_change_max = IgExpression.zero;
    /// <summary>
    /// Recalculates this skill and then every child in onAttack, onKill and the drop object's
    /// onEnter, recursively. A tree built by CreateSkill needs this call before its numbers are
    /// meaningful.
    /// </summary>
    public void CalculateParametersFull() {
        CalculateParameters();
        if (onAttack != null) {
            foreach (var skill in onAttack) {
                skill.CalculateParametersFull();
            }
        }
        if (onKill != null) {
            foreach (var skill in onKill) {
                skill.CalculateParametersFull();
            }
        }
        if (dropObject != null && dropObject.onEnter != null) {
            dropObject.onEnter.CalculateParametersFull();
        }
    }
    public void CalculateParameters() {
        // Without data, the previously computed values are kept.
        if (raw == null)
            return;
        // Each value comes from its expression, with the same name passed as resultName, so an
        // expression can refer to its own name and read the parent skill's value (see
        // ExpressionSkillDelegate).
        baserange = EvaluateSkillExpression(this, raw.range, "range");
        target_damage = EvaluateSkillExpression(this, raw.target_damage, "target_damage");
        splash_damage = EvaluateSkillExpression(this, raw.splash_damage, "splash_damage");
        moveChange = EvaluateSkillExpression(this, raw.move_change, "move_change");
        health_change = EvaluateSkillExpression(this, raw.health_change, "health_change");
        pierce = EvaluateSkillExpression(this, raw.pierce, "pierce");
        duration = EvaluateSkillExpression(this, raw.duration, "duration");
        cooldown = EvaluateSkillExpression(this, raw.cooldown, "cooldown");
        use_cost = EvaluateSkillExpression(this, raw.use_cost, "use_cost");
        // The AP and damage-change expressions are copied unevaluated, because they are evaluated
        // later against a specific target.
        ignore_armor = raw.ignore_armor;
        ap_change_max = raw.ap_change_max;
        ap_change_current = raw.ap_change_current;
        target_damage_change = raw.target_damage_change;
        var secondary_upgrade = IgSingletonClassic<IgDatabase>.i.GetSecondaryUpgrade(id);
        if (secondary_upgrade != null) {
            // Upgrades are cumulative. For example, upgradeLevel 3 with two defined upgrades
            // applies upgrades 0 and 1, and each one adds its deltas to the base values computed
            // above.
            var count = Mathf.Min(upgradeLevel, secondary_upgrade.skillupgrades.Count);
            for (var i = 0; i < count; ++i) {
                var upgrade = secondary_upgrade.skillupgrades[i];
                use_cost += upgrade.use_cost;
                cooldown += upgrade.cooldown;
                // Duration goes through AddDuration, so sentinel and once-only durations are not
                // changed by upgrades.
                AddDuration(upgrade.duration);
                target_damage += upgrade.target_damage;
                splash_damage += upgrade.splash_damage;
                pierce += upgrade.pierce;
                ap_change_max = ap_change_max.Add(upgrade.ap_change_max);
                ap_change_current = ap_change_current.Add(upgrade.ap_change_current);
                ignore_armor = ignore_armor || upgrade.ignore_armor;
                target_damage_change = target_damage_change.Add(upgrade.target_damage_change);
            }
        }
        var ammunitions = IgSingletonClassic<IgDatabase>.instance.ammunitions;
        // Returning here only skips the ammunition lookup, because the upgrades are already
        // applied.
        if (ammunitions == null || ammunitions.Length == 0) {
            return;
        }
        // Finds the first ammunition whose skill list contains an entry with this skill's id.
        int ammoIndex = Array.FindIndex(ammunitions, obj => obj.skill != null && Array.FindIndex(obj.skill, arg => arg.id == id) != -1);
        if (ammoIndex != -1) {
            ammoSkill = ammunitions[ammoIndex].type;
        }
    }
    public static int EvaluateSkillExpression(IgSkill skill, IgExpression expr, string resultName) {
        float result = expr.Evaluate((string variableName) => ExpressionSkillDelegate(variableName, skill, resultName));
        return Mathf.RoundToInt(result);
    }
    /// <summary>
    /// Resolves expression variables. A skill-value name evaluates the parent's raw expression for
    /// that value, in the parent's context, with the same resultName, so lookups keep climbing
    /// while each level refers to its own name. A skill with no parent that refers to its own
    /// result name throws, and other skill-value names give 0. Unit stats come from the owner's
    /// maxima, or 0 without an owner, and the duration sentinels come from the constants. Unknown
    /// names give 0.
    /// </summary>
    public static float ExpressionSkillDelegate(string variableName, IgSkill skill, string resultName) {        if (skill.parent == null) {
            if (variableName == resultName) {
                throw new ArgumentException("Can't evaluate \"" + resultName + "\" in skill \"" + skill.id + "\" because there's no parent skill");
            }
        }
        switch (variableName.ToLower()) {
            case "range":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.range, resultName) : 0;
            case "target_damage":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.target_damage, resultName) : 0;
            case "splash_damage":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.splash_damage, resultName) : 0;
            case "move_change":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.move_change, resultName) : 0;
            case "health_change":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.health_change, resultName) : 0;
            case "target_damage_change":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.target_damage_change, resultName) : 0;
            case "use_cost_change":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.use_cost_change, resultName) : 0;
            case "cooldown_change":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.cooldown_change, resultName) : 0;
            case "pierce":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.pierce, resultName) : 0;
            case "duration":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.duration, resultName) : 0;
            case "cooldown":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.cooldown, resultName) : 0;
            case "use_cost":
                return skill.parent != null ? EvaluateSkillExpression(skill.parent, skill.parent.raw.use_cost, resultName) : 0;
            case "health":
                return skill.owner != null ? skill.owner.parms.maxHealth : 0;
            case "armor":
                return skill.owner != null ? skill.owner.parms.maxArmor : 0;
            case "move_cost":
                return skill.owner != null ? skill.owner.parms.maxMoveCost : 0;
            case "ap":
                return skill.owner != null ? skill.owner.parms.maxAp : 0;
            case "infinite":
                return DurationInfinite;
            case "primary":
                return DurationPrimary;
            case "ranger":
                return DurationRanger;
            default:
                return 0.0f;
        }
    }
    /// <summary>
    /// Builds the skill and all its child skills with the same owner. Children get type Other and
    /// this skill as parent. No values are computed here, and null data gives null.
    /// </summary>
    public static IgSkill CreateSkill(IgDatabase.Skill raw, Type type, IgSkill parent = null, IgUnit owner = null) {
        if (raw == null) {
            return null;
        }
        IgSkill obj = new IgSkill();
        obj.raw = raw;
        obj.type = type;
        obj.parent = parent;
        obj.owner = owner;
        if (raw.on_attack != null) {
            obj.onAttack = new IgSkill[raw.on_attack.Length];
            for (int i = 0; i < raw.on_attack.Length; i++) {
                obj.onAttack[i] = CreateSkill(raw.on_attack[i], Type.Other, obj, owner);
            }
        }
        if (raw.on_kill != null) {
            obj.onKill = new IgSkill[raw.on_kill.Length];
            for (int i = 0; i < raw.on_kill.Length; i++) {
                obj.onKill[i] = CreateSkill(raw.on_kill[i], Type.Other, obj, owner);
            }
        }
        if (raw.drop_object != null) {
            obj.dropObject = CreateDropObject(raw.drop_object, obj, owner);
        }
        return obj;
    }
    static DropObject CreateDropObject(IgDatabase.DropObject raw, IgSkill parent, IgUnit owner) {
        DropObject obj = new DropObject();
        obj.raw = raw;
        obj.parent = parent;
        if (raw.on_enter != null) {
            // The on-enter skill's parent is the skill that drops the object, not the drop object
            // itself.
            obj.onEnter = CreateSkill(raw.on_enter, Type.Other, parent, owner);
        }
        return obj;
    }
    /// <summary>
    /// Runs after loading to rebuild the unsaved computed values of every queued skill, then
    /// empties the queue for the next load.
    /// </summary>
    public static void UpdateSkillsOnDeserialized() {
        HashSet<IgSkill> calculated = new HashSet<IgSkill>();
        foreach (var skill in deserializedSkills) {
            skill.OnGameDeserialized(calculated);
        }
        deserializedSkills.Clear();
    }
    /// <summary>
    /// Recalculates the parent before the child. The set only stops an ancestor that was already
    /// handled from being recalculated again on the way up. A skill reached directly from the queue
    /// is still recalculated.
    /// </summary>
    void OnGameDeserialized(HashSet<IgSkill> calculated) {
        if (parent != null && !calculated.Contains(parent)) {
            parent.OnGameDeserialized(calculated);
        }
        CalculateParameters();
        calculated.Add(this);
    }
    /// <summary>
    /// True when this skill or any ancestor is flagged as an ammunition effect.
    /// </summary>
    public bool IsAmmunitionEffect() {
        if (ammunitionEffect) {
            return true;
        }
        if (parent == null) {
            return false;
        }
        return parent.IsAmmunitionEffect();
    }
}
