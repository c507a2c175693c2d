/*
 * Turns localized skill descriptions into text with numbers filled in. ParseSkill and
 * ParseSkillRaw rewrite each '{' as '{0:'. A placeholder such as {duration} then becomes a format
 * item whose format string is the parameter key, and string.Format hands it to the matching
 * formatter with the skill as argument 0. IgSkillFormatter reads values from a live IgSkill and
 * its owner, while IgSkillRawFormatter evaluates the expressions of an IgDatabase.Skill record
 * with no variables. A '?key:tagA:tagB' placeholder picks one of two localized texts by whether
 * the value is non-zero and parses that text again. IgSkillDescription builds the NAME_ and DESC_
 * localization tags and packages GetAllParameters tables into IgLocalizationTagInfo.
 */
using UnityEngine;
using System;
using System.Collections;

public class IgSkillFormatter : IFormatProvider, ICustomFormatter
{
    /// <summary>
    /// These are the keys exported by GetAllParameters. The raw formatter's list has range_change
    /// instead of use_cost_change.
    /// </summary>
    static string[] skillParameters = {
                                    "target_damage",
                                    "duration",
                                    "apchange",
                                    "pierce",
                                    "target_damage_change",
                                    "use_cost_change",
                                    };

    /// <summary>
    /// string.Format asks for ICustomFormatter and gets this instance back, so Format below runs
    /// for each format item.
    /// </summary>
    public object GetFormat(Type formatType)
    {
        if (formatType == typeof(ICustomFormatter))
            return this;
        else
            return null;
    }

    public string Format(string format, object arg, IFormatProvider formatProvider)
    {
        // Only calls made with this instance as provider are served; a null result lets
        // string.Format fall back to its default formatting.
        if (!Equals(formatProvider))
            return null;

        if (string.IsNullOrEmpty(format))
            return string.Empty;

        if (!(arg is IgSkill))
            return string.Empty;

        IgSkill skill = arg as IgSkill;

        if (skill == null || string.IsNullOrEmpty(skill.id) || skill.raw == null)
            return string.Empty;

        // Example: {0:?duration:TAG_ON:TAG_OFF} looks up duration. It chooses TAG_ON when the
        // value is non-zero and TAG_OFF when it is zero or the key is unknown. The chosen text is
        // parsed again, so it may hold its own placeholders.
        if (format[0] == '?')
        {
            string[] formatParts = format.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

            // Exactly three non-empty parts are required; anything else yields empty text.
            if (formatParts == null || formatParts.Length != 3)
                return string.Empty;

            int? res = GetResult(skill, formatParts[0].Substring(1));

            int condId = 2;
            if (res != null && res.Value != 0)
                condId = 1;

            return IgSkillDescription.ParseSkill(skill, IgSingletonClassic<IgLocalization>.i.GetString(new IgLocalizationTag(formatParts[condId])));
        }
        else
        {
            // Plain keys print the integer, and unknown keys print nothing.
            int? res = GetResult(skill, format);
            if (res != null)
                return res.Value.ToString();
            else
                return string.Empty;
        }
    }

    private static int? GetResult(IgSkill skill, string format)
    {
        int res = 0;
        // A leading '-' negates the value, so -duration with a duration of 3 gives -3. The key is
        // then lower-cased and stripped of spaces, so Target_Damage matches.
        bool invert = format[0] == '-';

        if (invert)
            format = format.Substring(1);

        format = format.ToLower().Replace(" ", string.Empty);
        switch (format)
        {
            case "target_damage":
                res = skill.actualTargetDamage;
                break;
            case "duration":
                res = skill.limitedDuration;
                break;
            case "apchange":
                IgUnit src = null;
                // The owner is passed as the source only when the skill does not target the side
                // opposite the owner's original side; otherwise both values are computed without a
                // source.
                if (skill.owner != null && !skill.IsTargetSide(IgUnit.OppositeSide(skill.owner.originalSide)))
                    src = skill.owner;

                int current = skill.ApChangeCurrent(src);
                int max = skill.ApChangeMax(src);

                // A non-zero maximum is shown in preference to the current change.
                if (max != 0)
                    res = max;
                else
                    res = current;
                break;
            case "pierce":
                res = skill.pierce;
                break;
            case "target_damage_change":
                // The change expressions are evaluated against the owner's primary skill when
                // there is one, and otherwise against this skill.
                IgSkill primarySkill = (skill.owner == null || skill.owner.parms.primary == null) ? skill : skill.owner.parms.primary;
                res = IgSkill.EvaluateSkillExpression(primarySkill, skill.targetDamageChange, "target_damage_change");
                break;
            case "use_cost_change":
                IgSkill primarySkillUseCost = (skill.owner == null || skill.owner.parms.primary == null) ? skill : skill.owner.parms.primary;
                res = IgSkill.EvaluateSkillExpression(primarySkillUseCost, skill.raw.use_cost_change, "use_cost_change");
                break;
            default:
                // Unknown keys return null, which callers show as empty text or treat as the false
                // branch.
                return null;
        }
        if (invert)
            res = -res;
        return res;
    }

