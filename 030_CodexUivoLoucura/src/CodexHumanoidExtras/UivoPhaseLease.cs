using System;
using System.Collections.Generic;

namespace CodexHumanoidExtras
{
    // Playback may only be restored after the native end, once presence was observed
    // and then missed on two consecutive samples; a single empty frame is ignored.
    internal sealed class PlaybackTail
    {
        /// <summary>
        /// Counts consecutive invisible samples after the native end; any visible sample, or a
        /// sample before the end or before presence was seen, resets it to zero.
        /// </summary>
        private int emptySamples;
        internal float Elapsed { get; private set; }
        internal bool Observed { get; private set; }
        internal bool NativeEnded { get; private set; }

        internal bool CanRestore
        {
            get { return NativeEnded && Observed && emptySamples >= 2; }
        }

        internal void EndNative()
        {
            NativeEnded = true;
        }

        internal void Sample(float delta, bool visible)
        {
            // Rejects NaN, infinite and negative deltas so Elapsed can only grow by finite amounts
            // and TimedOut stays meaningful.
            if (float.IsNaN(delta) || float.IsInfinity(delta) || delta < 0f)
                throw new ArgumentOutOfRangeException("delta");
            Elapsed += delta;
            // Sticky: once any sample was visible, Observed never returns to false for this
            // instance.
            Observed |= visible;
            emptySamples = NativeEnded && Observed && !visible
                ? emptySamples + 1
                : 0;
        }

        internal bool TimedOut(float duration)
        {
            // Limit is four times the duration plus two seconds, e.g. a duration of 1.5 gives a
            // cutoff once Elapsed passes 8.
            return Elapsed > duration * 4f + 2f;
        }
    }

    // Each setter call returns void, so a partial apply offers no handle to back out:
    // this records how far it got — even when the Nth call throws — and undoes in reverse.
    internal sealed class OverrideLease
    {
        private readonly Action<int, bool> _apply;
        /// <summary>
        /// Set before each apply call, so an index whose apply threw still counts as held and is
        /// undone by Release.
        /// </summary>
        private int _attempted; // currently-held indices are 0.._attempted-1

        internal bool Active
        {
            get { return _attempted > 0; }
        }

        internal OverrideLease(Action<int, bool> apply)
        {
            _apply = apply ?? throw new ArgumentNullException("apply");
        }

        internal void Acquire(int count)
        {
            // A second Acquire while any index is still held, including indices left after a
            // failed Release, is refused; a count below one is also refused.
            if (Active || count < 1)
                throw new InvalidOperationException("Invalid override lease");
            try
            {
                for (int i = 0; i < count; i++)
                {
                    _attempted = i + 1;
                    _apply(i, true);
                }
            }
            catch (Exception ex)
            {
                // If the undo also fails, both the apply fault and the release fault are raised
                // together; otherwise the original exception is rethrown unchanged.
                try { Release(); }
                catch (Exception release) { throw new AggregateException(ex, release); }
                throw;
            }
        }

        // Indices up to the highest one that failed stay tracked for a later retry.
        // All failures are surfaced together, not just the first.
        internal void Release()
        {
            List<Exception> faults = new List<Exception>();
            int failedMax = 0;
            // Walks from the highest held index down to zero so overrides are undone in the
            // reverse of the order they were applied.
            for (int i = _attempted - 1; i >= 0; i--)
            {
                try { _apply(i, false); }
                catch (Exception ex)
                {
                    if (i + 1 > failedMax)
                        failedMax = i + 1;
                    faults.Add(ex);
                }
            }
            // Zero when every undo succeeded, which makes Active false; otherwise indices above
            // the highest failure are dropped from tracking.
            _attempted = failedMax;
            if (faults.Count > 0)
                throw new AggregateException("Override restoration failed", faults);
        }
    }
}
