/// <summary>
/// A step of work run by an IgTaskQueue over several frames. A task starts (Invalid to Executing)
/// on its first run, is executed once per queue update while Executing, and leaves the queue once
/// Finished. A task dropped before it finished is cancelled (OnCancel) instead of finished.
/// </summary>
public class IgTask
{
	public enum State { Invalid, Executing, Finished }

	private State _state = State.Invalid;

	public State state { get { return _state; } protected set { _state = value; } }

	public void Start()
	{
		if (_state == State.Invalid)
			ChangeState(State.Executing);
	}

	public void Execute(float dt)
	{
		if (_state == State.Executing)
			OnExecute(dt);
	}

	/// <summary>
	/// Drops the task without finishing it: OnCancel runs in place of OnFinish.
	/// </summary>
	public void Cancel()
	{
		if (_state == State.Finished)
			return;
		_state = State.Finished;
		OnCancel();
	}

	/// <summary>
	/// OnStart and OnFinish run after the switch, so they already see the new state.
	/// </summary>
	protected void ChangeState(State newState)
	{
		if (newState == _state)
			return;
		_state = newState;
		switch (newState)
		{
			case State.Executing:
				OnStart();
				break;
			case State.Finished:
				OnFinish();
				break;
		}
	}

	public virtual void OnStart() { }
	public virtual void OnExecute(float dt) { }
	public virtual void OnFinish() { }
	public virtual void OnCancel() { }
	public virtual void OnDrawGizmos() { }
}
