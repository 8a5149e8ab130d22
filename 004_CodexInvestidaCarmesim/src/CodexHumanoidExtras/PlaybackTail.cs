/*
 * Tracks a playback past its native end. Sample accumulates time and visibility, and CanRestore
 * turns true once the native part has ended, the output was seen at least once, and the two latest
 * samples after both show it gone.
 */
using System;

namespace CodexHumanoidExtras
{
    /// <summary>
    /// One-frame completion, sampling monotonicity, and exact artifact visibility returns.
    /// </summary>
    internal sealed class PlaybackTail
    {
        int emptySamples;

        internal float Elapsed { get; private set; }
        internal bool Observed { get; private set; }
        internal bool NativeEnded { get; private set; }
        internal bool CanRestore { get { return NativeEnded && Observed && emptySamples >= 2; } }

        internal void EndNative()
        {
            NativeEnded = true;
        }

        internal void Sample(float delta, bool visible)
        {
            if (delta < 0f || float.IsNaN(delta) || float.IsInfinity(delta)) throw new ArgumentOutOfRangeException("delta");
            Elapsed += delta;
            Observed |= visible;
            emptySamples = NativeEnded && Observed && !visible ? emptySamples + 1 : 0;
        }

        internal bool TimedOut(float duration)
        {
            // E.g. a 1.5666667 s duration times out past about 8.27 s.
            return Elapsed > duration * 4f + 2f;
        }
    }
}
