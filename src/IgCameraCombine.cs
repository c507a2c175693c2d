using UnityEngine;
using System.Collections;
using System.Collections.Generic;


/// <summary>
/// A composite camera task that runs its child tasks side by side and forwards every callback to
/// each of them. It finishes when all of its children are done, or when any one is done, depending
/// on the chosen condition. Camera assignment, start and finish are also passed down to every
/// child.
/// </summary>
public class IgCameraCombine : IgCameraTask {
	public enum FinishCondition { FINISH_ANY, FINISH_ALL };

	public readonly FinishCondition finishCondition;
	private LinkedList<IgCameraTask> tasks = new LinkedList<IgCameraTask>();


	/// <summary>
	/// The default is to wait for all children.
	/// </summary>
	public IgCameraCombine() {
		finishCondition = FinishCondition.FINISH_ALL;
	}

	public IgCameraCombine(FinishCondition fc) {
		finishCondition = fc;
	}

	public IEnumerator GetEnumerator() {
		return tasks.GetEnumerator();
	}

	public IgCameraCombine Add(IgCameraTask t) {
		tasks.AddLast(t);
		return this;
	}

	/// <summary>
	/// With no children this returns true.
	/// </summary>
	public override bool IsIdle() {
		foreach (IgCameraTask task in tasks) {
			if (!task.IsIdle())
				return false;
		}
		return true;
	}

	public override void SetCamera(IgCamera c) {
		foreach (IgCameraTask task in tasks)
			task.SetCamera(c);
	}

	public override void OnStart() {
		foreach(IgCameraTask task in tasks) {
			task.Start();
		}
	}

	/// <summary>
	/// Every child is executed each frame, even after some have finished. With no children,
	/// FINISH_ALL finishes on its first step, while FINISH_ANY never finishes.
	/// </summary>
	public override void OnExecute(float dt) {
		bool finish = true;

		switch (finishCondition) {
		case FinishCondition.FINISH_ALL:
			finish = true;
			foreach(IgCameraTask task in tasks) {
				task.Execute(dt);
				if (task.state == State.New || task.state == State.Executing)
					finish = false;
			}
			break;
		case FinishCondition.FINISH_ANY:
			finish = false;
			foreach(IgCameraTask task in tasks) {
				task.Execute(dt);
				if (task.state != State.New && task.state != State.Executing)
					finish = true;
			}
			break;
		}

		if (finish)
			Finish();
	}

	/// <summary>
	/// Finishes every child, including those still running when FINISH_ANY ended the group early.
	/// </summary>
	public override void OnFinish() {
		foreach(IgCameraTask task in tasks) {
			task.Finish();
		}
	}

	public override void OnZoom(float amount) {
		foreach(IgCameraTask task in tasks) {
			task.OnZoom(amount);
		}
	}

	public override void OnPanStart(Vector2 point) {
		foreach(IgCameraTask task in tasks) {
			task.OnPanStart(point);
		}
	}

	public override void OnPanMove(Vector2 point) {
		foreach(IgCameraTask task in tasks) {
			task.OnPanMove(point);
		}
	}

	public override void OnPanEnd(Vector2 point) {
		foreach(IgCameraTask task in tasks) {
			task.OnPanEnd(point);
		}
	}

	public override void OnNewState(State newState) {
		foreach(IgCameraTask task in tasks) {
			task.OnNewState(newState);
		}
	}

	public override void OnDrawGizmos() {
		foreach(IgCameraTask task in tasks) {
			task.OnDrawGizmos();
		}
	}

	public override void OnRender() {
		foreach(IgCameraTask task in tasks) {
			task.OnRender();
		}
	}
};
