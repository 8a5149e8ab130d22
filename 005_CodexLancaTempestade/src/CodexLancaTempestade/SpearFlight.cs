/*
 * Returns one frame's spear travel, `Speed * dt`, capped at the distance left to Range; example:
 * at 34 m with dt 0.1 it returns 1 m rather than 2.8 m.
 */
using System;
namespace CodexLancaTempestade
{
    internal static class SpearFlight
    {
        internal const float Range = 35, Speed = 28, Radius = .32f;
        internal const float Damage = 150, Impact = 60;
        internal static float Step(float distance, float dt)
        {
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0 || distance >= Range) return 0;
            return Math.Min(Speed * dt, Math.Max(0, Range - distance));
        }
    }
}
