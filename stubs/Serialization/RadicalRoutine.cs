// Replaces the save-game serializer's coroutine helpers: extended coroutines that run on the
// engine's frame loop (RadicalRoutine, StartExtendedCoroutine), the values they wait on
// (CoroutineReturn, WaitForAnimation) and the Radical hierarchy helpers. An extended coroutine
// waits on a yielded CoroutineReturn until it is finished, on a RadicalRoutine until it has ended,
// runs a yielded IEnumerator inside itself, and hands every other value (null, WaitForSeconds, a
// Coroutine ...) to the engine. Running coroutines are not saved with a level.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using RadicalUnityTools;
using UnityEngine;

/// <summary>A value an extended coroutine yields to wait until finished is true.</summary>
public class CoroutineReturn
{
    public virtual bool finished { get; set; }
    public virtual bool cancel { get; set; }
}

/// <summary>Waits until the object's animation (or the named clip of it) no longer plays.</summary>
public class WaitForAnimation : CoroutineReturn
{
    readonly GameObject go;
    readonly string name;

    public WaitForAnimation(GameObject go)
    {
        this.go = go;
    }

    public WaitForAnimation(GameObject go, string name)
    {
        this.go = go;
        this.name = name;
    }

    public override bool finished
    {
        get
        {
            if (go == null) return true;
            Animation a = go.animation;
            if (a == null) return true;
            return name == null ? !a.isPlaying : !a.IsPlaying(name);
        }
        set { }
    }
}

/// <summary>An extended coroutine, run on the engine's frame loop by Run().</summary>
public class RadicalRoutine
{
    IEnumerator routine;
    bool started;

    /// <summary>True once the coroutine has ended (or was cancelled).</summary>
    public bool finished;
    /// <summary>While true the coroutine doesn't go on.</summary>
    public bool paused;
    /// <summary>Set true to end the coroutine where it waits.</summary>
    public bool cancel;
    /// <summary>Kept apart from the saved coroutines (none are saved by this replacement).</summary>
    public bool dontSerialize;
    /// <summary>The object the coroutine belongs to: it ends when that engine object is destroyed, and
    /// RadicalRoutineHelper.PauseObjectCoroutines pauses it with the object.</summary>
    public object trackedObject;

    public static RadicalRoutine Create(IEnumerator enumerator)
    {
        return new RadicalRoutine { routine = enumerator };
    }

    /// <summary>The coroutine that target's method of that name returns for parms.</summary>
    public static RadicalRoutine Create(object target, string method, object[] parms)
    {
        var r = new RadicalRoutine { trackedObject = target };
        r.routine = ExtendedCoroutines.Invoke(target, method, parms);
        if (r.routine == null) r.finished = true;
        return r;
    }

    /// <summary>Starts the coroutine on the frame loop (once).</summary>
    public void Run()
    {
        if (started || finished) return;
        started = true;
        RadicalRoutineHelper.Current.Run(this);
    }

    public void Cancel()
    {
        cancel = true;
    }

    internal IEnumerator Loop()
    {
        IEnumerator e = ExtendedCoroutines.Drive(routine, this);
        while (true)
        {
            bool more;
            try { more = e.MoveNext(); }
            catch (Exception) { finished = true; throw; }
            if (!more) break;
            yield return e.Current;
        }
        finished = true;
    }

    internal bool Stopped
    {
        get
        {
            if (cancel) return true;
            var o = trackedObject as UnityEngine.Object;
            return !ReferenceEquals(o, null) && o == null;
        }
    }
}

public static class RadicalRoutineExtensions
{
    /// <summary>Runs the coroutine as an extended coroutine on mb; yield the result to wait for its end.</summary>
    public static Coroutine StartExtendedCoroutine(this MonoBehaviour mb, IEnumerator coroutine)
    {
        return mb.StartCoroutine(ExtendedCoroutines.Drive(coroutine, null));
    }

    /// <summary>Runs mb's coroutine method of that name as an extended coroutine.</summary>
    public static Coroutine StartExtendedCoroutine(this MonoBehaviour mb, string method, params object[] parms)
    {
        IEnumerator routine = ExtendedCoroutines.Invoke(mb, method, parms);
        if (routine == null) return null;
        return mb.StartCoroutine(ExtendedCoroutines.Drive(routine, null));
    }
}

