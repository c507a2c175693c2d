/*
 * Describes a challenge read from a hashtable and ties it to a nested type of IgChallenges that
 * holds its logic. Create checks the type name, parses the numeric fields and an optional
 * ammunition pack. CreateCode builds a new logic instance by reflection on every call. IsAvailable
 * combines the pack check, the code's group check and an optional runtime predicate.
 * IgChallengeCode supplies the Fail and Reset result values.
 */
using System;
using System.Collections;

[SaveGameSerialize]
public sealed class IgChallenge
{
	[DoNotSerialize]
	public Func<bool> permanentAvailable;
	
	private Type type;
	
	public IgChallenge()
	{
	}

	private string _id;
	
	public string id
	{
		get { return _id; }
		private set { _id = value; }
	}

	public int score
	{
		get;
		private set;
	}
	
	public bool typicallity
	{
		get;
		private set;
	}
	
	public int condition
	{
		get;
		private set;
	}
	
	public int group
	{
		get;
		private set;
	}
	
	public IgDatabase.AmmunitionPack installedPack;
	
	public static IgChallenge Create(Hashtable desc)
	{
		string typeName = ((string)desc["type"]).ToUpper();
		
		Type type = typeof(IgChallenges).GetNestedType(typeName);
		
		// The name must match a nested type of IgChallenges that derives from IgChallengeCode;
		// otherwise IgChallengeException is thrown with that name.
		if (type == null || !type.IsSubclassOf(typeof(IgChallengeCode)))
		{
			throw new IgChallengeException(typeName);
		}
		
		IgChallenge challenge = new IgChallenge();
		
		challenge.type = type;
		challenge.id = desc["id"].ToString();
		challenge.score = IgUtils.ParseInt(desc["score"].ToString());
		challenge.condition = IgUtils.ParseInt(desc["condition"].ToString());
		challenge.typicallity = IgUtils.ParseBool(desc["typicality"].ToString());
		challenge.group = IgUtils.ParseInt(desc["group"].ToString());
		
		// The match is case-insensitive, and a name that does not parse is ignored, so
		// installedPack keeps its default value.
		string packName = desc["installed_pack"] as string;
		
		if (! string.IsNullOrEmpty(packName))
		{
			try
			{
				challenge.installedPack = (IgDatabase.AmmunitionPack)Enum.Parse(typeof(IgDatabase.AmmunitionPack), packName, true);
			}
			catch (Exception)
			{
			}
		}
		
		// A condition of zero or less becomes 1.
		if (challenge.condition <= 0)
		{
			challenge.condition = 1;
		}
		
		return challenge;
	}
	
	public IgChallengeCode CreateCode()
	{
		IgChallengeCode code = Activator.CreateInstance(type) as IgChallengeCode;
		
		if (code == null)
		{
			throw new IgChallengeException(type.ToString());
		}
		
		return code;
	}

	public bool IsAvailable()
	{
		try
		{
			if (! IgPlayerProfile.i.IsAmmunitionPackInstalled(installedPack))
			{
				return false;
			}
			
			// IgChallengeException counts as unavailable; any other exception reaches the caller.
			return CreateCode().isAvailable(group) && (permanentAvailable == null || permanentAvailable());
		}
		catch (IgChallengeException)
		{
			return false;
		}
	}
}

[SaveGameSerialize]
public abstract class IgChallengeCode
{
	/// <summary>
	/// Event handlers return these in place of a progress count, as the mission handler below does
	/// with Fail.
	/// </summary>
	public static readonly int Fail = int.MaxValue;
	public static readonly int Reset = int.MinValue;

	protected IgChallengeCode()
	{
	}

	public virtual bool isAvailable(int group)
	{
		return true;
	}
}

public class IgChallengeUntilMissionComplete : IgChallengeCode
{
	public IgChallengeUntilMissionComplete()
	{
	}
	
	/// <summary>
	/// Returns 1 on victory and Fail otherwise.
	/// </summary>
	public int OnGameEvent(IgGameEvent.MissionEnd evnt)
	{
		return evnt.victory ? 1 : Fail;
	}
}

public class IgChallengeException : Exception
{
	public IgChallengeException(string type)
		: base(type)
	{
	}
}