    /// <summary>
    /// Evaluates each exported key once, and unknown values become empty strings. Hashtable.Add
    /// throws on a repeated key, so the key list must have no duplicates.
    /// </summary>
    public static Hashtable GetAllParameters(IgSkill skill)
    {
        Hashtable collection = new Hashtable();
        foreach (string keyName in skillParameters)
        {
            int? res = GetResult(skill, keyName);
            collection.Add(keyName, (res != null) ? res.Value.ToString() : string.Empty);
        }
        return collection;
    }
}

public class IgSkillRawFormatter : IFormatProvider, ICustomFormatter
{
    static string[] skillParameters = {
                                    "target_damage",
                                    "duration",
                                    "apchange",
                                    "pierce",
                                    "target_damage_change",
                                    "range_change",
                                    };

    public object GetFormat(Type formatType)
    {
        if (formatType == typeof(ICustomFormatter))
            return this;
        else
            return null;
    }

    public string Format(string format, object arg, IFormatProvider formatProvider)
    {
        if (!Equals(formatProvider))
            return null;

        if (string.IsNullOrEmpty(format))
            return string.Empty;

        if (!(arg is IgDatabase.Skill))
            return string.Empty;

        IgDatabase.Skill skill = arg as IgDatabase.Skill;

        if (skill == null || string.IsNullOrEmpty(skill.id))
            return string.Empty;

        if (format[0] == '?')
        {
            string[] formatParts = format.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

            if (formatParts == null || formatParts.Length != 3)
                return string.Empty;

            int? res = GetResult(skill, formatParts[0].Substring(1));

            int condId = 2;
            if (res != null && res.Value != 0)
                condId = 1;

            return IgSkillDescription.ParseSkillRaw(skill, IgSingletonClassic<IgLocalization>.i.GetString(new IgLocalizationTag(formatParts[condId])));
        }
        else
        {
            int? res = GetResult(skill, format);
            if (res != null)
                return res.Value.ToString();
            else
                return string.Empty;
        }
    }

    /// <summary>
    /// Every variable in a raw expression reads as 0, because no skill instance is available to
    /// supply values.
    /// </summary>
    private static IgExpression.VariablesDelegate emptyVariablesDegate = delegate (string variableName) { return 0; };
    private static int EvaluateRawExpression(IgExpression expr)
    {
        float res = expr.Evaluate(emptyVariablesDegate);
        // Mathf.RoundToInt rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
        return Mathf.RoundToInt(res);
    }

    private static int? GetResult(IgDatabase.Skill skill, string format)
    {
        int res = 0;
        bool invert = format[0] == '-';

        if (invert)
            format = format.Substring(1);

        format = format.ToLower().Replace(" ", string.Empty);
        switch (format)
        {
            case "target_damage":
                res = EvaluateRawExpression(skill.target_damage);
                break;
            case "duration":
                // A duration of zero or less counts as absent: it prints as empty text and picks
                // the false branch of a conditional.
                int dur = EvaluateRawExpression(skill.duration);
                if (dur > 0)
                    res = dur;
                else
                    return null;
                break;
            case "apchange":
                // Both values come from the record's expressions with null context, since there is
                // no unit.
                int current = IgSkill.EvaluateApChange(null, null, skill.ap_change_current, "ap_change_current");
                int max = IgSkill.EvaluateApChange(null, null, skill.ap_change_max, "ap_change_max");

                if (max != 0)
                    res = max;
                else
                    res = current;
                break;
            case "pierce":
                res = EvaluateRawExpression(skill.pierce);
                break;
            case "target_damage_change":
                res = EvaluateRawExpression(skill.target_damage_change);
                break;
            case "range_change":
                // range_change is used directly, without evaluation.
                res = skill.range_change;
                break;
            default:
                return null;
        }
        if (invert)
            res = -res;
        return res;
    }

    public static Hashtable GetAllParameters(IgDatabase.Skill skill)
    {
        Hashtable collection = new Hashtable();
        foreach (string keyName in skillParameters)
        {
            int? res = GetResult(skill, keyName);
            collection.Add(keyName, (res != null) ? res.Value.ToString() : string.Empty);
        }
        return collection;
    }
}

public class IgSkillDescription
{
    public static string GetSkillNameString(IgSkill skill)
    {
        return IgSingletonClassic<IgLocalization>.i.GetString(GetSkillNameTag(skill));
    }

    public static IgLocalizationTag GetSkillNameTag(IgSkill skill)
    {
        if ((skill == null) || String.IsNullOrEmpty(skill.id) || (skill.raw == null))
            return IgLocalizationTag.space;
        // The primary name needs the skill to be the primary type and its owner to have a primary
        // skill; the tag is then keyed by the owner's statId.
        return GetSkillNameTag(skill.raw, skill.owner == null ? string.Empty : skill.owner.statId, skill.type == IgSkill.Type.Primary && skill.owner != null && skill.owner.parms.primary != null);
    }

