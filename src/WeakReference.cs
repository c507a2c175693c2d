/// <summary>
/// A weak reference to an object, made by an explicit cast from the object. It stays alive while
/// the object has not been collected and, for an engine object, not destroyed.
/// </summary>
public class WeakReference<T> where T : class
{
	readonly System.WeakReference reference;

	WeakReference(T target)
	{
		reference = new System.WeakReference(target);
	}

	public static explicit operator WeakReference<T>(T target)
	{
		return new WeakReference<T>(target);
	}

	public T Target
	{
		get { return reference.Target as T; }
	}

	public bool IsAlive
	{
		get
		{
			object target = reference.Target;
			if (target == null)
				return false;
			UnityEngine.Object engineObject = target as UnityEngine.Object;
			return (object)engineObject == null || engineObject != null;
		}
	}
}
