using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Debug log and named timers for measuring loading steps (IgDebug.Timer("mission").Checkpoint("Awake")).
/// </summary>
public static class IgDebug
{
	static readonly Dictionary<string, IgDebugTimer> timers = new Dictionary<string, IgDebugTimer>();

	public static void Log(string format, params object[] args)
	{
		UnityEngine.Debug.Log(string.Format(format, args));
	}

	/// <summary>
	/// The timer of that name, started on first use.
	/// </summary>
	public static IgDebugTimer Timer(string name)
	{
		IgDebugTimer timer;
		if (!timers.TryGetValue(name, out timer))
		{
			timer = new IgDebugTimer(name);
			timers.Add(name, timer);
		}
		return timer;
	}
}

/// <summary>
/// Logs the time passed since it was started or reset, and since the previous checkpoint.
/// </summary>
public class IgDebugTimer
{
	readonly string name;
	readonly Stopwatch watch = Stopwatch.StartNew();
	double lastCheckpoint;

	public IgDebugTimer(string name)
	{
		this.name = name;
	}

	public void Reset(string label)
	{
		watch.Reset();
		watch.Start();
		lastCheckpoint = 0;
		UnityEngine.Debug.Log(string.Format("[{0}] {1}: start", name, label));
	}

	public void Checkpoint(string label)
	{
		double now = watch.Elapsed.TotalSeconds;
		UnityEngine.Debug.Log(string.Format("[{0}] {1}: {2:F3} s (+{3:F3} s)", name, label, now, now - lastCheckpoint));
		lastCheckpoint = now;
	}
}
