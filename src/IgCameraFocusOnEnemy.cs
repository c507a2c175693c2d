/*
 * Camera task that computes a framing with both an ally unit and an enemy unit inside the focus
 * area, then eases the camera there. OnStart tries the framing on the live camera: it resets zoom
 * to the user zoom, runs Focus, runs it again from the moved target, and clamps the result into
 * bounds as endState. It then restores the starting state. Focus searches zoom and target first
 * along the area's projected centre line, then across it. OnExecute interpolates zoom and target
 * over camera.motion.time, and OnRender draws the points and unit bounds that Focus measured.
 */
using UnityEngine;

public class IgCameraFocusOnEnemy : IgCameraTask
{
  private IgUnit ally;
  private IgUnit enemy;
  private float time = 0;

  private IgCamera.State bgnState;
  private IgCamera.State endState;  

  public IgCameraFocusOnEnemy(IgUnit ally, IgUnit enemy)
  {
    this.ally = ally;
    this.enemy = enemy;
  }

  private Vector3[] debugPts = new Vector3[4];
  private Rect[] unitAreas = new Rect[2];

  public override void OnStart()
  {
    bgnState = camera.state;

    // zoomLimit 1 lifts any cap, so the zoom changes made in Focus reach the projection, which
    // uses the smaller of zoom and zoomLimit.
    camera.state.zoom = camera.common.userZoom;
    camera.state.zoomLimit = 1;
    camera.UpdateCamera();

    var focusRect = camera.focus.area;
    Focus(ally, enemy, focusRect);

    // The second pass starts again from the user zoom but keeps the target the first pass moved
    // to, so its measurements are taken nearer the final framing.
    camera.state.zoom = camera.common.userZoom;
    camera.UpdateCamera();

    Focus(ally, enemy, focusRect);
    endState = camera.state;
    endState.target = camera.ClampInBounds(endState.target);
    
    // The trial only fills endState; the camera returns to where it was so OnExecute can
    // interpolate from bgnState.
    camera.state = bgnState;
    camera.UpdateCamera();
  }

  private void Focus(IgUnit ally, IgUnit enemy, Rect area)
  {
    float bgn, end;

    var defaultZoom = camera.state.zoom;
    var zoomDelta = defaultZoom;

    IgLine projXCenter;

    while (true)
    {
      // Ground line under the vertical centre of the area, running from bottom to top. The code
      // treats Projection results on it as fractions of its length, so 0..1 spans the area.
      projXCenter = IgCameraUtils.RectProjectionLng(camera.camera, area, 0);

      IgLine p1, p2;
      IgCameraUtils.UnitScreenBoundsProjection(camera.camera, ally, out p1, out p2);

      var sigh11 = projXCenter.Projection(p1.bgn);
      var sigh12 = projXCenter.Projection(p1.end);
      if (sigh11 > sigh12)
        IgUtils.Swap(ref sigh11, ref sigh12);

      IgLine e1, e2;
      IgCameraUtils.UnitScreenBoundsProjection(camera.camera, enemy, out e1, out e2);

      var sigh21 = projXCenter.Projection(e1.bgn);
      var sigh22 = projXCenter.Projection(e1.end);
      if (sigh21 > sigh22)
        IgUtils.Swap(ref sigh21, ref sigh22);

      // Takes the span from the ally's lower end to the enemy's upper end when the ally starts
      // first, and otherwise from the ally's upper end to the enemy's lower end. In the second
      // case end can be below bgn, which is why Mathf.Abs is applied below.
      if (sigh11 < sigh21)
      {
        bgn = sigh11;
        end = sigh22;
      }
      else
      {
        bgn = sigh12;
        end = sigh21;
      }


      debugPts[2] = projXCenter.Point(bgn);
      debugPts[3] = projXCenter.Point(end);


      //dist(pt1, pt2) = (end - bgn) * ray.length <= 1
      zoomDelta *= 0.5f;
      // Bisection on zoom: the step halves each pass, zooming in when the span fits and out when
      // it does not. The new zoom never reaches the starting zoom, so a span that already fits
      // leaves zoom unchanged. For example, starting from 0.8 with no fit, it tries 0.4, then 0.6
      // if that fits, then 0.5 or 0.7.
      var new_zoom = camera.state.zoom + (Mathf.Abs(end - bgn) <= 1 ? zoomDelta : -zoomDelta);
      if ((new_zoom >= defaultZoom) || (zoomDelta < 0.005f))
        break;

      camera.state.zoom = new_zoom;
      camera.UpdateCamera();
    }


    // Slides the target along the line so that bgn lands inside 0..1, then further by however much
    // end still overruns. For example, bgn -0.2 and end 0.7 give an offset of -0.2 and an end of
    // 0.9, which fits.
    var offset = 0.0f;
    if (bgn < 0)
      offset = bgn;
    else if (bgn > 1)
      offset = bgn - 1;

    end -= offset;
    if (end < 0)
      offset += end;
    else if (end > 1)
      offset = offset + (end - 1);

    camera.state.target += projXCenter.direction * (projXCenter.length * offset);
    camera.UpdateCamera();


    defaultZoom = camera.state.zoom;
    zoomDelta = defaultZoom;

    IgLine projXCenter2, sigh1, sigh2;
    float bgn1, end1;

    // The second pass works across the area. Each unit gets a lateral ground line at its own depth
    // along the centre line, and its horizontal extent is measured on that line, with the same
    // bisection starting from the zoom the first pass left.
    while (true)
    {
      projXCenter2 = IgCameraUtils.RectProjectionLng(camera.camera, area, 0);

      IgLine p1, p2;
      IgCameraUtils.UnitScreenBoundsProjection(camera.camera, ally, out p1, out p2);

      sigh1 = IgCameraUtils.RectProjectionLat(camera.camera, area, 0, projXCenter2.Projection(p1.center));
      var sigh11 = sigh1.Projection(p2.bgn);
      var sigh12 = sigh1.Projection(p2.end);
      if (sigh11 > sigh12)
        IgUtils.Swap(ref sigh11, ref sigh12);

      IgLine e1, e2;
      IgCameraUtils.UnitScreenBoundsProjection(camera.camera, enemy, out e1, out e2);

      sigh2 = IgCameraUtils.RectProjectionLat(camera.camera, area, 0, projXCenter2.Projection(e1.center));
      var sigh21 = sigh2.Projection(e2.bgn);
      var sigh22 = sigh2.Projection(e2.end);
      if (sigh21 > sigh22)
        IgUtils.Swap(ref sigh21, ref sigh22);

      if (sigh11 < sigh21)
      {
        bgn1 = sigh11;
        end1 = sigh22;
      }
      else
      {
        bgn1 = sigh12;
        end1 = sigh21;
      }


      debugPts[0] = sigh1.Point(bgn1);
      debugPts[1] = sigh2.Point(end1);


      //dist(pt1, pt2) = (end - bgn) * ray.length <= 1
      zoomDelta *= 0.5f;
      var new_zoom = camera.state.zoom + (Mathf.Abs(end1 - bgn1) <= 1 ? zoomDelta : -zoomDelta);
      if ((new_zoom >= defaultZoom) || (zoomDelta < 0.01f))
        break;

      camera.state.zoom = new_zoom;
      camera.UpdateCamera();
    }

    // Only bgn1 is brought inside 0..1 here; the enemy's side is corrected afterwards from a fresh
    // measurement.
    var w = 0.0f;
    if (bgn1 < 0)
      w = bgn1;
    else if (bgn1 > 1)
      w = bgn1 - 1;

    camera.state.target += sigh1.direction * (sigh1.length * w);
    camera.UpdateCamera();

    IgLine pp1, pp2;
    IgCameraUtils.UnitScreenBoundsProjection(camera.camera, enemy, out pp1, out pp2);

    var sigh23 = IgCameraUtils.RectProjectionLat(camera.camera, area, 0, projXCenter2.Projection(pp1.center));
    var sigh24 = sigh23.Projection(pp2.bgn);
    var sigh25 = sigh23.Projection(pp2.end);

    if (sigh24 > sigh25)
      IgUtils.Swap(ref sigh24, ref sigh25);

    // Moves the enemy's lateral extent back inside the area at whichever edge it crosses, checking
    // the lower edge first.
    var y = 0.0f;
    if (sigh24 < 0)
      y = sigh24;
    else if (sigh25 > 1)
      y += sigh25 - 1;

    camera.state.target += sigh23.direction * (sigh23.length * y);
    camera.UpdateCamera();
  }

