/*
 * Moves a unit in a straight line from where it stands to a destination over successive frames,
 * and marks off the graph nodes that lie within a corridor around that line as the unit passes
 * them. OnStart records the start point, builds the sorted run nodes, starts the run particles and
 * installs CheckPosition on the unit. OnExecute then advances a travelled distance each frame and
 * feeds the position to UpdateRunZone, which checks nodes in order; each checked node buries dead
 * bodies on its cell and notifies IgCombat. Turbo mode snaps straight to the destination, and
 * Interrupt stops early at the last node reached. The companion IgAiTaskWait holds the task queue
 * for a number of game seconds and is queued after a wall impact.
 */
using System;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

public class IgAiTaskSpecialMove : IgAiTask
{
    /// <summary>
    /// The wall-impact effect plays only when the run direction is within this many degrees of a
    /// fenced side; cos 45° ≈ 0.707 is the smallest dot product accepted.
    /// </summary>
    private const float maxWallBoomFXAngle = 45f;
    /// <summary>
    /// -1 means the run animation has not been started; a positive value counts down the lead-in
    /// before movement; 0 means the unit is moving.
    /// </summary>
    private float startRunDelay = -1f;
    /// <summary>
    /// Distance travelled so far along the line from startPoint.
    /// </summary>
    private float offset;
    private Vector3 startPoint;
    private Vector3 destinationPoint;
    private float runzone;
    /// <summary>
    /// Sorted by t ascending; lastCheck is the index of the node waiting to be checked and never
    /// goes past the last index.
    /// </summary>
    private RunNode[] runNodes;
    private int lastCheck;
    [DoNotSerialize]
    private ParticleSystem[] runsParts = null;
    /// <summary>
    /// _runzone is the largest sideways distance from the run line at which a graph node still
    /// counts as passed.
    /// </summary>
    public IgAiTaskSpecialMove(IgUnit unit, Vector3 destination,float _runzone)
        : base(unit)
    {
        destinationPoint = destination;
        runzone = _runzone;
    }

    public override void OnExecute(float dt)
    {
        base.OnExecute(dt);

        // Scaling dt here makes the run-speed option shorten both the lead-in delay and the
        // movement.
        dt *= IgSingletonClassic<IgGameOptions>.instance.runSpeed;

        // No run nodes are processed on this path; the unit only jumps to the end.
        if (unit.turboMode)
        {
            unit.SetupPosition(destinationPoint);

            unit.CheckPosition = null;
            ChangeState(State.Finished);
        }
        else
        {
            if (startRunDelay < 0f)
            {
                unit.animator.SwitchToRun();
                startRunDelay = 0.1f;
            }

            // The unit stays in place until the 0.1 s lead-in runs out; for example, with a scaled
            // dt of 0.04 it waits three frames.
            if (startRunDelay > 0f)
            {
                startRunDelay -= dt;
                if (startRunDelay > 0f)
                {
                    return;
                }
                startRunDelay = 0f;
            }

            offset += unit.moveSpeed * dt;
            Vector3 desired = destinationPoint - startPoint;

            // Running past the end does not finish the task until the last run node is checked,
            // because node spacing can push t values beyond the line length. Until then the
            // overshooting point keeps driving UpdateRunZone while the unit stays where it is.
            if (offset > desired.magnitude)
            {
                if (runNodes == null || runNodes.Length == 0 || runNodes[runNodes.Length - 1].check)
                {
                    unit.SetupPosition(destinationPoint);

                    ChangeState(State.Finished);
                    unit.CheckPosition = null;
                }
                else
                {
                    UpdateRunZone(startPoint + desired.normalized * offset);
                }
            }
            else
            {
                unit.SetupPosition(startPoint + desired.normalized * offset);

                UpdateRunZone(unit.position);
            }
        }
    }

    public override void OnStart()
    {
        // The start point must be captured before SetRunZone, because run nodes are projected
        // relative to it.
        startPoint = unit.position;
        offset = 0f;

        IgSingletonMonoBehaviour<IgCombat>.instance.OnPathStart(unit);

        SetRunZone();
        PlayRunFX();

        // While running, the unit reports the cell of the node being checked rather than the cell
        // under its model.
        unit.CheckPosition = CheckPosition;
    }

    /// <summary>
    /// Falls back to the cell under the unit's position when there are no run nodes.
    /// </summary>
    private IgCoord CheckPosition()
    {
        if(runNodes == null || runNodes.Length == 0)
        {
            return new IgCoord(IgSingletonMonoBehaviour<IgGrid>.instance.RemapToCellId(unit.position));
        }
        return IgSingletonMonoBehaviour<IgGame>.i.graph[runNodes[lastCheck].nodeIndex].coord;
    }

