/*
 * Turns the furthest clip progress seen in one cast into two one-way events: Started once progress
 * reaches 0.025, and one strike at 0.25. After Cancel, progress freezes and neither event fires
 * again.
 */
using System;
namespace CodexLancaTempestade
{
    internal sealed class SpearTimeline
    {
        internal const float StartAt = 0.025f;
        internal const float StrikeAt = 0.25f;
        float progress; bool struck; bool cancelled;
        internal bool Started => !cancelled && progress >= StartAt;
        internal void Observe(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0)
                throw new ArgumentOutOfRangeException("value");
            if (!cancelled) progress = Math.Max(progress, value);
        }
        internal bool TryStrike()
        {
            if (cancelled || struck || progress < StrikeAt) return false;
            struck = true; return true;
        }
        internal void Cancel() { cancelled = true; }
    }
}
