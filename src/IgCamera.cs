/*
 * Drives a single scene camera from a list of IgCameraThread scripts, then applies bounds, zoom
 * limits and near-object fading each frame. LateUpdate spawns idle-task threads when nothing else
 * is busy, runs ProcessCamera to step the threads and adjust the shared `state`, and then fades
 * colliders in the "fade" layer that come near the camera. Three weakly held slots mark special
 * threads: an exclusive thread pauses the ordinary ones, and the all-time and tap threads survive
 * StopThreads. Touch and scroll input from IgInput is forwarded to every thread, including paused
 * ones.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class IgCamera : IgSingletonMonoBehaviour<IgCamera> {
	/// <summary>
	/// Spring stiffness for pulling an out-of-bounds target back toward the bounds in
	/// ProcessCamera.
	/// </summary>
	const float overBoundSpring = 100f;
	const float overBoundDamper = 10f;

	[Serializable]
	public class CommonParams {
		public float userZoom						= 0.6f;
		public float farDistance							= 40f;
		public float farFOV							= 20f;
		public float farPitch						= 60f;
		public float nearDistance						= 10f;
		public float nearFOV							= 30f;
		public float nearPitch						= 30f;
		public float yaw							= 150f;
		public float yawLimit							= 30f;
		public float overBounds						= 3f;
		public float heightPrediction					= 5f;
		public float minHeight						= 5f;
		public float zoomLimitSpeed					= 0.5f;
		public float fadeDistance						= 5f;
		public float fadeTime							= 1f;
	};

	[Serializable]
	public class MotionParams {
		public float time = 0.5f;
		public AnimationCurve moveFn = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
		public AnimationCurve zoomFn = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
		public AnimationCurve pitchFn = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
		public AnimationCurve yawFn = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
	};

	[Serializable]
	public class FocusParams {
		public float marginLeft = 5f;
		public float marginRight = 5f;
		public float marginTop = 70f;
		public float marginBottom = 5f;

		/// <summary>
		/// Screen-space focus rectangle in pixels, inset by the margins; for a 1024x768 camera with
		/// the defaults it spans (5,5) to (1019,698).
		/// </summary>
		public Rect area {
			get {
				return Rect.MinMaxRect(
					marginLeft,
					marginBottom,
					getCamera.pixelWidth-marginRight,
					getCamera.pixelHeight-marginTop);
			}
		}
	};

	[Serializable]
	public class UserControlParams {
		public float moveSpeed				= 0.3f;
		public float keyMoveSpeed				= 10f;
		public float zoomSpeed				= 10f;
		public float panMaxSpeedFactor			= 100f;
		public float speedMoveDecelerate		= 30f;
		public float speedMovePeriod			= 0.5f;
		public float screenBorder				= 4f;
		public float screenBorderSpeed			= 10f;
	};

	/// <summary>
	/// One slot of the fade table; a null `obj` marks the slot as free, and `time` runs from 0 up
	/// to `common.fadeTime`.
	/// </summary>
	struct FadeObject {
		public GameObject						obj;
		public float							time;
		public int								frame;
		public Material							oldMaterial;
		public Material							replacedMaterial;
		public bool								permanentFade;
	};

	/// <summary>
	/// Saved camera pose; `shift` is reset to zero at the start of every ProcessCamera call.
	/// </summary>
	[SaveGameSerialize]
	public struct State {
		public Vector3							target;
		public float							zoom;
		public float							yaw;
		public float							pitch;
		public float							zoomLimit;
		public Vector3							shift;
	};



	public CommonParams common;
	public MotionParams motion;
	public FocusParams focus;
	public UserControlParams userControl;
	public Shader fadeShader;
	public bool debugDraw;
	public bool dragMode;
	public Vector3? constantTarget;
	private bool drawGUI;


	[HideInInspector] public State state;
	[HideInInspector] public IgConvexPolygon bounds;
	[HideInInspector] public IgHeightMap heightMap;
	[HideInInspector] private AnimationCurve heightToZoom;
	

	public bool outsideBounds { get; private set; }


	/// <summary>
	/// Threads are stepped in list order each frame and removed once they report Finished.
	/// </summary>
	private LinkedList<IgCameraThread> threads		= new LinkedList<IgCameraThread>();
	/// <summary>
	/// The special slots hold weak references, so a slot reads as empty once it is reset to null or
	/// its thread has been collected after leaving `threads`.
	/// </summary>
	private WeakReference allTimeThread				= new WeakReference(null);
	private List<IgCameraTask> idleTasks			= new List<IgCameraTask>();
	private WeakReference exclusiveThread			= new WeakReference(null);
	private WeakReference tapThread					= new WeakReference(null);
	private int fadeLayer;
	/// <summary>
	/// There are 128 fixed slots; when all are in use, further objects are not faded.
	/// </summary>
	private FadeObject[] fadeObjects				= new FadeObject[128];
	private Vector2 overBoundSpeed					= Vector3.zero;


	public IgCameraThread AddThread(params IgCameraTask[] tasks) {
		return AddThreadImpl(tasks);
	}

	/// <summary>
	/// Only one all-time thread exists at a time, and it keeps running through StopThreads and
	/// while an exclusive thread is active.
	/// </summary>
	public IgCameraThread AddAllTimeThread(IgCameraTask task) {
		RemoveAllTimeThread();
		IgCameraThread th = AddThread(task);
		allTimeThread = new WeakReference(th);
		return th;
	}

	public void RemoveAllTimeThread() {
		if (!allTimeThread.IsAlive)
			return;
		((IgCameraThread)allTimeThread.Target).Stop();
		allTimeThread = new WeakReference(null);
	}

	public void AddIdleTask(params IgCameraTask[] tasks) {
		foreach (IgCameraTask task in tasks)
			idleTasks.Add(task);
	}

	/// <summary>
	/// Removes a task template from the idle list; returns false if it was not there.
	/// </summary>
	public bool RemoveIdleThread(IgCameraTask ts) {
		return idleTasks.Remove(ts);
	}

	/// <summary>
	/// While this thread is alive and unfinished, ProcessCamera steps only it plus the all-time and
	/// tap threads; the others are skipped, not stopped.
	/// </summary>
	public IgCameraThread AddExclusiveThread(params IgCameraTask[] tasks) {
		if (exclusiveThread.IsAlive)
			((IgCameraThread)exclusiveThread.Target).Stop();
		IgCameraThread th = AddThreadImpl(tasks);
		exclusiveThread = new WeakReference(th);
		return th;
	}

	public IgCameraThread AddTapThread(params IgCameraTask[] tasks) {
		if (tapThread.IsAlive)
			((IgCameraThread)tapThread.Target).Stop();
		IgCameraThread th = AddThreadImpl(tasks);
		tapThread = new WeakReference(th);
		return th;
	}

	public void StopTapThread() {
		if (!tapThread.IsAlive)
			return;
		((IgCameraThread)tapThread.Target).Stop();
		tapThread = new WeakReference(null);
	}

	/// <summary>
	/// The new thread starts in its New state and is started on the next ProcessCamera pass.
	/// </summary>
	IgCameraThread AddThreadImpl(IgCameraTask[] tasks) {
		IgCameraThread th = new IgCameraThread();
		foreach (IgCameraTask task in tasks)
			th.Add(task);
		th.SetCamera(this);
		threads.AddLast(th);
		return th;
	}

	/// <summary>
	/// Stops every thread, including the exclusive one, except the all-time and tap threads, and
	/// returns the camera so calls can be chained.
	/// </summary>
	public IgCamera StopThreads() {
		foreach (IgCameraThread th in threads) {
			if (allTimeThread.IsAlive && (IgCameraThread)allTimeThread.Target == th)
				continue;
			if (tapThread.IsAlive && (IgCameraThread)tapThread.Target == th)
				continue;
			th.Stop();
		}
		return this;
	}

	/// <summary>
	/// Replaces whatever scripted motion is running with a new thread built from the given tasks.
	/// </summary>
	public static IgCameraThread Script(params IgCameraTask[] tasks) {
		instance.StopThreads();
		return instance.AddThread(tasks);
	}

	/// <summary>
	/// True when each thread is idle or is the all-time or tap thread, so an empty list also counts
	/// as idle.
	/// </summary>
	public bool IsIdle() {
		foreach (IgCameraThread th in threads) {
			if (th.IsIdle())
				continue;
			if (allTimeThread.IsAlive && (IgCameraThread)allTimeThread.Target == th)
				continue;
			if (tapThread.IsAlive && (IgCameraThread)tapThread.Target == th)
				continue;
			return false;
		}
		return true;
	}

	public void SetBounds(IgConvexPolygon bounds) {
		this.bounds = bounds;
	}

	public void SetHeightMap(IgHeightMap hghMap) {
		heightMap = hghMap;
	}

	/// <summary>
	/// Only target, pitch, yaw and zoom are blended; `zoomLimit` and `shift` keep their current
	/// values.
	/// </summary>
	void LerpState(State s1, State s2, float t) {
		state.target = Vector3.Lerp(s1.target, s2.target, t);
		state.pitch = Mathf.Lerp(s1.pitch, s2.pitch, t);
		state.yaw = Mathf.Lerp(s1.yaw, s2.yaw, t);
		state.zoom = Mathf.Lerp(s1.zoom, s2.zoom, t);
	}

	/// <summary>
	/// Input handlers are subscribed only in play mode, because the component also runs in the
	/// editor.
	/// </summary>
	public override bool Awake() {
		if (!base.Awake())
			return false;

		fadeLayer = LayerMask.NameToLayer("fade");

		IgCameraUtils.CalcHeightToZoom(common, out heightToZoom);

		ResetState();
		UpdateCamera();
		outsideBounds = false;

		if (Application.isPlaying) {
			IgInput.instance.onTouchStart += OnPanStart;
			IgInput.instance.onTouchMove += OnPanMove;
			IgInput.instance.onTouchEnd += OnPanEnd;
			IgInput.instance.onScroll += OnScroll;
		}

		return true;
	}

	public override void OnDestroy() {
		if (IgOnGUI.isInstantiated)
			IgOnGUI.i.Del(DrawGUI);
		base.OnDestroy();
	}

	public void ResetState() {
		state = IgCameraUtils.DefaultState(common);
	}

	/// <summary>
	/// The order matters: idle threads are spawned first, then the camera is moved, and fading uses
	/// the camera's updated position.
	/// </summary>
	void LateUpdate () {
		if (idleTasks.Count > 0 && IsIdle())
			UpdateIdleThread();

		float dt = Time.deltaTime;
		ProcessCamera(dt, false);
		FadeNearObjects();

		if (drawGUI != debugDraw)
			IgOnGUI.i.Switch(ref drawGUI, DrawGUI);

		IgApp.i.SetupListener(camera.transform.position, camera.transform.rotation);
	}

	/// <summary>
	/// Templates are cloned so the same idle tasks can be run again each time the camera falls
	/// idle.
	/// </summary>
	void UpdateIdleThread() {
		List<IgCameraTask> tasks = new List<IgCameraTask>();

		for (int i=0; i<idleTasks.Count; i++)
			tasks.Add(idleTasks[i].Clone());

		AddThread(tasks.ToArray());
	}

	/// <summary>
	/// A New thread is started and executed in the same frame, and a thread that finishes during
	/// that frame is removed at once.
	/// </summary>
	void ProcessThread(IgCameraThread th, float dt) {
		if (th.state == IgCameraTask.State.New)
			th.Start();

		if (th.state == IgCameraTask.State.Executing)
			th.Execute(dt);

		if (th.state == IgCameraTask.State.Finished)
			threads.Remove(th);
	}

	/// <summary>
	/// With `toFinal` set, the bounds pushback and the zoom limit jump straight to their end values
	/// instead of easing toward them.
	/// </summary>
	public void ProcessCamera(float dt, bool toFinal) {
		state.shift = Vector3.zero;
		dragMode = false;

		// Each special slot is cleared here once its thread reports finished, so a finished
		// exclusive thread no longer pauses the others.
		IgCameraThread exclThread = null;
		if (exclusiveThread.IsAlive) {
			exclThread = (IgCameraThread)exclusiveThread.Target;
			if (exclThread.finished) {
				exclusiveThread = new WeakReference(null);
				exclThread = null;
			}
		}

		IgCameraThread atThread = null;
		if (allTimeThread.IsAlive) {
			atThread = (IgCameraThread)allTimeThread.Target;
			if (atThread.finished) {
				allTimeThread = new WeakReference(null);
				atThread = null;
			}
		}

		IgCameraThread tThread = null;
		if (tapThread.IsAlive) {
			tThread = (IgCameraThread)tapThread.Target;
			if (tThread.finished) {
				tapThread = new WeakReference(null);
				tThread = null;
			}
		}

		LinkedListNode<IgCameraThread> node = threads.First;
		while (node != null) {
			IgCameraThread th = node.Value;
			// The node advances before processing because ProcessThread can remove the current
			// thread from the list.
			node = node.Next;
			if (exclThread != null && exclThread != th && (atThread == null || atThread != th) && (tThread == null || tThread != th))
				continue;
			ProcessThread(th, dt);
		}

		Vector2 target = IgUtils.To2D(state.target);
		Vector2 newTarget = Vector3.zero;
		if (!constantTarget.HasValue) {
			// Damps the pushback speed by max(1 - dt*|speed|, 0), so fast motion decays fastest; a
			// speed of 10 at dt 0.05 is halved.
			overBoundSpeed *= Mathf.Max(1f - dt*overBoundSpeed.magnitude, 0f);

			outsideBounds = bounds != null && bounds.IsPointOutside(target, out newTarget);
			if (outsideBounds) {
				Vector2 d = target-newTarget;
				float dist = d.magnitude;
				d.Normalize();

				bool needUpdate = false;

				if (toFinal) {
					dist = 0f;
					needUpdate = true;
				}
				else if (dt > 0 && common.overBounds > 0 && !dragMode) {
					// The speed gains an inward pull proportional to the overshoot; with dist 1.5,
					// overBounds 3 and dt 0.02 it changes by 1 along -d.
					overBoundSpeed -= d*(dist/common.overBounds*dt*overBoundSpring);
					dist += Vector2.Dot(overBoundSpeed, d) * dt;
					needUpdate = true;
				}
				else if (dist > common.overBounds) {
					dist = common.overBounds;
					needUpdate = true;
				}

				if (needUpdate) {
					// The target never sits more than `common.overBounds` past the boundary point
					// returned by `bounds`.
					dist = Mathf.Clamp(dist, 0, common.overBounds);
					state.target = IgUtils.To3D(newTarget + d*dist);
				}
			}
		}
		else {
			state.target = constantTarget.Value;
			outsideBounds = false;
			overBoundSpeed = Vector3.zero;
		}

		float minHeight = IgCameraUtils.CalcMinHeight(common, state, heightMap);
		float zoomLimit = heightToZoom.Evaluate(minHeight);

		if (!toFinal) {
			float d = zoomLimit - state.zoomLimit;
			// The limit moves toward its goal by at most zoomLimitSpeed*dt per frame; from 0.2
			// toward 0.8 at speed 0.5 and dt 0.1 it becomes 0.25.
			state.zoomLimit += Mathf.Min(common.zoomLimitSpeed*dt, Mathf.Abs(d)) * Mathf.Sign(d);
		}
		else {
			state.zoomLimit = zoomLimit;
		}

		UpdateCamera();
	}

	/// <summary>
	/// Moves the point back inside the bounds horizontally and keeps its original height.
	/// </summary>
	public Vector3 ClampInBounds(Vector3 pt) {
		Vector2 newPt;
		if (bounds != null && bounds.IsPointOutside(IgUtils.To2D(pt), out newPt))
			pt = IgUtils.To3D(newPt, pt.y);
		return pt;
	}

	/// <summary>
	/// The state is clamped before it is applied, so every pose sent to the Camera has passed
	/// through ClampState.
	/// </summary>
	public void UpdateCamera() {
		IgCameraUtils.ClampState(ref state);
		IgCameraUtils.SetupCamera(camera, common, state);
	}

	/// <summary>
	/// Recurses through all children, even when this object has no renderer. An existing entry only
	/// has its frame and permanence refreshed, while a new one swaps in a copy of the material that
	/// uses `fadeShader`.
	/// </summary>
	public void AddObjectToFade(GameObject go, bool permanentFade) {
		if (go.renderer != null) {
			int frame = Time.frameCount;
			int fade = Array.FindIndex(fadeObjects, f => f.obj == go);
			if (fade != -1) {
				fadeObjects[fade].frame = frame;
				fadeObjects[fade].permanentFade = permanentFade;
			}
			else {
				fade = Array.FindIndex(fadeObjects, f => f.obj == null);
				if (fade != -1) {
					fadeObjects[fade].obj = go;
					fadeObjects[fade].oldMaterial = go.renderer.sharedMaterial;
					fadeObjects[fade].time = 0f;
					fadeObjects[fade].frame = frame;
					fadeObjects[fade].replacedMaterial = Instantiate(go.renderer.sharedMaterial) as Material;
					fadeObjects[fade].replacedMaterial.shader = fadeShader;
					fadeObjects[fade].permanentFade = permanentFade;
					go.renderer.sharedMaterial = fadeObjects[fade].replacedMaterial;
				}
			}
		}

		for (int i=0, n=go.transform.GetChildCount(); i<n; i++)
			AddObjectToFade(go.transform.GetChild(i).gameObject, permanentFade);
	}

	void FadeNearObjects() {
		int frame = Time.frameCount;
		float dt = Time.deltaTime;

		// Objects are re-requested every frame while inside `fadeDistance`; once they leave it,
		// their fade runs back out.
		Collider[] objs = Physics.OverlapSphere(camera.transform.position, common.fadeDistance);
		foreach (Collider obj in objs) {
			if (obj.gameObject.layer == fadeLayer)
				AddObjectToFade(obj.gameObject, false);
		}

		Color color = Color.white;

		for (int i=0; i<fadeObjects.Length; i++) {
			if (fadeObjects[i].obj == null)
				continue;

			// The fade levels are 0 for the original material, 1 for partly faded and 2 for fully
			// faded and hidden.
			int oldFadeLevel = 1;
			if (fadeObjects[i].time == 0f)
				oldFadeLevel = 0;
			else if (fadeObjects[i].time >= common.fadeTime)
				oldFadeLevel = 2;

			// Time grows while the object was requested this frame or is permanently faded, and
			// shrinks otherwise.
			if (fadeObjects[i].frame == frame || fadeObjects[i].permanentFade)
				fadeObjects[i].time += dt;
			else
				fadeObjects[i].time -= dt;
			fadeObjects[i].time = Mathf.Clamp(fadeObjects[i].time, 0, common.fadeTime);

			int newFadeLevel = 1;
			if (fadeObjects[i].time == 0f)
				newFadeLevel = 0;
			else if (fadeObjects[i].time >= common.fadeTime)
				newFadeLevel = 2;

			if (oldFadeLevel == 2 && newFadeLevel != 2)
				fadeObjects[i].obj.renderer.enabled = true;

			// On reaching level 0, the copied material is destroyed, the original is restored and
			// the slot is freed.
			if (oldFadeLevel != 0 && newFadeLevel == 0) {
				if (fadeObjects[i].replacedMaterial != null)
					DestroyImmediate(fadeObjects[i].replacedMaterial);
				fadeObjects[i].obj.renderer.sharedMaterial = fadeObjects[i].oldMaterial;
				fadeObjects[i].obj = null;
			}

			if (oldFadeLevel != 2 && newFadeLevel == 2)
				fadeObjects[i].obj.renderer.enabled = false;

			if (newFadeLevel == 1) {
				// Alpha falls linearly with time; with fadeTime 1 and time 0.25 it is 0.75.
				color.a = 1f - fadeObjects[i].time/common.fadeTime;
				fadeObjects[i].replacedMaterial.color = color;
			}
		}
	}

	/// <summary>
	/// Input is forwarded to every thread, including those paused by an exclusive thread.
	/// </summary>
	public void OnScroll(float amount) {
		foreach(IgCameraThread th in threads) {
			th.OnZoom(amount);
		}
	}

	public void OnPanStart(Vector2 point) {
		foreach(IgCameraThread th in threads) {
			th.OnPanStart(point);
		}
	}

	public void OnPanMove(Vector2 point) {
		foreach(IgCameraThread th in threads) {
			th.OnPanMove(point);
		}
	}

	public void OnPanEnd(Vector2 point) {
		foreach(IgCameraThread th in threads) {
			th.OnPanEnd(point);
		}
	}

	void DrawGUI() {
	}

	/// <summary>
	/// Falls back to Camera.main when no IgCamera instance exists; FocusParams.area relies on this.
	/// </summary>
	public static Camera getCamera {
		get {
			return isInstantiated ? i.camera : Camera.main;
		}
	}
};
