using UnityEngine;

/// <summary>
/// Null-safe helpers on game objects and components, written as extension methods
/// (go.SetRenderableRecursively(false), sprite.IsActiveSafe() ...). "Recursively" takes in the
/// object itself and all its children, inactive ones too.
/// </summary>
public static class IgUtilsExtensions
{
	public static T GetComponentIfExist<T>(this GameObject go) where T : class
	{
		if (go == null)
			return null;
		return go.GetComponent(typeof(T)) as T;
	}

	public static T GetComponentIfExist<T>(this Component c) where T : class
	{
		return c == null ? null : c.gameObject.GetComponentIfExist<T>();
	}

	public static T GetComponentInChildrenSafe<T>(this GameObject go) where T : class
	{
		if (go == null)
			return null;
		T[] found = go.GetComponentsInChildren<T>(true);
		return found != null && found.Length > 0 ? found[0] : null;
	}

	/// <summary>
	/// Every T in the object and below it.
	/// </summary>
	public static T[] GetComponentsRecursively<T>(this GameObject go) where T : class
	{
		return go != null ? go.GetComponentsInChildren<T>(true) : new T[0];
	}

	/// <summary>
	/// Depth first: the object itself, then each child with its own children.
	/// </summary>
	public static T GetComponentRecursively<T>(this GameObject go) where T : class
	{
		if (go == null)
			return null;
		T result = null;
		IgUtils.FindRecursively(go, x => (result = x.GetComponent(typeof(T)) as T) != null);
		return result;
	}

	/// <summary>
	/// The first object named name (any case) in the object or below it, depth first.
	/// </summary>
	public static GameObject FindChild(this GameObject go, string name)
	{
		if (go == null)
			return null;
		return IgUtils.FindGameObject(name, go.transform);
	}

	public static bool IsActiveSafe(this GameObject go)
	{
		return go != null && go.activeSelf;
	}

	public static bool IsActiveSafe(this Component c)
	{
		return c != null && c.gameObject.IsActiveSafe();
	}

	public static void SetActiveRecursivelySafe(this GameObject go, bool active)
	{
		if (go != null)
			go.SetActiveRecursively(active);
	}

	public static void SetActiveRecursivelySafe(this Component c, bool active)
	{
		if (c != null)
			c.gameObject.SetActiveRecursivelySafe(active);
	}

	public static void SetRenderableRecursively(this GameObject go, bool renderable)
	{
		if (go != null)
			IgUtils.SetRenderableRecursively(go, renderable);
	}

	public static void SetRenderableRecursively(this Component c, bool renderable)
	{
		if (c != null)
			c.gameObject.SetRenderableRecursively(renderable);
	}

	public static void SetRenderableFalseRecursively(this GameObject go)
	{
		if (go != null)
			IgUtils.SetRenderableFalseRecursively(go);
	}

	public static void ForeachRecursively(this GameObject go, IgUtils.ForeachAction action)
	{
		if (go != null)
			IgUtils.ForeachRecursively(go, action);
	}

	public static void ForeachRecursively(this Component c, IgUtils.ForeachAction action)
	{
		if (c != null)
			c.gameObject.ForeachRecursively(action);
	}
}
