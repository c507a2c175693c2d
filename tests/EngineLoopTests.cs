/*
 * Records a component's lifecycle calls, with frame numbers, and checks that one engine loop run
 * follows Unity's order: Awake, Start, Update, a timed coroutine resuming, and OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class EngineLoopTests
{
    class Recorder : MonoBehaviour
    {
        public List<string> log = new List<string>();

        void Awake() { log.Add("Awake"); }
        /// <summary>
        /// The coroutine's first step runs at once inside Start, so "wait@1" comes before frame 1's
        /// Update.
        /// </summary>
        void Start() { log.Add("Start@" + Time.frameCount); StartCoroutine(Wait()); }
        void Update() { log.Add("Update@" + Time.frameCount); }
        void OnDestroy() { log.Add("OnDestroy"); }

        IEnumerator Wait()
        {
            log.Add("wait@" + Time.frameCount);
            yield return new WaitForSeconds(0.1f);
            log.Add("waited@" + Time.frameCount);
        }
    }

    [Fact]
    public void AwakeStartUpdateAndAWaitingCoroutineRunInUnitysOrder()
    {
        EngineLoop.Reset();
        GameObject go = new GameObject("recorder");
        Recorder r = go.AddComponent<Recorder>();
        // Awake runs inside AddComponent, before any frame has run.
        Assert.Equal(new[] { "Awake" }, r.log);

        EngineLoop.Run(4);
        Object.Destroy(go);
        // Destroy takes effect at the end of this frame, so frame 5 still logs Update before
        // OnDestroy.
        EngineLoop.Frame();

        // 0.1 s is three frames of 1/30 s: the coroutine started in frame 1 resumes in frame 4, after Update.
        Assert.Equal(new[] {
            "Awake", "Start@1", "wait@1", "Update@1", "Update@2", "Update@3", "Update@4", "waited@4",
            "Update@5", "OnDestroy" }, r.log);
        Assert.True(go == null);
    }
}
