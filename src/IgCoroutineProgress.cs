/*
 * Adapts three kinds of work to IgProgress: a stepped coroutine, a real-time wait, and a sequence
 * of operations. Polling isDone drives the work. Each query steps the coroutine once, and the
 * sequence creates its next operation only after the current one has finished.
 */
using UnityEngine;
using System;
using System.Collections;

public class IgCoroutineProgress : IgProgress
{
	IgCoroutine operation;

	public IgCoroutineProgress(IEnumerator operation)
	{
		this.operation = new IgCoroutine(operation);
	}

	public float progress
	{
		get { return (operation != null) ? 0 : 1; }
	}

	public bool isDone
	{
		get
		{
			if (operation != null)
			{
				// Process returns false once the coroutine has ended. Dropping it makes progress
				// read 1 and stops further steps.
				if (!operation.Process())
					operation = null;
			}
			return (operation == null);
		}
	}
}

public class IgProgressCombine : IgProgress
{
	Func<IgProgress>[] operations;

	IgProgress current;
	int id;

	public IgProgressCombine(params Func<IgProgress>[] operations)
	{
		id = 0;
		current = null;

		this.operations = operations;
	}

	public float progress
	{
		get
		{
			if (operations.Length == 0)
				return 1.0f;

			if (id == 0)
				return 0.0f;

			// id counts the operations already started. With 4 operations, id 2 and the second one
			// at 0.5, progress is (1 + 0.5) / 4 = 0.375.
			float p = id - 1;
			if (current != null)
				p += (current.isDone) ? 1.0f : current.progress;

			return p / operations.Length;
		}
	}

	public bool isDone
	{
		get
		{
			if (current != null && !current.isDone)
				return false;

			current = null;

			while (id < operations.Length)
			{
				Func<IgProgress> createProgress = operations[id];
				id++;

				if (createProgress == null)
					continue;

				current = createProgress();
				if (current != null && !current.isDone)
					return false;

				current = null;
			}

			return true;
		}
	}
}

public class IgWaitProgress : IgProgress
{
	float startTime;
	float duration;

	public IgWaitProgress(float duration)
	{
		this.duration = duration;
		startTime = Time.realtimeSinceStartup;
	}

	public float progress
	{
		get { return Mathf.Clamp01((Time.realtimeSinceStartup - startTime) / duration); }
	}

	public bool isDone
	{
		get { return Time.realtimeSinceStartup >= startTime + duration; }
	}
}
