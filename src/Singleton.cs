using UnityEngine;
using System;
using System.Reflection;
using System.Collections.Generic;

/// <summary>
/// Singleton. Just simple class that implements the singleton pattern.
/// </summary>
public class IgSingletonClassic<T> : ISingletonClassic where T : new()
{
	private static T _instance;

	public static T i
	{
		get
		{
			Instantiate();
			return _instance;
		}
	}

	public static T instance
	{
		get
		{
			return i;
		}
	}

	public static bool isInstantiated
	{
		// Checks through a cast because T is only constrained to new(), not to a reference type.
		get { return ((_instance as IgSingletonClassic<T>) != null); }
	}

	public static void Instantiate()
	{
		if (_instance == null)
			_instance = new T();
	}
}

/// <summary>
/// Lets the deserializer resolve any ISingletonClassic type to its existing shared instance instead
/// of building a new one.
/// </summary>
[Serialization.CreatorForInterface(typeof(ISingletonClassic))]
public class IgSingletonClassicCreator : Serialization.ICreateObject
{
	public object Create (Type itemType)
	{
		Type ttype = typeof(IgSingletonClassic<>).GetGenericTypeDefinition();
		
		// Go up hierarchy until we find generic base
		Type btype = itemType;
		// Walks base types until the IgSingletonClassic<> definition; a type outside that
		// hierarchy gives null.
		while (btype != null && (btype.IsGenericType == false || btype.GetGenericTypeDefinition() != ttype))
			btype = btype.BaseType;
		
		if (btype == null)
			return null;
		
		// Get instance property and get singleton
		
		PropertyInfo piInstance = btype.GetProperty("i", BindingFlags.Static | BindingFlags.Public);
		MethodInfo miInstance = piInstance.GetGetMethod();
		
		return miInstance.Invoke(null, null);
	}
}

public abstract class IgSingletonBase : MonoBehaviour
{
	/// <summary>
	/// Storage for singleton instances
	/// </summary>
	[DoNotSerialize]
	static readonly Dictionary<RuntimeTypeHandle, IgSingletonBase> instances = new Dictionary<RuntimeTypeHandle, IgSingletonBase>();

	protected static void AppendSingleton(RuntimeTypeHandle handle, IgSingletonBase obj)
	{
		if (obj == null)
			return;

		// Check if there is already a singleton instance
		IgSingletonBase prev;
		if (instances.TryGetValue(handle, out prev))
		{
			// An entry whose object was destroyed compares equal to null in Unity and is replaced;
			// a live entry keeps the first registration.
			if (prev == null)
				instances.Remove(handle);
			else
				return;
		}

		instances.Add(handle, obj);
	}

	protected static void RemoveSingleton(RuntimeTypeHandle handle)
	{
		if (!instances.ContainsKey(handle))
			return;

		instances.Remove(handle);
	}

	public static IgSingletonBase FindSingleton(RuntimeTypeHandle handle)
	{
		IgSingletonBase ret = null;
		if (!instances.TryGetValue(handle, out ret))
			return null;
		return ret;
	}
}

/// <summary>
/// Singleton MonoBehaviour
/// </summary>
public class IgSingletonMonoBehaviour<T> : IgSingletonBase where T : class
{
	public bool destroyExcessInstances = false;

	private static T _instance;

	#region Instantiation things

	public static bool isInstantiated
	{
		get { return ((_instance as IgSingletonMonoBehaviour<T>) != null); }
	}

	public static T i
	{
		get
		{
			// The cast makes Unity's destroyed-object null check apply, since T is only
			// constrained to class.
			if ((_instance as IgSingletonMonoBehaviour<T>) == null)
			{
				_instance = FindInstance();
				IgSingletonBase.AppendSingleton(typeof(T).TypeHandle, _instance as IgSingletonMonoBehaviour<T>);
			}

			return _instance;
		}
	}

	public static T instance
	{
		get { return i; }
	}

	/// <summary>
	/// Called from derrived Awake function
	/// </summary>
	/// <returns><c>true</c>, if we should keep the instance, <c>false</c> if we should destroy it.</returns>
	public virtual bool Awake()
	{
		if ((_instance as IgSingletonMonoBehaviour<T>) != null)
		{
			// A duplicate only destroys itself when destroyExcessInstances is set; it reports
			// false either way.
			if ((_instance as IgSingletonMonoBehaviour<T>) != this)
			{
				if (destroyExcessInstances)
					DestroyImmediate(gameObject);
				return false;
			}
		}
		else
		{
			_instance = this as T;
			IgSingletonBase.AppendSingleton(typeof(T).TypeHandle, _instance as IgSingletonMonoBehaviour<T>);
		}

		return true;
	}

	private static T FindInstance()
	{
		// Find object instances
		var objs = FindObjectsOfType(typeof(T));

		// More than one object in the scene resolves to the first one found.
		if (objs.Length > 1)
			return objs[0] as T;
		if (objs.Length == 0)
			return null;

		return objs[0] as T;
	}

	/// <summary>
	/// Called from derrived OnDestroy function
	/// </summary>
	public virtual void OnDestroy()
	{
		if ((_instance as IgSingletonMonoBehaviour<T>) == this)
		{
			IgSingletonBase.RemoveSingleton(typeof(T).TypeHandle);
			_instance = null;
		}
	}

	#endregion Instantiation things

	public static void Create(GameObject prefab)
	{
		if (prefab == null)
			return;

		// Check if there is already a singleton instance
		var handle = typeof(T).TypeHandle;
		var singleton = IgSingletonBase.FindSingleton(handle);
		// Nothing is created while a registered singleton of T exists; the new object registers
		// itself from its own Awake.
		if (singleton != null)
			return;

		// Instantiate
		var go = Instantiate(prefab, Vector3.zero, Quaternion.identity) as GameObject;
		go.name = prefab.name;

		IgUtils.DestroyInstatiationSource(prefab);
	}
}
