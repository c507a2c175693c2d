/*
 * Camera shake task. OnStart builds three random oscillation curves, one per camera axis, each as
 * long as the ampModulation curve, and can trigger device vibration. OnExecute samples the curves
 * each frame and adds the offset, turned into world space, to the camera shift until the duration
 * has passed.
 */
using UnityEngine;

public class IgCameraExplosion : IgCameraTask 
{
  [System.Serializable]
  public class Desc
  {
    public AnimationCurve ampModulation = AnimationCurve.EaseInOut(0, 1, 1, 0);
    public float ampScaleMin = 0.1f;
    public float ampScaleMax = 0.15f;
    public float freqMin = 10;
    public float freqMax = 20;
    public bool vibration = true;
  }
  public Desc desc;
  
  public IgCameraExplosion(Desc desc)
  {
    this.desc = desc;
  }

  AnimationCurve xCurve, yCurve, zCurve;
  float duration = 0;
  float time = 0;

  public override void OnStart()
  {
    // The duration is the time of ampModulation's last key, so the curve needs at least one key.
    var key = desc.ampModulation.keys[desc.ampModulation.length - 1];
    duration = key.time;

    xCurve = GenerateCurve(duration);
    yCurve = GenerateCurve(duration);
    zCurve = GenerateCurve(duration);

    time = 0;

    if (desc.vibration)
    {
      IgApp.Vibrate();
    }
  }

  public override void OnExecute(float dt)
  {
    time += dt;

    var m = camera.camera.transform.localToWorldMatrix;
    // x is sampled along Vector3.left, so positive curve values move the camera left in camera
    // space.
    var v = Vector3.left * xCurve.Evaluate(time) + Vector3.up * yCurve.Evaluate(time) + Vector3.forward * zCurve.Evaluate(time);
    // The cast to Vector4 gives w = 0, so the matrix applies the camera's rotation and scale but
    // not its position.
    camera.state.shift += (Vector3) (m * (Vector4) v);

    if (time >= duration)
      Finish();
  }

  AnimationCurve GenerateCurve(float duration)
  {
    
    var maxStep = 1 / desc.freqMax;
    var minStep = 1 / desc.freqMin;

    var curve = new AnimationCurve();
    
    curve.AddKey(0, 0);
    var sgn = (Random.value > 0.5f) ? +1 : -1;
    
    // Keys alternate in sign at random gaps between 1/freqMax and 1/freqMin; with the defaults 20
    // and 10 that is 0.05 to 0.1 s. Because the test adds minStep before the step, every random
    // key lands before duration.
    for (var step = 0f; step + minStep < duration; )
    {
      step += Random.Range(maxStep, minStep);
      
      // Amplitude is scaled by the modulation at the key's fraction of the duration, so with the
      // default curve the shake fades from full strength to 0.
      var mf = desc.ampModulation.Evaluate(step / duration);
      var amp = Random.Range(desc.ampScaleMin, desc.ampScaleMax) * mf;
      
      curve.AddKey(step, amp * sgn);
      
      sgn = -sgn;
    }
    
    curve.AddKey(duration, 0);

    
    for (var i = 0; i < curve.length; ++i)
    {
      curve.SmoothTangents(i, 0.5f);
    }

    return curve;
  }
}
