/*
 * Two helpers for temporary animation overrides. PlaybackTail accumulates time and visibility
 * samples to decide when a played clip has blended out. OverrideLease applies a numbered set of
 * changes through one callback and undoes them in reverse, tracking how many may still be in
 * place.
 */
using System;
using System.Collections.Generic;

namespace CodexHumanoidExtras
{
    internal sealed class PlaybackTail
    {
        internal float Elapsed { get; private set; }
        internal bool Observed { get; private set; }
        internal bool NativeEnded { get; private set; }
        /// <summary>
        /// Requires the native end, at least one visible sample, and two consecutive invisible
        /// samples after both conditions held. Any other sample resets the count.
        /// </summary>
        internal bool CanRestore { get { return NativeEnded && Observed && emptySamples >= 2; } }
        private int emptySamples;

        internal void EndNative() { NativeEnded = true; }

        internal void Sample(float delta, bool visible)
        {
            if (float.IsNaN(delta) || float.IsInfinity(delta) || delta < 0f)
            {
                throw new ArgumentOutOfRangeException("delta");
            }

            Elapsed += delta;
            Observed |= visible;
            emptySamples = NativeEnded && Observed && !visible ? emptySamples + 1 : 0;
        }

        internal bool TimedOut(float duration) { return Elapsed > duration * 4f + 2f; }
    }

    internal sealed class OverrideLease
    {
        private readonly Action<int, bool> _apply;
        private int _attempted;

        internal bool Active { get { return _attempted > 0; } }

        internal OverrideLease(Action<int, bool> apply)
        {
            _apply = apply ?? throw new ArgumentNullException("apply");
        }

        internal void Acquire(int count)
        {
            // A second Acquire throws while any change is still applied.
            if (Active || count < 1) throw new InvalidOperationException("Invalid override lease");
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // The counter is set before each call, so an apply that throws is included in
                    // the rollback.
                    _attempted = i + 1;
                    _apply(i, true);
                }
            }
            catch (Exception failure)
            {
                try { Release(); }
                catch (Exception cleanup)
                {
                    // If the rollback also fails, both exceptions are thrown together.
                    throw new AggregateException(failure, cleanup);
                }
                throw;
            }
        }

        internal void Release()
        {
            List<Exception> failures = new List<Exception>();
            int remaining = 0;
            // Undoes in reverse order and continues past failures.
            for (int i = _attempted - 1; i >= 0; i--)
            {
                try { _apply(i, false); }
                catch (Exception failure)
                {
                    // The counter becomes the highest failed index plus one. Failures at 0 and 2
                    // of 3 leave 3, so Active stays true and the next Release retries all three.
                    remaining = Math.Max(remaining, i + 1);
                    failures.Add(failure);
                }
            }
            _attempted = remaining;
            if (failures.Count > 0)
            {
                throw new AggregateException("Override restoration failed", failures);
            }
        }
    }
}
