using System;

/// <summary>
/// Running coroutine is a state giving method for checking
/// if coroutine is already in progress.
/// </summary>
public class IgRunningCoroutine
{
	/// <summary>
	/// A single flag, not a counter; nested locks release it on the first Dispose.
	/// </summary>
	protected bool running;

	public IgRunningCoroutine()
	{
	}

	/// <summary>
	/// Meant for a using block so the flag clears even when the body exits early.
	/// </summary>
	public LockState Lock()
	{
		return new LockState(this);
	}

	public CoroutineReturn Wait()
	{
		return new WaitState(this);
	}

	public static implicit operator bool(IgRunningCoroutine v)
	{
		return v.running;
	}

	public class LockState : IDisposable
	{
		IgRunningCoroutine state;

		public LockState(IgRunningCoroutine state)
		{
			this.state = state;

			state.running = true;
		}

		public void Dispose()
		{
			state.running = false;
		}
	}

	class WaitState : CoroutineReturn
	{
		IgRunningCoroutine state;

		public WaitState(IgRunningCoroutine state)
		{
			this.state = state;
		}

		/// <summary>
		/// The setter ignores writes, so finished only follows the running flag.
		/// </summary>
		public override bool finished
		{
			get { return !state.running; }
			set { }
		}
	}
}
