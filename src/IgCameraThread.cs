/*
 * Runs a queue of camera tasks one after another: OnExecute starts the head task, steps it, and
 * removes it once it has finished, finishing the thread when the queue empties. Zoom, pan, gizmo
 * and render callbacks reach only the head task, and the thread's camera is pushed to every queued
 * task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Serialization;

/// <summary>
/// Поток команд для камеры (объединяет любой набор команд камеры)
/// </summary>
public class IgCameraThread : IgCameraTask
{
	private LinkedList<IgCameraTask>	tasks	= new LinkedList<IgCameraTask>();

	public IgCameraThread()
	{
	}

	public IgCameraThread(params IgCameraTask[] tasks)
	{
		foreach (IgCameraTask task in tasks) {
			Add(task);
		}
	}

	public int Count { get { return tasks.Count; } }
	public bool IsEmpty { get { return tasks.Count == 0; } }
	public IgCameraTask CurrentTask { get { return tasks.Count > 0 ? tasks.First.Value : null; } }

	public IEnumerator GetEnumerator() { return tasks.GetEnumerator(); }

	public IgCameraThread Add(IgCameraTask task)
	{
		if (task == null) return this;
		// A null task is ignored; queueing the same instance twice throws.
		if (tasks.Contains(task)) throw new System.InvalidOperationException("task already in queue");
		tasks.AddLast(task);
		// Tasks get the camera the thread has now; a later SetCamera on the thread passes the new
		// one on.
		task.SetCamera(camera);
		return this;
	}
	
	// добавить вложенный поток
	public IgCameraThread AddThread(IgCameraTask tasks)
	{
		// The nested thread is handed to the camera, not queued here.
		return camera.AddThread(tasks);
	}

	public void Stop()
	{
		if (!IsEmpty) {
			// принудительно закончить выполняемую задачу (остальные выкинуть из очереди)
			CurrentTask.Finish();
			// The finished current task stays at the head and is removed by the next OnExecute.
			DropAfter(CurrentTask);
		}
	}
	private void DropAfter(IgCameraTask task)
	{
		if (!tasks.Contains(task)) throw new System.InvalidOperationException();
		// Finishes and removes tail tasks until the given task is last; throws if it is not
		// queued.
		while (tasks.Last.Value != task) {
			tasks.Last.Value.Finish();
			tasks.RemoveLast();
		}
	}
	public T FindByType<T>() where T : IgTask
	{
		foreach (var task in tasks) {
			// Cast through object because T is constrained to IgTask rather than IgCameraTask.
			if ((object)task is T) return (object)task as T;
		}
		return null;
	}
	public override bool IsIdle()
	{
		foreach (var task in tasks) {
			if (!task.IsIdle()) return false;
		}
		return true;
	}

	public override void SetCamera(IgCamera c)
	{
		base.SetCamera(c);
		foreach (var task in tasks) task.SetCamera(c);
	}

	public override void OnExecute(float dt)
	{
		if (tasks.Count > 0) {
			IgCameraTask task = tasks.First.Value;
			// A new head task is started and stepped in the same call, so its first frame is not
			// lost.
			if (task.state == State.Invalid) task.Start();
			if (task.state == State.Executing) task.Execute(dt);
			if (task.state == State.Finished) {
				tasks.RemoveFirst();
				if (IsEmpty) Finish();
			}
		}
	}

	public override void OnZoom(float amount)
	{
		if (!IsEmpty) tasks.First.Value.OnZoom(amount);
	}
	public override void OnPanStart(Vector2 point)
	{
		if (!IsEmpty) tasks.First.Value.OnPanStart(point);
	}
	public override void OnPanMove(Vector2 point)
	{
		if (!IsEmpty) tasks.First.Value.OnPanMove(point);
	}
	public override void OnPanEnd(Vector2 point)
	{
		if (!IsEmpty) tasks.First.Value.OnPanEnd(point);
	}

	public override void OnDrawGizmos()
	{
		if (!IsEmpty) tasks.First.Value.OnDrawGizmos();
	}

	public override void OnRender()
	{
		if (!IsEmpty) tasks.First.Value.OnRender();
	}
}
