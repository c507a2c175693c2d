/*
 * Provides a lazily created MonoBehaviour singleton. Accessing i first looks for an existing
 * object in the scene, then tries the prefab named by a CreateFromResource attribute, and finally
 * adds the component to a new GameObject. Awake destroys the GameObjects of extra copies, and
 * OnDestroy of the kept instance blocks recreation while the application is playing.
 */
using System;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class CreateFromResource : Attribute
{
	public string path;
	public CreateFromResource(string path)
	{
		this.path = path;
	}
}

/// <summary>
/// Singleton MonoBehaviour; Will create a GameObject if not present.
/// </summary>
public class IgSingletonMonoBehaviourAuto<T> : MonoBehaviour where T : MonoBehaviour
{
	private static T _instance;
	/// <summary>
	/// Set when the kept instance is destroyed. While the application is playing, it stops i from
	/// creating a fresh object; in the editor when not playing, creation is still allowed.
	/// </summary>
	private static bool _destroyed = false;

	#region Instantiation things

	public static bool isInstantiated
	{
		get { return ((_instance as IgSingletonMonoBehaviourAuto<T>) != null); }
	}

	public static T i
	{
		get 
		{
			Instantiate();
			return _instance;
		}
	}

	public static void Instantiate()
	{
		if (_instance == null && canInstantiate)
		{
			_instance = FindObjectOfType(typeof(T)) as T;

			_destroyed = false;

			// A resource prefab without a T component also falls through to a bare GameObject.
			if (_instance == null && !CreateFromResources())
				CreateDefault();
		}
	}

	protected static bool canInstantiate
	{
		get { return (!_destroyed || !Application.isPlaying); }
	}

	static bool CreateFromResources()
	{
		var attribute = Attribute.GetCustomAttribute(typeof(T), typeof(CreateFromResource)) as CreateFromResource;
		if (attribute == null)
			return false;

		var obj = IgResources.i.Instantiate(attribute.path);
		if (obj == null)
			return false;

		_instance = obj.GetComponent<T>();
		if (_instance == null)
			return false;

		obj.name = typeof(T).Name;
		return true;
	}

	static void CreateDefault()
	{
		_instance = new GameObject() { name = typeof(T).Name, }.AddComponent(typeof(T)) as T;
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
		if ((_instance as IgSingletonMonoBehaviourAuto<T>) != null)
		{
			if ((_instance as IgSingletonMonoBehaviourAuto<T>) != this)
			{
				DestroyImmediate(gameObject);
				return false;
			}
		}

		// Registers this object when no instance is set yet, or re-reads it when _instance already
		// equals this.
		_instance = gameObject.GetComponent(typeof(T)) as T;

		if ((_instance as IgSingletonMonoBehaviourAuto<T>) == null)
			throw new Exception("WTF?!");

		return true;
	}

	/// <summary>
	/// Called from derrived OnDestroy function
	/// </summary>
	public virtual void OnDestroy()
	{
		if ((_instance as IgSingletonMonoBehaviourAuto<T>) == this)
		{
			_instance = null;
			_destroyed = true;
		}
	}

	#endregion Instantiation things
}
