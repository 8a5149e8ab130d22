/*
 * Two small state holders for overriding a playback. PlaybackTail accumulates time and visibility
 * samples to decide when the override may end or has overrun. OverrideLease applies numbered
 * overrides in order and undoes them in reverse, keeping enough state to retry a failed undo.
 */
using System;
using System.Collections.Generic;

namespace CodexHumanoidExtras
{
    internal sealed class PlaybackTail
    {
        int emptySamples;
        internal float Elapsed { get; private set; }
        internal bool Observed { get; private set; }
        internal bool NativeEnded { get; private set; }
        /// <summary>
        /// Needs EndNative, at least one visible sample ever, then two invisible samples in a row
        /// after the end; any visible sample resets the run.
        /// </summary>
        internal bool CanRestore => NativeEnded && Observed && emptySamples >= 2;
        internal void EndNative() => NativeEnded = true;

        internal void Sample(float delta, bool visible)
        {
            if (float.IsNaN(delta) || float.IsInfinity(delta) || delta < 0f)
                throw new ArgumentOutOfRangeException("delta");
            Elapsed += delta;
            Observed |= visible;
            emptySamples = NativeEnded && Observed && !visible ? emptySamples + 1 : 0;
        }

        /// <summary>
        /// For duration 1, this is true once Elapsed exceeds 6.
        /// </summary>
        internal bool TimedOut(float duration) => Elapsed > duration * 4f + 2f;
    }

    internal sealed class OverrideLease
    {
        readonly Action<int, bool> _apply;
        int _attempted;
        internal bool Active => _attempted > 0;
        internal OverrideLease(Action<int, bool> apply) { _apply = apply ?? throw new ArgumentNullException("apply"); }

        internal void Acquire(int count)
        {
            if (Active || count < 1) throw new InvalidOperationException("Invalid override lease");
            try
            {
                // Counting before each call means an index whose apply throws is undone too.
                for (int i = 0; i < count; i++) { _attempted = i + 1; _apply(i, true); }
            }
            catch (Exception error)
            {
                // Rolls back what was applied, then rethrows the original error, or combines it
                // with the rollback error if that fails too.
                try { Release(); }
                catch (Exception cleanup) { throw new AggregateException(error, cleanup); }
                throw;
            }
        }

        internal void Release()
        {
            var failures = new List<Exception>();
            int retryCount = 0;
            for (int i = _attempted - 1; i >= 0; i--)
            {
                try { _apply(i, false); }
                catch (Exception error)
                {
                    // With three applied and index 1 failing, _attempted becomes 2, so Active
                    // stays true and a later Release retries 1 and 0.
                    retryCount = Math.Max(retryCount, i + 1);
                    failures.Add(error);
                }
            }
            _attempted = retryCount;
            if (failures.Count > 0) throw new AggregateException("Override restoration failed", failures);
        }
    }
}
