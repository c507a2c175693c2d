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

	/// <summary>
	/// Keeps the first component of this type on the object; a later duplicate destroys itself.
	/// </summary>
	public static void SinglePerObject(this Component c)
	{
		Component[] all = c.GetComponents(c.GetType());
		if (all.Length > 1 && all[0] != c)
			Object.Destroy(c);
	}

	/// <summary>Null, empty or only white space.</summary>
	public static bool IsBlank(this string s)
	{
		return s == null || s.Trim().Length == 0;
	}

	public static bool IsValuable(this string s)
	{
		return !s.IsBlank();
	}

	public static bool IsNullOrEmpty<T>(this T[] array)
	{
		return array == null || array.Length == 0;
	}

	/// <summary>The string's UTF-8 bytes; FromBytesArray reads them back.</summary>
	public static byte[] ToBytesArray(this string s)
	{
		return System.Text.Encoding.UTF8.GetBytes(s);
	}

	public static string FromBytesArray(this byte[] bytes)
	{
		return System.Text.Encoding.UTF8.GetString(bytes);
	}

	/// <summary>The path or URL with one '/' at its end.</summary>
	public static string AddSlashIfNeed(this string s)
	{
		return s.EndsWith("/") ? s : s + "/";
	}
}