    public override void OnFinish()
    {
        // The impact check uses unit.coord and the run direction, so it runs before the idle
        // switch and the goal notification.
        PlayWallBoomFX();

        unit.animator.SwitchToIdle();
        IgSingletonMonoBehaviour<IgCombat>.instance.OnPathGoalReach(unit, 0, true);

        StopRunFX();
    }

    public override void OnCancel()
    {
        unit.animator.SwitchToIdle();
        StopRunFX();
        unit.CheckPosition = null;
    }

    /// <summary>
    /// Draws the run nodes as a red polyline in t order, for debugging in the editor.
    /// </summary>
    public override void OnDrawGizmos()
    {
        if(runNodes == null || runNodes.Length == 0)
        {
            return;
        }

        Vector3[] poly = null;

        for(int i=0; i<runNodes.Length; ++i)
        {
            IgUtils.ArrayAppend(ref poly, IgSingletonMonoBehaviour<IgGame>.instance.graph.GetNodePosition(runNodes[i].nodeIndex));
        }

        IgDebugDraw.PolyLine(poly, Color.red);
    }

    private void SetRunZone()
    {
        runNodes = GetRunNodes(startPoint, destinationPoint,runzone);
    }

    /// <summary>
    /// nodeIndex is a graph index, check becomes true once the unit has passed the node, and t is
    /// the distance along the run line, possibly nudged by the spacing pass.
    /// </summary>
    public struct RunNode
    {
        public int nodeIndex;
        public bool check;
        public float t;
    }

    /// <summary>
    /// Scans every graph node and keeps those whose flattened offset from a projects onto the a→b
    /// direction within [-0.1, len + 0.1] and lies no farther than r from the line. For example,
    /// with a = (0,0), b = (10,0) and r = 1, a node at (5, 0.5) is kept with t = 5, and a node at
    /// (5, 2) is dropped.
    /// </summary>
    public static RunNode[] GetRunNodes(Vector3 a, Vector3 b, float r)
    {
        //compute runZone
        Vector2 delta = IgUtils.To2D(b - a);
        float len = delta.magnitude;
        delta.Normalize();

        int n = IgSingletonMonoBehaviour<IgGame>.instance.graph.nodeCount;
        RunNode[] runZone = null;
        for (int i = 0; i < n; ++i)
        {
            //graph[i] in runZone?

            Vector2 p = IgUtils.To2D(IgSingletonMonoBehaviour<IgGame>.instance.graph[i].position - a);
            float project = Vector2.Dot(p, delta);

            if (project < -0.1f || project > len + 0.1f)
            {
                continue;
            }

            Vector2 normal = p - project * delta;

            // Squared lengths are compared so no square root is needed.
            if (normal.sqrMagnitude > r * r)
            {
                continue;
            }

            IgUtils.ArrayAppend(ref runZone, new RunNode { nodeIndex = i, check = false, t = project });
        }

        //sort by distance
        if (runZone == null)
        {
            // An empty array rather than null, so callers only see a length of 0.
            return new RunNode[0];
        }

        Array.Sort(runZone, (x, y) => { return x.t >= y.t ? 1 : -1; });
        // Enforces a gap of at least 0.05 between consecutive t values by pushing later nodes
        // forward until one lands below its successor. For example, 2.00, 2.02, 2.04, 3.0 becomes
        // 2.00, 2.07, 2.14, 3.0.
        for(int i=0; i<runZone.Length-1; ++i)
        {
            if(runZone[i + 1].t - runZone[i].t < 0.05f)
            {
                //push all next runNodes
                for(int j=i+1; j<runZone.Length; ++j)
                {
                    runZone[j].t += 0.05f;

                    if (j < runZone.Length - 1 && runZone[j].t < runZone[j + 1].t)
                    {
                        break;
                    }
                }
            }
        }

        return runZone;
    }

    /// <summary>
    /// Checks at most one node per call. The pending node is marked when the next node's t is less
    /// than 0.05 ahead of the projected position; for t values 1.0, 2.0 and 3.0, node 0 is checked
    /// when the projection passes 1.95. When the pending node is the last one, it is checked on the
    /// call regardless of position.
    /// </summary>
    private void UpdateRunZone(Vector3 pos)
    {
        if(runNodes == null || runNodes.Length == 0)
        {
            return;
        }

        Vector2 s = IgUtils.To2D(pos - startPoint);
        Vector2 d = IgUtils.To2D(destinationPoint - startPoint).normalized;

        float project = Vector2.Dot(s, d);

        if(lastCheck + 1 == runNodes.Length || (lastCheck + 1 < runNodes.Length && runNodes[lastCheck + 1].t < project + 0.05f))
        {
            runNodes[lastCheck].check = true;

            ProcessNode(runNodes[lastCheck].nodeIndex);

            if(lastCheck + 1 < runNodes.Length)
            {
                ++lastCheck;
            }
        }
    }

