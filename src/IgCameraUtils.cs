/*
 * Static camera geometry shared by the camera tasks. It builds and clamps camera states, turns a
 * state into a camera pose, and derives height limits from a height map. It also projects between
 * screen, viewport and the y = 0 ground plane, and these projections feed the unit-on-screen
 * measurements used to frame units. ShowGroupPoints clusters points with FindMiddle, orders the
 * clusters from the current target, and queues a camera tour of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class IgCameraUtils
{
  /// <summary>
  /// Horizontal plane at y = 0 that the projection helpers cast rays onto.
  /// </summary>
  public static readonly Plane groundPlane = new Plane(Vector3.up, Vector3.zero);

  ////////////////////////////////////////////////////////////////
  #region States and setup

  public static IgCamera.State DefaultState(IgCamera.CommonParams prms)
  {
    var state = new IgCamera.State();
    state.zoom = prms.userZoom;
    state.pitch = 0;
    state.yaw = 0;
    // zoomLimit 1 leaves zoom uncapped, as ClampState keeps zoom within 0..1.
    state.zoomLimit = 1;
    return state;
  }

  public static void ClampState(ref IgCamera.State state)
  {
    // Zoom and pitch are fractions in 0..1, yaw lies in -1..1, and the target sits on the ground.
    state.zoom = Mathf.Clamp01(state.zoom);
    state.pitch = Mathf.Clamp01(state.pitch);
    state.yaw = Mathf.Clamp(state.yaw, -1, 1);
    state.target.y = 0;
  }

  #endregion
  #region Camera setup

  public static void SetupCamera(Camera cam, IgCamera.CommonParams prms, IgCamera.State state)
  {
    // Zoom above zoomLimit has no effect; for example, farFOV 60, nearFOV 40 and k 0.5 give a 50
    // degree field of view.
    var k = Mathf.Min(state.zoom, state.zoomLimit);
    cam.fieldOfView = Mathf.Lerp(prms.farFOV, prms.nearFOV, k);

    Vector3 pos;
    Quaternion rot;
    CalcCameraMatrix(prms, state, out pos, out rot);

    // shift moves the position only, not the rotation.
    cam.transform.position = pos + state.shift;
    cam.transform.rotation = rot;
  }

  public static void CalcCameraMatrix(IgCamera.CommonParams prms, IgCamera.State state, out Vector3 pos, out Quaternion rot)
  {
    var k = Mathf.Min(state.zoom, state.zoomLimit);

    var pitch = Mathf.Lerp(prms.farPitch, prms.nearPitch, k);
    // state.pitch blends from the zoom-derived pitch back to farPitch; at 1 the camera uses
    // farPitch whatever the zoom.
    pitch = Mathf.Lerp(pitch, prms.farPitch, state.pitch);

    var yaw = prms.yaw + IgMath.Linear(state.yaw, -1, +1, -prms.yawLimit,  +prms.yawLimit);

    rot = Quaternion.Euler(new Vector3(pitch, yaw, 0));

    var distance = Mathf.Lerp(prms.farDistance, prms.nearDistance, k);
    var pos_offset = (rot * Vector3.forward);
    var xzposition = state.target;
    xzposition.y = 0;
    // The camera sits distance back along its view direction from the target flattened to y = 0;
    // at pitch 45 and yaw 0 that is the target plus (0, 0.707, -0.707) times distance.
    pos = xzposition - pos_offset * distance;
  }

  #endregion
  #region Height stuff

  public static float CalcMinHeight(IgCamera.CommonParams prms, IgCamera.State state, IgHeightMap heightMap)
  {
    Vector3 position;
    Quaternion rotation;

    // Height is checked as if zoom were uncapped: zoomLimit is set to 1 for the matrix and put
    // back before returning.
    var swap = state.zoomLimit;
    state.zoomLimit = 1;
    CalcCameraMatrix(prms, state, out position, out rotation);

    var dir = state.target - position;
    var bgn = dir;
    dir.Normalize();
    // The sampled segment runs from the camera position to heightPrediction short of the target.
    bgn -= dir * prms.heightPrediction;

    // For example, a 10-unit segment with cellSize 3 gives cnt 4 and steps of 2.5, sampled at 5
    // points including both ends.
    var cnt = Mathf.CeilToInt(bgn.magnitude / heightMap.cellSize);
    bgn /= cnt;

    var maxHeight = float.NegativeInfinity;
    for (var i = 0; i <= cnt; ++i)
    {
      var pt = position + bgn * i;
      var h = heightMap.GetHeight(pt);
      IgMath.UpdateMax(ref maxHeight, h);
    }

    state.zoomLimit = swap;

    // Highest sampled ground height plus the minimum clearance.
    return maxHeight + prms.minHeight;
  }

  public static void CalcHeightToZoom(IgCamera.CommonParams prms, out AnimationCurve heightToZoom)
  {      
    heightToZoom = new AnimationCurve();

    var state = DefaultState(prms);
    // Samples zoom at 0, 0.1 and so on up to 1.0, keyed by camera height, so the curve takes a
    // height and gives the zoom that produces it.
    var cnt = 10;
    var delta = 0.1f;
    {
      Vector3 position;
      Quaternion rotation;
      for (var i = 0; i <= cnt; ++i)
      {
        state.zoom = i * delta;
        CalcCameraMatrix(prms, state, out position, out rotation);
        heightToZoom.AddKey(new Keyframe(position.y, state.zoom));
      }
    }

    for (var i = 0; i <= cnt; ++i)
    {
      heightToZoom.SmoothTangents(i, 0.5f);
    }      
  }

  #endregion
  #region Projections to ground plane

  public static Vector3 ProjectScreenPointOnPlane(Camera cam, Vector2 point)
  {
    Ray ray = cam.ScreenPointToRay(point);
    float distance = 0;
    groundPlane.Raycast(ray, out distance);
    return ray.GetPoint(distance);
  }

  public static Vector3 ProjectScreenPointOnPlane(Camera cam, Vector2 point, float y)
  {
    Ray ray = cam.ScreenPointToRay(point);
    float distance = 0;

    var plane = groundPlane;
    // With the up normal, the plane sits at y = -distance; for example, y 2 sets distance -2.
    plane.distance = -y;
    plane.Raycast(ray, out distance);
    return ray.GetPoint(distance);
  }

  public static Vector3 ProjectViewportPointOnPlane(Camera cam, Vector2 point)
  {
    Ray ray = cam.ViewportPointToRay(point);
    float distance = 0;
    groundPlane.Raycast(ray, out distance);
    return ray.GetPoint(distance);
  }

  public static Vector3 ProjectWorldPointOnPlane(Camera cam, Vector3 point)
  {
    // The ray through the point's screen position hits the ground where the point appears to stand
    // on screen, not directly below it.
    Vector3 viewportPt = cam.WorldToViewportPoint(point);
    viewportPt.z = 0;
    Ray ray = cam.ViewportPointToRay(viewportPt);
    float distance = 0;
    groundPlane.Raycast(ray, out distance);
    return ray.GetPoint(distance);
  }

  public static Vector3 CalculateTarget(Camera cam, Vector3 point)
  {
    // Ground point the camera would look at from point with its current orientation.
    Ray ray = new Ray(point, cam.transform.forward);
    float distance = 0;
    groundPlane.Raycast(ray, out distance);
    return ray.GetPoint(distance);
  }

  #endregion
  #region Others projections

  public static Rect UnitScreenBounds(Camera cam, IgUnit unit)
  {
    Bounds b = unit.LogicBounds();
    // The centre is clamped onto the screen and the bounds are moved, at their own height, under
    // that screen position, so an off-screen unit is measured as if it stood at the screen edge.
    Vector2 unitScrnCenter = cam.WorldToScreenPoint(b.center);
    IgMath.TruncByRect(ref unitScrnCenter, cam.pixelRect);
    b.center = ProjectScreenPointOnPlane(cam, unitScrnCenter, b.center.y);

    Vector3 min = b.min, max = b.max;
    var boundsPoints = new Vector3[] {
      min,
      new Vector3(min.x, min.y, max.z),
      new Vector3(max.x, min.y, max.z),
      new Vector3(max.x, min.y, min.z),
      max,
      new Vector3(max.x, max.y, min.z),
      new Vector3(min.x, max.y, min.z),
      new Vector3(min.x, max.y, max.z)
    };

    // Starts from the clamped centre with no size; only x and y of the result are used.
    Bounds b2 = new Bounds(unitScrnCenter, Vector3.zero);
    foreach (Vector3 pt in boundsPoints)
      b2.Encapsulate(cam.WorldToScreenPoint(pt));

    return Rect.MinMaxRect(b2.min.x, b2.min.y, b2.max.x, b2.max.y);
  }

  public static bool IsUnitInFocus(IgCamera camera, IgUnit unit)
  {
    var area = camera.focus.area;
    var unitRect = UnitScreenBounds(camera.camera, unit);

    // Edges touching the area count as inside.
    if (unitRect.xMin < area.xMin)
      return false;

    if (unitRect.xMax > area.xMax)
      return false;

    if (unitRect.yMin < area.yMin)
      return false;

    if (unitRect.yMax > area.yMax)
      return false;

    return true;
  } 

  public static Vector3 ScrnWorldMatch(Camera cam, Vector2 scrnPt, Vector3 worldPt)
  {
    var scrnPlanePt = ProjectScreenPointOnPlane(cam, scrnPt);
    var worldPlanePt = ProjectWorldPointOnPlane(cam, worldPt);

    // Moving the camera target by this ground offset makes worldPt's ground point appear at
    // scrnPt, because sliding the camera along the ground slides the ground image by the same
    // amount.
    return worldPlanePt - scrnPlanePt;
  }

  public static IgLine RectProjectionLng(Camera cam, Rect area, float planeHgh)
  {
    // Screen y grows upward, so the line runs from the bottom centre of the area to the top
    // centre.
    Vector3 pt1 = ProjectScreenPointOnPlane(cam, new Vector2(area.center.x, area.yMin), planeHgh);
    Vector3 pt2 = ProjectScreenPointOnPlane(cam, new Vector2(area.center.x, area.yMax), planeHgh);

    return new IgLine(pt1, pt2);
  }

  public static IgLine RectProjectionLat(Camera cam, Rect area, float planeHgh, float t)
  {
    // t 0 gives the area's bottom edge, 1 its top edge, and 0.5 the middle.
    var y = Mathf.Lerp(area.yMin, area.yMax, t);
    Vector3 pt1 = ProjectScreenPointOnPlane(cam, new Vector2(area.xMin, y), planeHgh);
    Vector3 pt2 = ProjectScreenPointOnPlane(cam, new Vector2(area.xMax, y), planeHgh);
    return new IgLine(pt1, pt2);
  }

  /// <summary>
  /// The unit's screen rectangle (UnitScreenBounds) projected on the ground plane: lng is its
  /// vertical centre line as RectProjectionLng gives it, lat its horizontal middle line.
  /// </summary>
  public static void UnitScreenBoundsProjection(Camera cam, IgUnit unit, out IgLine lng, out IgLine lat)
  {
    Rect r = UnitScreenBounds(cam, unit);
    lng = RectProjectionLng(cam, r, 0);
    lat = RectProjectionLat(cam, r, 0, 0.5f);
  }

  public static Vector2 WorldToViewspacePoint(Camera cam, Vector3 _world_pt)
  {
    return ViewportToViewspacePoint(cam, cam.WorldToViewportPoint(_world_pt));
  }

  public static Vector2 ViewportToViewspacePoint(Camera cam, Vector3 _vp_pt)
  {
    Vector2 retVal;
    // Maps viewport 0..1 to -1..1 with x scaled by the aspect ratio; for example, (1, 0.5) at
    // aspect 1.5 gives (1.5, 0).
    retVal.x = (_vp_pt.x * 2.0f - 1.0f) * cam.aspect;
    retVal.y = (_vp_pt.y * 2.0f - 1.0f);

    // Points behind the camera are mirrored through the centre.
    if (_vp_pt.z < 0.0f)
    {
      retVal = -retVal;
    }

    return retVal;
  }

  #endregion
  #region Groups info

  /// <summary>
  /// Grows one cluster from the last point. It keeps taking the remaining point nearest the current
  /// mean, and stops at the first one that would leave any member farther than maxRadius from the
  /// new mean. Members are swapped to the tail, the array is shrunk to the remaining points, and
  /// the cluster mean is returned. Each call removes at least one point.
  /// </summary>
  private static Vector3 FindMiddle(ref Vector3[] points, float maxRadius)
  {
    var lastIndex = points.Length - 1;
    var maxRadiusSqr = maxRadius * maxRadius;

    var allMiddle = points[lastIndex];
    var middle = allMiddle;

    while (true)
    {

      // Starts far above any ordinary squared distance, so the first candidate beats it.
      var minDistSqrt = 1e20f;
      var bestAlone = -1;

      for (var i = 0; i < lastIndex; ++i)
      {
        var distSqr = (points[i] - middle).sqrMagnitude;
        if (distSqr < minDistSqrt)
        {
          bestAlone = i;
          minDistSqrt = distSqr;
        }
      }

      if (bestAlone < 0)
        break;


      // For example, with points (0,0,0), (1,0,0), (10,0,0) and maxRadius 2, adding (1,0,0) to
      // (10,0,0) puts the mean at (5.5,0,0), 4.5 from both, so (10,0,0) stays alone; the next call
      // returns (0.5,0,0) and empties the array.
      var newLastIndex = lastIndex - 1;

      IgUtils.Swap(ref points[newLastIndex], ref points[bestAlone]);

      var newAllMiddle = allMiddle + points[newLastIndex];
      // The divisor is the member count after adding this point.
      var newMiddle = newAllMiddle / (points.Length - newLastIndex);

      var i2 = newLastIndex;
      for (; i2 < points.Length; ++i2)
      {
        if ((points[i2] - newMiddle).sqrMagnitude > maxRadiusSqr)
          break;
      }

      if (i2 < points.Length)
        break;

      lastIndex = newLastIndex;
      allMiddle = newAllMiddle;
      middle = newMiddle;
    }

    Array.Resize(ref points, lastIndex);

    return middle;
  }      

  public static IgCameraThread ShowGroupPoints(Vector3[] points, float maxRadius, float waitTime, float zoom = 0f)
  {
    if (points.Length == 0)
      return null;

    var mids = new List<Vector3>();

    // Terminates because each FindMiddle call shortens points by at least one.
    while (points.Length > 0)
      mids.Add(FindMiddle(ref points, maxRadius));

    

    var state = IgCamera.i.state;
    var lastPos = state.target;

    // Greedy nearest-neighbour order: each slot gets the remaining middle closest to the previous
    // one, starting from the camera's current target.
    for (var i = 0; i < mids.Count - 1; ++i)
    {
      var best = i;
      var bestDistSqr = (mids[best] - lastPos).sqrMagnitude;

      for(var j = i + 1; j < mids.Count; ++j)
      {
        var distSqr = (mids[j] - lastPos).sqrMagnitude;
        if (distSqr < bestDistSqr)
        {
          bestDistSqr = distSqr;
          best = j;
        }
      }
      

      lastPos = mids[best];
      mids[best] = mids[i];
      mids[i] = lastPos;
    }

    
    var thread = new IgCameraThread();
    foreach (var mid in mids)
    {                
      thread.Add(new IgCameraLookAt(mid, 2f) & new IgCameraWait(waitTime));        
    }

    // The zoom-and-tour thread and a screen-tap wait are combined with the task operators,
    // followed by an IgCameraChangeState back to the state read before the tour.
    return IgCamera.i.AddThread(
      new IgCameraZoom(zoom, 2) & thread | new IgCameraWaitTapScreen(),
      new IgCameraChangeState(state)
      );
  }

  #endregion
}
