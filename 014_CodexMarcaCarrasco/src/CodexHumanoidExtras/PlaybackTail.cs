using System;

namespace CodexHumanoidExtras
{
    /// <summary>
    /// Tracks native Animator blend-out. Clip and Human identity need not change; only elapsed time, external-visibility transition and sustained absence of all playing external clips are meaningful.
    /// </summary>
    internal sealed class PlaybackTail
    {
        /// <summary>
        /// Counts consecutive samples with no external clip after native end and first visibility;
        /// any visible sample resets it to zero.
        /// </summary>
        private int emptySamples;
        internal float Elapsed { get; private set; }
        internal bool Observed { get; private set; }
        internal bool NativeEnded { get; private set; }
        /// <summary>
        /// Restore needs two empty samples in a row, so a single frame where the clip briefly drops
        /// out of the clip info does not release the overrides early.
        /// </summary>
        internal bool CanRestore => NativeEnded && Observed && emptySamples >= 2;
        internal void EndNative() => NativeEnded = true;
        internal void Sample(float delta, bool visible)
        {
            // A negative or non-finite delta would corrupt Elapsed and the timeout, so it is
            // rejected rather than clamped.
            if (float.IsNaN(delta) || float.IsInfinity(delta) || delta < 0f) throw new ArgumentOutOfRangeException(nameof(delta));
            Elapsed += delta;
            Observed |= visible;
            emptySamples = NativeEnded && Observed && !visible ? emptySamples + 1 : 0;
        }
        /// <summary>
        /// With the 1.3 second clip this gives up after 1.3 * 4 + 2 = 7.2 seconds of sampled time.
        /// </summary>
        internal bool TimedOut(float duration) => Elapsed > duration * 4f + 2f;
    }
}
