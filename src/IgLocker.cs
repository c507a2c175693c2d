using System;
using System.Collections.Generic;

/// <summary>
/// A lock held by any number of owners: it is locked while at least one owner holds it. An owner
/// counts once however often it locks. "locker += owner" locks and "locker -= owner" unlocks, and
/// the locker reads as a bool (true while locked). onChange is called with the new state whenever
/// it flips.
/// </summary>
public class IgLocker
{
	readonly List<object> owners = new List<object>();

	public event Action<bool> onChange;

	/// <summary>
	/// Returns true when this call locked a free locker.
	/// </summary>
	public bool Lock(object owner)
	{
		if (owners.Contains(owner))
			return false;
		owners.Add(owner);
		if (owners.Count != 1)
			return false;
		if (onChange != null)
			onChange(true);
		return true;
	}

	/// <summary>
	/// Returns true when this call freed the locker.
	/// </summary>
	public bool Unlock(object owner)
	{
		if (!owners.Remove(owner))
			return false;
		if (owners.Count != 0)
			return false;
		if (onChange != null)
			onChange(false);
		return true;
	}

	public static IgLocker operator +(IgLocker locker, object owner)
	{
		locker.Lock(owner);
		return locker;
	}

	public static IgLocker operator -(IgLocker locker, object owner)
	{
		locker.Unlock(owner);
		return locker;
	}

	public static implicit operator bool(IgLocker locker)
	{
		return locker != null && locker.owners.Count > 0;
	}
}
