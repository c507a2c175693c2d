using System.Collections.Generic;

//
// IgIntSet implementation
//
public class IgIntSet : HashSet<int>
{
	public IgIntSet()
	{
	}

	/// <summary>
	/// Creates set from array.
	/// </summary>
	/// <param name="arr">The array.</param>
	public IgIntSet(int[] arr)
	{
		// A null or empty array gives an empty set; duplicate values are stored once.
		if (arr == null || arr.Length == 0)
			return;

		for (int n = 0; n < arr.Length; n++)
			this.Add(arr[n]);
	}
}