    /// <summary>
    /// Buries each dead, not yet buried unit standing on the node's cell, other than the runner
    /// itself, and then reports the node entry to IgCombat.
    /// </summary>
    private void ProcessNode(int node)
    {
        var coord = IgSingletonMonoBehaviour<IgGame>.i.graph[node].coord;

        foreach (var u in IgUnit.units)
        {
            if(u.coord != coord)
            {
                continue;
            }

            if(u.alive)
            {
                continue;
            }

            if(u.isBuried)
            {
                continue;
            }

            if(u == unit)
            {
                continue;
            }

            u.BuryDeadBody(unit);
        }

        IgSingletonMonoBehaviour<IgCombat>.instance.OnPathNodeEnter(node, unit);
    }

    /// <summary>
    /// Ends the run early at the node waiting to be checked: it processes that node, snaps the unit
    /// onto it and finishes. It does nothing when there are no run nodes or the task is not
    /// executing.
    /// </summary>
    public void Interrupt()
    {
        if(runNodes==null || runNodes.Length==0)
        {
            return;
        }

        if(state != State.Executing)
        {
            return;
        }

        ProcessNode(runNodes[lastCheck].nodeIndex);

        //update position
        unit.SetupPosition(IgSingletonMonoBehaviour<IgGame>.instance.graph.GetNodePosition(runNodes[lastCheck].nodeIndex));
        ChangeState(State.Finished);
        unit.CheckPosition = null;
    }

    /// <summary>
    /// Among the four sides of the unit's cell that have a fence with a surface, picks the one
    /// whose direction best matches the run direction. If no side qualifies, maxDot stays at -2 and
    /// the angle test returns early, so finalFence is set whenever it is used.
    /// </summary>
    private void PlayWallBoomFX()
    {
        if (unit.destinationPoints == null)
        {
            return;
        }

        Vector2 runDir = IgUtils.To2D(destinationPoint - startPoint).normalized;

        float maxDot = -2f;
        IgGrid.Fence finalFence = null;
        for (int i = 0; i < 4; ++i)
        {
            IgSide side = (IgSide)i;

            IgCoord adjacent = unit.coord.NeighbourCoord(side);
            Vector2 sideDir = IgSideDesc.Get(side).direction2D;

            float dot = Vector2.Dot(runDir, sideDir);
            // The test uses <=, so a side replaces the current best only when it is strictly
            // better aligned.
            if (dot <= maxDot)
            {
                continue;
            }

            var fenceData = IgSingletonMonoBehaviour<IgGrid>.instance.FindFenceData(unit.coord, adjacent);
            if (fenceData == null)
            {
                continue;
            }

            if (fenceData.surface == IgGrid.Fence.Surface.None)
            {
                continue;
            }

            maxDot = dot;
            finalFence = fenceData;
        }

        if (maxDot < Mathf.Cos(maxWallBoomFXAngle * Mathf.Deg2Rad))
        {
            return;
        }

        // Metal fences get the metal hit effect and sound; every other surface gets the wood
        // variant.
        unit.resources.PlayParticlesImpl(finalFence.surface == IgGrid.Fence.Surface.Metal ? "FX_Single_Hit_metall" : "FX_Single_Hit", 1);
        IgAudioSourceControl.PlayAudioSource(unit.gameObject.transform, finalFence.surface == IgGrid.Fence.Surface.Metal ? "Single_Hit_Metal_sound" : "Single_Hit_Wood_sound");
        unit.resources.ExplosionFXImpl("fx_explosion_hit");

        // Holds the unit's task queue for 1.5 seconds after the impact.
        unit.taskQueue.AddTask(new IgAiTaskWait(unit, 1.5f));
    }

    private void PlayRunFX()
    {
        // The returned systems are kept so StopRunFX can stop exactly these.
        runsParts = unit.resources.PlayParticlesImpl("FX_Run", 1);
    }

    private void StopRunFX()
    {
        IgUnitResources.StopParticlesImpl(runsParts);
    }
}

/// <summary>
/// Finishes once game time exceeds the time recorded at OnStart plus the wait length, or on the
/// first execute in turbo mode.
/// </summary>
public class IgAiTaskWait : IgAiTask
{
    float endTime;
    float waitTime;

    public IgAiTaskWait(IgUnit unit, float seconds)
        : base(unit)
    {
        endTime = 0;
        waitTime = seconds;
    }

    // Методы

    public override void OnStart()
    {
        if (!unit.turboMode)
        {
            // In turbo mode endTime stays 0; OnExecute finishes at once without reading it.
            endTime = IgSingletonMonoBehaviourAuto<IgApp>.i.gameTime + waitTime;
        }
    }

    public override void OnExecute(float dt)
    {
        base.OnExecute(dt);

        if (unit.turboMode)
        {
            ChangeState(State.Finished);
        }
        else
        {
            if (IgSingletonMonoBehaviourAuto<IgApp>.i.gameTime > endTime)
            {
                ChangeState(State.Finished);
            }
        }
    }
}
