/*
 * Lets a legacy Animation drive camera parameters through this component's public fields. Activate
 * plays the animation, records the fields' starting values and puts an Agent task on an IgCamera
 * thread. Each LateUpdate marks which fields the animation has moved away from those records, and
 * the Agent writes only those into the camera state. Deactivate starts a fade in which LateUpdate
 * lowers t from 1 to 0, weakening the Agent's hold; at 0, DeactivateImpl stops the thread. Update
 * calls Activate or Deactivate to follow whether the animation is playing.
 */
using UnityEngine;

/// <summary>
/// Drives the camera from animated fields on this component. While t fades from 1 to 0 on
/// deactivation, the animated values' hold on the camera fades out before the camera thread is
/// stopped.
/// </summary>
public class IgCameraAnimator : MonoBehaviour 
{
  public Vector3 target;
  public float zoom;
  public float yaw;
  public float pitch;
  public Vector3 shift;
  public Vector3 localShift;
  public Vector2 scrnShift;

  /// <summary>
  /// Baseline copies taken by Remember; a public field counts as animated only while it differs
  /// from its copy.
  /// </summary>
  private Vector3 _target;
  private float _zoom;
  private float _yaw;
  private float _pitch;
  private Vector2 _scrnShift;

  /// <summary>
  /// Chooses AddAllTimeThread over AddThread, and on teardown also makes DeactivateImpl call
  /// RemoveAllTimeThread.
  /// </summary>
  public bool allTimeMode = false;
  public bool autoActivate = false;

  [HideInInspector]
  public float t = 1;

  /// <summary>
  /// Bit flags for fields the animation has moved. They are rebuilt only while the animation plays,
  /// so during a fade the last mask stays in force.
  /// </summary>
  private enum Changes
  {
    TARGET        = 1,
    ZOOM          = 1 << 2,
    YAW           = 1 << 3,
    PITCH         = 1 << 4,
    SCREEN_SHIFT  = 1 << 5
  }

  private Changes changes = 0;
  private IgCameraThread thread;
  private bool activated = false;
  private bool needDeactivate = false;

  private class Agent : IgCameraTask
  {
    IgCameraAnimator host;
    Vector3 targetAtStart;

    public Agent(IgCameraAnimator host)
    {
      this.host = host;
    }

    public override void OnExecute(float dt)
    {
      // On deactivation t falls toward 0: the absolute overrides blend from the camera's own state by
      // t, and the shifts are scaled down to nothing.
      var multiplier = host.t;

      if ((host.changes & Changes.TARGET) != 0)
        camera.state.target = Vector3.Lerp(camera.state.target, host.target, multiplier);

      // For example, a camera zoom of 0.2, an animated zoom of 0.6 and t = 0.5 give 0.4.
      if ((host.changes & Changes.ZOOM) != 0)
        camera.state.zoom = Mathf.Lerp(camera.state.zoom, host.zoom, multiplier);

      if ((host.changes & Changes.YAW) != 0)
        camera.state.yaw = Mathf.Lerp(camera.state.yaw, host.yaw, multiplier);

      if ((host.changes & Changes.PITCH) != 0)
        camera.state.pitch = Mathf.Lerp(camera.state.pitch, host.pitch, multiplier);

      if ((host.changes & Changes.SCREEN_SHIFT) != 0)
      {
        // Adds the ground offset that makes targetAtStart appear at the screen centre moved by
        // scrnShift pixels; unlike the other terms, this one is not scaled by t.
        var screen_xy = camera.camera.pixelRect.center + host.scrnShift;
        camera.state.target += IgCameraUtils.ScrnWorldMatch(camera.camera, screen_xy, targetAtStart);
      }

      // Shifts are added after being scaled by t; at t = 0.5 a shift of (2,0,0) adds (1,0,0).
      // localShift is turned from camera space into world space first.
      camera.state.shift += host.shift * multiplier;
      if (host.localShift != Vector3.zero)
        camera.state.shift += camera.camera.transform.TransformDirection(host.localShift) * multiplier;
    }

    public override void OnStart()
    {
      // Taken once per task start as the fixed world point for the screen-shift match.
      targetAtStart = camera.state.target;
    }

    public override IgCameraTask Clone()
    {
      return new Agent(host);
    }
  }

  public void Activate()
  {
    // A call while already running does nothing, but a call during the fade-out cancels the fade
    // and restarts the animation.
    if (activated  && !needDeactivate)
      return;

    activated = true;
    needDeactivate = false;
    t = 1;
    animation.Stop();
    animation.Play();

    // The baseline is refreshed on every activation, so changes are measured from the field values
    // at this moment.
    Remember();

    // The previous thread is stopped before a new one replaces it.
    if (thread != null)
      thread.Stop();

    if (allTimeMode)
      thread = IgCamera.instance.AddAllTimeThread(new Agent(this));
    else
      thread = IgCamera.instance.AddThread(new Agent(this));
  }

  public void Deactivate()
  {
    // Only marks the fade; the thread keeps running until LateUpdate brings t to 0.
    if (!activated || needDeactivate)
      return;

    needDeactivate = true;
    t = 1;
  }

  private void DeactivateImpl()
  {
    if (thread != null)
      thread.Stop();

    if (allTimeMode)
      IgCamera.instance.RemoveAllTimeThread();

    thread = null;
    activated = false;
    needDeactivate = false;
    t = 1;
    animation.Stop();
    Remember();
  }

  private void Awake()
  {
    shift = Vector3.zero;
    localShift = Vector3.zero;
  }

  void Start() 
  {
    if (autoActivate)
      Activate();
  }

  void Update() 
  {
    if (!activated)
      return;

    // A playing animation with no thread gets one again, and an animation that has stopped while a
    // thread exists begins the fade.
    if (animation.isPlaying)
    {
      if (thread == null)
        Activate();
    }
    else
    {
      if (thread != null)
        Deactivate();
    }
  }

  void LateUpdate() 
  {
    if (!activated)
      return;

    // Checked before the decrement, so teardown happens on the LateUpdate after t has been clamped
    // to 0.
    if (Mathf.Approximately(t, 0))
    {
      DeactivateImpl();
      return;
    }

    if (needDeactivate)
      t -= IgUtils.RealTimeStep();

    if (t < 0)
      t = 0;

    if (animation.isPlaying)
    {
      changes = 0;
      if (!IgMath.CompareVectors(target, _target))
        changes |= Changes.TARGET;

      if (!IgMath.CompareFloats(zoom, _zoom))
        changes |= Changes.ZOOM;

      if (!IgMath.CompareFloats(pitch, _pitch))
        changes |= Changes.PITCH;

      if (!IgMath.CompareFloats(yaw, _yaw))
        changes |= Changes.YAW;

      // Screen shift gets an explicit tolerance of 0.1, in pixels, since scrnShift is added to a
      // pixel position.
      if (!IgMath.CompareVectors(scrnShift, _scrnShift, 0.1f))
        changes |= Changes.SCREEN_SHIFT;
    }

    
  }

  void Remember()
  {
    _target = target;
    _zoom = zoom;
    _pitch = pitch;
    _yaw = yaw;
    _scrnShift = scrnShift;
  }
}
