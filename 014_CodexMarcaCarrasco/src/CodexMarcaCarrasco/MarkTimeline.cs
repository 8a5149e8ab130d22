/*
 * A one-way gate over normalized clip time: Started from 1/39, a single release from 7/39, and
 * Cancel shuts both off for good.
 */
using System;
namespace CodexMarcaCarrasco
{
    internal sealed class MarkTimeline
    {
        internal const float CastAt = 1f / 39f, ReleaseAt = 7f / 39f;
        private float progress; private bool released, cancelled;
        internal bool Started => !cancelled && progress >= CastAt;
        /// <summary>
        /// Bad values throw, and progress never decreases.
        /// </summary>
        internal void Observe(float value) { if (float.IsNaN(value) || float.IsInfinity(value) || value < 0) throw new ArgumentOutOfRangeException(nameof(value)); if (!cancelled) progress = Math.Max(progress, value); }
        internal bool TryRelease() { if (cancelled || released || progress < ReleaseAt) return false; released = true; return true; }
        internal void Cancel() => cancelled = true;
    }
}