internal static class ExtendedCoroutines
{
    internal static IEnumerator Invoke(object target, string method, object[] parms)
    {
        if (target == null || string.IsNullOrEmpty(method)) return null;
        parms = parms ?? new object[0];
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (m.Name != method || m.GetParameters().Length != parms.Length) continue;
                return m.Invoke(target, parms) as IEnumerator;
            }
        }
        Debug.LogError("Coroutine '" + method + "' couldn't be started!");
        return null;
    }

    /// <summary>The steps of an extended coroutine as the engine runs them.</summary>
    internal static IEnumerator Drive(IEnumerator root, RadicalRoutine owner)
    {
        if (root == null) yield break;
        var stack = new Stack<IEnumerator>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            if (owner != null)
            {
                if (owner.Stopped) yield break;
                if (owner.paused) { yield return null; continue; }
            }
            IEnumerator top = stack.Peek();
            if (!top.MoveNext())
            {
                stack.Pop();
                continue;
            }
            object current = top.Current;
            var wait = current as CoroutineReturn;
            if (wait != null)
            {
                while (!wait.finished && !wait.cancel)
                {
                    if (owner != null && owner.Stopped) yield break;
                    yield return null;
                }
                continue;
            }
            var other = current as RadicalRoutine;
            if (other != null)
            {
                while (!other.finished)
                {
                    if (owner != null && owner.Stopped) yield break;
                    yield return null;
                }
                continue;
            }
            var nested = current as IEnumerator;
            if (nested != null && !(current is CustomYieldInstruction))
            {
                stack.Push(nested);
                continue;
            }
            yield return current;
        }
    }
}

namespace RadicalUnityTools
{
    /// <summary>The engine object that runs RadicalRoutines (kept through level changes).</summary>
    public class RadicalRoutineHelper : MonoBehaviour
    {
        static RadicalRoutineHelper current;
        readonly List<RadicalRoutine> running = new List<RadicalRoutine>();

        public static RadicalRoutineHelper Current
        {
            get
            {
                if (current == null)
                {
                    var go = new GameObject("_RadicalRoutineHelper_");
                    DontDestroyOnLoad(go);
                    current = go.AddComponent<RadicalRoutineHelper>();
                }
                return current;
            }
        }

        internal void Run(RadicalRoutine routine)
        {
            running.Add(routine);
            StartCoroutine(Track(routine));
        }

        IEnumerator Track(RadicalRoutine routine)
        {
            yield return StartCoroutine(routine.Loop());
            routine.finished = true;
            running.Remove(routine);
        }

        /// <summary>Pauses (or resumes) the running coroutines that belong to obj.</summary>
        public void PauseObjectCoroutines(object obj, bool pause)
        {
            foreach (RadicalRoutine r in running)
                if (ReferenceEquals(r.trackedObject, obj)) r.paused = pause;
        }
    }
}

/// <summary>Hierarchy helpers.</summary>
public static class Radical
{
    /// <summary>A copy of prefab made a child of parent, keeping the prefab's local place.</summary>
    public static GameObject AddChild(this GameObject parent, Transform prefab)
    {
        var go = (GameObject)UnityEngine.Object.Instantiate(prefab.gameObject);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        return go;
    }

    public static GameObject AddChild(Transform parent, Transform prefab)
    {
        return AddChild(parent != null ? parent.gameObject : null, prefab);
    }

    /// <summary>Makes child a child of parent, keeping its local place.</summary>
    public static void SetParent(Transform child, Transform parent)
    {
        child.SetParent(parent, false);
    }

    public static void SetParent(this GameObject child, GameObject parent)
    {
        SetParent(child.transform, parent != null ? parent.transform : null);
    }

    public static void SetParent(Transform child, GameObject parent)
    {
        SetParent(child, parent != null ? parent.transform : null);
    }

    public static void SetParent(GameObject child, Transform parent)
    {
        SetParent(child.transform, parent);
    }
}