    public static IgLocalizationTag GetSkillNameTag(IgDatabase.Skill skill, string ownerID, bool isPrimary)
    {
        if (skill == null || String.IsNullOrEmpty(skill.id))
            return IgLocalizationTag.space;
        // Example: owner statId tank gives NAME_DAMAGE_TANK, and a non-primary skill boost gives
        // NAME_BOOST.
        if (isPrimary)
            return new IgLocalizationTag("NAME_DAMAGE_" + ownerID.ToUpper());
        return new IgLocalizationTag("NAME_" + skill.id.ToUpper());
    }

    public static string GetSkillDescString(IgSkill skill)
    {
        if ((skill == null) || string.IsNullOrEmpty(skill.id))
            return string.Empty;

        string desc = IgSingletonClassic<IgLocalization>.i.GetString(GetSkillDescTag(skill));
        return ParseSkill(skill, desc);
    }

    private static IgLocalizationTag GetSkillDescTag(IgSkill skill)
    {
        if ((skill == null) || String.IsNullOrEmpty(skill.id))
            return IgLocalizationTag.space;
        // Unlike the name tag, only the skill type decides primary here; without an owner, the
        // statId part is empty.
        return GetSkillDescTag(skill.id, skill.owner != null ? skill.owner.statId : string.Empty, skill.type == IgSkill.Type.Primary);
    }

    private static IgLocalizationTag GetSkillDescTag(string skillId, string ownerId, bool isPrimary)
    {
        if (isPrimary)
            return new IgLocalizationTag("DESC_DAMAGE_" + ownerId.ToUpper());
        return new IgLocalizationTag("DESC_" + skillId.ToUpper());
    }

    public static string GetSkillEffectDescString(IgSkill skill)
    {
        if ((skill == null) || string.IsNullOrEmpty(skill.id))
            return string.Empty;

        string desc = IgSingletonClassic<IgLocalization>.i.GetString(new IgLocalizationTag("DESC_EFFECT_" + skill.id.ToUpper()));
        return ParseSkill(skill, desc);
    }

    public static string ParseSkill(IgSkill skill, string desc)
    {
        if (skill == null || string.IsNullOrEmpty(skill.id) || string.IsNullOrEmpty(desc))
            return string.Empty;

        int len = desc.Length;

        // Text without any '{' is returned as is, skipping string.Format.
        desc = desc.Replace("{", "{0:");
        if (desc.Length == len)
            return desc;

        // Only argument 0 is supplied, which is why every brace was rewritten to point at it.
        return string.Format(new IgSkillFormatter(), desc, skill);
    }

    public static string GetSkillRawDescString(string skillId)
    {
        if (string.IsNullOrEmpty(skillId))
            return string.Empty;

        // Raw descriptions always use the plain DESC_ tag, never the primary variant.
        string fmt = IgSingletonClassic<IgLocalization>.i.GetString(GetSkillDescTag(skillId, string.Empty, false));

        IgDatabase.Skill raw = IgSingletonClassic<IgDatabase>.i.FindSkill(skillId);
        // If the record is missing, the localized text is returned unformatted, placeholders
        // included.
        if (raw == null || string.IsNullOrEmpty(raw.id))
            return fmt;

        return ParseSkillRaw(raw, fmt);
    }

    public static string ParseSkillRaw(IgDatabase.Skill skill, string desc)
    {
        if (skill == null || string.IsNullOrEmpty(skill.id) || string.IsNullOrEmpty(desc))
            return string.Empty;

        int len = desc.Length;

        desc = desc.Replace("{", "{0:");
        if (desc.Length == len)
            return desc;

        return string.Format(new IgSkillRawFormatter(), desc, skill);
    }

    public static IgLocalizationTagInfo GetSkillRawLocalizationTag(IgDatabase.Skill skill, params Component[] components)
    {
        if ((skill == null) || String.IsNullOrEmpty(skill.id))
            return null;
        // Hands the localization system the tag, FormatSkill mode and every parameter value
        // computed in advance.
        return new IgLocalizationTagInfo(GetSkillDescTag(skill.id, string.Empty, false), IgLocalizationTagMode.FormatSkill, IgSkillRawFormatter.GetAllParameters(skill), components);
    }

    public static IgLocalizationTagInfo GetSkillLocalizationTag(IgSkill skill, params Component[] components)
    {
        if (skill == null)
            return null;
        return new IgLocalizationTagInfo(GetSkillDescTag(skill), IgLocalizationTagMode.FormatSkill, IgSkillFormatter.GetAllParameters(skill), components);
    }

    public static IgLocalizationTagInfo GetEffectLocalizationTag(IgSkill skill, params Component[] components)
    {
        if (skill == null)
            return null;
        // Effect descriptions use the DESC_EFFECT_ prefix with the live skill's parameters.
        return new IgLocalizationTagInfo(new IgLocalizationTag("DESC_EFFECT_" + skill.id.ToUpper()), IgLocalizationTagMode.FormatSkill, IgSkillFormatter.GetAllParameters(skill), components);
    }
}
