using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Steps a coroutine by hand, one step per Process call, without a MonoBehaviour. A yielded
/// IEnumerator runs nested to its end before the outer coroutine goes on; any other yielded value
/// (null, a wait instruction) just ends the step.
/// </summary>
public class IgCoroutine
{
	readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();

	public IgCoroutine(IEnumerator routine)
	{
		if (routine != null)
			stack.Push(routine);
	}

	/// <summary>
	/// Runs one step; returns false once the coroutine has finished.
	/// </summary>
	public bool Process()
	{
		while (stack.Count > 0)
		{
			IEnumerator top = stack.Peek();
			if (!top.MoveNext())
			{
				stack.Pop();
				continue;
			}
			IEnumerator nested = top.Current as IEnumerator;
			if (nested != null)
			{
				stack.Push(nested);
				continue;
			}
			return true;
		}
		return false;
	}
}
