/// <summary>
/// Holds a serializable unit description: a stat id, ammunition ids and item slots. ItemsCount adds
/// up slot_change for each database ammunition that fits this stat id and appears in ammunitions.
/// ResizeItems fits items to that count, and Clone copies both arrays.
/// </summary>
[System.Serializable]
[SaveGameSerialize]
public class IgUnitDesc
{
	[Serialize]
	public	string		statId;
	[Serialize]
	public	string[]	ammunitions;
	[Serialize]
	public	string[]	items;

	[DoNotSerialize]
	public int	ItemsCount {
		get {
			if (ammunitions.IsNullOrEmpty()) 
			{
				return 0;
			}

			int count = 0;
			var allAmmos = IgSingletonClassic<IgDatabase>.instance.ammunitions;
			if (allAmmos.IsNullOrEmpty()) 
			{
				return 0;
			}
			
			for(int i = 0; i < allAmmos.Length; i++) {
				if (!allAmmos[i].IsAmmunitionFor(statId)) {
					continue;
				}

				// Each database ammunition counts once, however often its id is listed; two
				// matches with slot_change 1 and 2 give 3.
				var j = System.Array.FindIndex(ammunitions, (string obj) => { return obj == allAmmos[i].id; });
				if (j == -1) {
					continue;
				}

				count += allAmmos[i].slot_change;
			}

			return count;
		}
	}

	public void	ResizeItems()
	{
		var count = this.ItemsCount;
		if (this.items == null) {
			this.items = new string[count];
		} else {
			// Resize keeps entries up to the new count, cutting off extra entries or padding with
			// null.
			System.Array.Resize<string>(ref items, count);
		}
	}

	public IgUnitDesc	Clone()
	{
		var clone = new IgUnitDesc ();

		clone.statId = this.statId;
		if (this.ammunitions != null) {
			clone.ammunitions = this.ammunitions.Clone () as string[];
		}

		if (this.items != null) {
			clone.items = this.items.Clone () as string[];
		}

		return clone;
	}

	public bool	Equals(IgUnitDesc od)
	{
		if (od == null) {
			return false;
		}

		if (statId != od.statId) {
			return false;
		}
		
		if (!ammunitions.ArrayCompare (od.ammunitions) 
		    ||  !items.ArrayCompare (od.items)) {
			return false;
		}

		return true;
	}
}
