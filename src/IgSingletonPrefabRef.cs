/*
 * Supplies the instance for a prefab reference. It reuses a registered singleton of the type named
 * in singleton, or otherwise instantiates the prefab at this transform.
 */
using System;
using UnityEngine;

[AddComponentMenu("IG/Singleton Prefab Reference")]
public class IgSingletonPrefabRef : IgPrefabRef
{
	public string singleton;

	protected override GameObject CreateInstance()
	{
		Type type = System.Type.GetType(singleton);

		if (!typeof(IgSingletonBase).IsAssignableFrom(type))
			return null;

		var obj = IgSingletonBase.FindSingleton(type.TypeHandle);
		if (obj != null)
			return obj.gameObject;

		return Instantiate(prefab, transform.position, transform.rotation) as GameObject;
	}

	public override bool NeedDestroyPrefab()
	{
		return true;
	}
}
