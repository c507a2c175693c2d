// Stand-in for the Unity engine: coroutine handles and the things a coroutine can wait for.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, FixedUpdate, EndOfFrame, Other, Poll }

        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal string methodName;
        internal bool done;
        internal Wait wait;
        internal double resumeTime;
        internal int stepFrame;
        internal Func<bool> poll;
        internal readonly List<Coroutine> waiters = new List<Coroutine>();

        internal Coroutine() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        internal float progressValue;

        public bool isDone { get { return done; } }
        public float progress { get { return done ? 1f : progressValue; } }
        public int priority { get; set; }
    }
}
