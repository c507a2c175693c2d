/*
 * Base camera task, a state machine driven as a coroutine step: Start moves New to Executing,
 * Execute forwards frames to OnExecute only while Executing, and Finish moves New or Executing to
 * Finished. ChangeState calls OnNewState before the change and OnStart or OnFinish after it, so
 * subclasses override those hooks.
 */
using UnityEngine;

/// <summary>
/// Абстрактный класс задания для камеры.
/// </summary>
public class IgCameraTask : CoroutineReturn
{
	public virtual IgCameraTask Clone()
	{
		// Only state and camera are copied.
		return new IgCameraTask { state = this.state, camera = this.camera };
	}


	/// <summary>
	/// New and Invalid are the same value, so a freshly built task counts as not started.
	/// </summary>
	public enum State { Invalid, New = Invalid, Executing, Finished }

	public IgCameraTask() { _state = State.Invalid; }

	private IgCamera _camera;
	public IgCamera camera { get { return _camera; } protected set { _camera = value; } }

	/// <summary>
	/// Assigning any value, even false, calls Finish.
	/// </summary>
	public override bool finished { get { return state == State.Finished; } set { Finish(); } }


	public virtual void SetCamera(IgCamera c) { _camera = c; }
	public void Start() { if (state == State.Invalid) ChangeState(State.Executing); }
	/// <summary>
	/// Returns true when this step changed the state, for example when OnExecute called Finish.
	/// </summary>
	public bool Execute(float dt) { State oldState = state; if (_state == State.Executing) OnExecute(dt); return oldState != state; }
	public void Finish() { if (_state == State.Executing || _state == State.Invalid) ChangeState(State.Finished); }

	private State _state;
	public State state { get { return _state; } protected set { _state = value; } }
	protected void ChangeState(State newState)
	{
		if (newState != _state) {
			OnNewState(newState);
			_state = newState;
			switch (newState) {
			case State.Executing:
				OnStart();
				break;
			case State.Finished:
				OnFinish();
				break;
			}
		}
	}

	public virtual bool IsIdle() { return false; }

	// обработчики событий

	public virtual void OnStart() { }
	public virtual void OnExecute(float dt) { }
	public virtual void OnFinish() { }
	public virtual void OnCancel() { }
	public virtual void OnNewState(State newState) { }
	public virtual void OnDrawGizmos() { }
	public virtual void OnRender() { }

	public virtual void OnZoom(float amount) { }
	public virtual void OnPanStart(Vector2 point) { }
	public virtual void OnPanMove(Vector2 point) { }
	public virtual void OnPanEnd(Vector2 point) { }

	/// <summary>
	/// time 0.5 with duration 2 gives 0.25, time 3 gives 1, and duration 0 gives 1.
	/// </summary>
	protected static float TimeFactor(float time, float duration)
	{ return duration > 0 ? Mathf.Clamp01(time / duration) : 1.0f; }


	// операторы

	public static IgCameraCombine operator &(IgCameraTask x, IgCameraTask y)
	{
		// An existing FINISH_ALL combine on the left is extended, so a & b & c builds one group of
		// three rather than nested groups.
		return x is IgCameraCombine && (x as IgCameraCombine).finishCondition == IgCameraCombine.FinishCondition.FINISH_ALL ?
			(x as IgCameraCombine).Add(y) :
			new IgCameraCombine(IgCameraCombine.FinishCondition.FINISH_ALL).Add(x).Add(y);
	}

	public static IgCameraCombine operator |(IgCameraTask x, IgCameraTask y)
	{
		return x is IgCameraCombine && (x as IgCameraCombine).finishCondition == IgCameraCombine.FinishCondition.FINISH_ANY ?
			(x as IgCameraCombine).Add(y) :
			new IgCameraCombine(IgCameraCombine.FinishCondition.FINISH_ANY).Add(x).Add(y);
	}
}