  public override void OnExecute(float dt)
  {
    time += dt;
    var factor = IgCameraTask.TimeFactor(time, camera.motion.time);

    camera.state.zoom = Mathf.Lerp(bgnState.zoom, endState.zoom, camera.motion.zoomFn.Evaluate(factor));
    camera.state.target = Vector3.Lerp(bgnState.target, endState.target, camera.motion.moveFn.Evaluate(factor));

    // Finishes early once zoom is within 0.001 and target within 0.01 of the end state.
    if (factor >= 1 || (IgMath.CompareFloats(camera.state.zoom, endState.zoom, 0.001f) && IgMath.CompareVectors(camera.state.target, endState.target, 0.01f)))
      Finish();
  }

  public override void OnRender()
  {
    // debugPts 0 and 1 come from the lateral pass, and 2 and 3 from the centre-line pass; all are
    // projected with the current camera.
    var screenPts = new Vector2[] 
    { 
      camera.camera.WorldToScreenPoint(debugPts[0]),
      camera.camera.WorldToScreenPoint(debugPts[1]),
      camera.camera.WorldToScreenPoint(debugPts[2]),
      camera.camera.WorldToScreenPoint(debugPts[3]) 
    };

    for (var i = 0; i < screenPts.Length; ++i)
      IgDebugDraw.Circle2D(screenPts[i], 2, 16, i % 2 == 0 ? Color.blue : Color.magenta);

    
    IgLine p1, p2;
    IgCameraUtils.UnitScreenBoundsProjection(camera.camera, ally, out p1, out p2);
    IgDebugDraw.Line(p1.bgn, p1.end, Color.blue);
    IgDebugDraw.Line(p2.bgn, p2.end, Color.blue);

    IgLine e1, e2;
    IgCameraUtils.UnitScreenBoundsProjection(camera.camera, enemy, out e1, out e2);
    IgDebugDraw.Line(e1.bgn, e1.end, Color.magenta);
    IgDebugDraw.Line(e2.bgn, e2.end, Color.magenta);

    foreach (var rect in unitAreas)
      IgDebugDraw.Rect(rect, Color.white);

  }
}
