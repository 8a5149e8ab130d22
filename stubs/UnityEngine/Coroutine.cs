// Stand-in for Unity's coroutines and yield instructions, stepped by the engine's frame loop.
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
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting { get { return Time.realtimeSinceStartup < until; } }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return !predicate(); } }
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return predicate(); } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private float resumeAt = -1f;
        private Coroutine waitingOn;
        private int lastStepFrame = -1;
        internal bool Done { get; private set; }
        internal IEnumerator Routine { get; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            Routine = routine;
            stack.Push(routine);
        }

        internal void Stop() { Done = true; stack.Clear(); }

        // Advances the routine until it yields something that waits; called once a frame.
        internal void Step()
        {
            if (Done || lastStepFrame == Time.frameCount) return;
            lastStepFrame = Time.frameCount;
            if (resumeAt >= 0f && Time.time < resumeAt - 1e-5f) return;
            resumeAt = -1f;
            if (waitingOn != null && !waitingOn.Done) return;
            waitingOn = null;
            while (stack.Count > 0 && !Done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(); break; }
                if (Done) break; // the routine stopped itself (StopAllCoroutines) while running
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) { resumeAt = Time.time + w.seconds; return; }
                if (y is Coroutine c) { waitingOn = c; if (!c.Done) return; waitingOn = null; continue; }
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                // Unlike Unity, WaitForEndOfFrame does not resume later in the same frame, and
                // WaitForFixedUpdate is not tied to the fixed-step loop.
                return; // null, WaitForEndOfFrame, WaitForFixedUpdate: the next frame
            }
            if (stack.Count == 0) { Done = true; owner.coroutines.Remove(this); }
        }
    }
}
