using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps a GameObject active for the length of a using block: the object and any inactive parent
/// above it are turned on, and on Dispose each of them is turned off again in reverse order, so
/// the hierarchy ends as it was.
/// </summary>
public class TemporaryActivate : IDisposable
{
	List<GameObject> activated = new List<GameObject>();

	public TemporaryActivate(GameObject go)
	{
		if (go == null)
			return;

		// Parents first, so activeInHierarchy is true once the object itself is turned on.
		var chain = new List<GameObject>();
		for (Transform t = go.transform; t != null; t = t.parent)
			chain.Add(t.gameObject);

		for (int i = chain.Count - 1; i >= 0; --i)
		{
			if (!chain[i].activeSelf)
			{
				chain[i].SetActive(true);
				activated.Add(chain[i]);
			}
		}
	}

	public void Dispose()
	{
		for (int i = activated.Count - 1; i >= 0; --i)
		{
			if (activated[i] != null)
				activated[i].SetActive(false);
		}
		activated.Clear();
	}
}
