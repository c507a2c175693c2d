/*
 * Camera task that moves the camera from its state at start to a given end state, easing each
 * parameter with its own curve from camera.motion. OnStart records the starting state and falls
 * back to camera.motion.time when no duration was given. Unless a subclass has preset the affected
 * mask, OnStart flags only the parameters that differ. OnExecute advances time, interpolates the
 * flagged parameters, and finishes once the time factor reaches 1.
 */
using UnityEngine;

public class IgCameraChangeState : IgCameraTask 
{
  protected IgCamera.State endState;  
  /// <summary>
  /// -1 means that camera.motion.time is used, read when the task starts.
  /// </summary>
  protected float duration = -1;
  protected IgCameraChangeState.Param affected;

  private IgCamera.State bgnState;
  private float time;

  public IgCameraChangeState()
  {
  }

  public IgCameraChangeState(IgCamera.State state)
  {
    endState = state;
  }

  public IgCameraChangeState(IgCamera.State state, float duration)
  {
    endState = state;
    this.duration = duration;
  }

  protected enum Param
  {
    TARGET  = 1,
    ZOOM    = 1 << 1,
    PITCH   = 1 << 2,
    YAW     = 1 << 3
  }    

  public override void OnStart()
  {
    bgnState = camera.state;
    
    if (duration < 0)
      duration = camera.motion.time;

    if (affected == 0)
    {
      // Target counts as changed only beyond 0.01 world units, since the squared length is
      // compared with 0.0001.
      if ((bgnState.target - endState.target).sqrMagnitude > 0.0001f)
        affected |= Param.TARGET;

      if (!IgMath.CompareFloats(bgnState.zoom, endState.zoom))
        affected |= Param.ZOOM;

      if (!IgMath.CompareFloats(bgnState.pitch, endState.pitch))
        affected |= Param.PITCH;

      if (!IgMath.CompareFloats(bgnState.yaw, endState.yaw))
        affected |= Param.YAW;
    }        
  }

  public override void OnExecute(float dt)
  {
    time += dt;
    var factor = IgCameraTask.TimeFactor(time, duration);

    if ((affected & Param.TARGET) != 0)
      camera.state.target = Vector3.Lerp(bgnState.target, endState.target, camera.motion.moveFn.Evaluate(factor));
    
    if ((affected & Param.ZOOM) != 0)
      camera.state.zoom = Mathf.Lerp(bgnState.zoom, endState.zoom, camera.motion.zoomFn.Evaluate(factor));
    
    if ((affected & Param.PITCH) != 0)
      camera.state.pitch = Mathf.Lerp(bgnState.pitch, endState.pitch, camera.motion.pitchFn.Evaluate(factor));
    
    if ((affected & Param.YAW) != 0)
      camera.state.yaw = Mathf.Lerp(bgnState.yaw, endState.yaw, camera.motion.yawFn.Evaluate(factor));

    if (factor >= 1)
      Finish();
  }
}
