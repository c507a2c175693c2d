using System.Collections.Generic;

/// <summary>
/// Tasks run one after another: only the head of the queue runs. A unit (or the battle) is busy
/// while its queue is not empty.
/// </summary>
public class IgTaskQueue
{
	private readonly LinkedList<IgTask> tasks = new LinkedList<IgTask>();

	public bool IsEmpty { get { return tasks.Count == 0; } }

	public void AddTask(IgTask task)
	{
		if (task == null || tasks.Contains(task))
			return;
		tasks.AddLast(task);
	}

	/// <summary>
	/// The first queued task of type T (or derived from it), running or waiting; null if none.
	/// </summary>
	public T FindByType<T>() where T : IgTask
	{
		foreach (IgTask task in tasks)
		{
			T t = task as T;
			if (t != null)
				return t;
		}
		return null;
	}

	/// <summary>
	/// Runs the head task one step. A task that finishes leaves the queue, and the next one starts
	/// in the same update, so a chain of instant tasks runs through at once. A task of a unit whose
	/// object is gone is cancelled.
	/// </summary>
	public void Update(float dt)
	{
		while (tasks.Count > 0)
		{
			IgTask task = tasks.First.Value;

			IgAiTask aiTask = task as IgAiTask;
			if (aiTask != null && aiTask.unitLost)
			{
				aiTask.Cancel();
				tasks.Remove(task);
				continue;
			}

			if (task.state == IgTask.State.Invalid)
				task.Start();
			if (task.state == IgTask.State.Executing)
				task.Execute(dt);
			if (task.state != IgTask.State.Finished)
				return;

			tasks.Remove(task);
			// Time is spent by the task that finished; those that follow start with no time
			// passed.
			dt = 0f;
		}
	}
}
