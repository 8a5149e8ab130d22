/*
 * Holds the tuning numbers for the forms, along with pure checks built on them. Those checks cover
 * attack damage and impact by slot, resizing a resource pool when its maximum changes, and whether
 * a target stands inside a strike zone.
 */
using System;

namespace CodexMetamorfo
{
public static class MorphRules
{
    public const float GiantScale = 1.50f;
    public const float Cooldown = 200f;
    public const float GiantVitalBonus = 0.50f;
    public const float GiantResistance = 20f;
    public const float GiantImpactResistance = 200f;
    public const float GiantMovementBonus = 0.20f;
    public const float TrollHealthBonus = 1.50f;
    public const float TrollStaminaBonus = -0.50f;
    public const float TrollResistance = 30f;
    public const float WolfMovementBonus = 3.50f;
    public const float WolfHealthBonus = -0.50f;
    public const float WolfBiteDamage = 80f;
    public const float WolfBiteImpact = 35f;
    /// <summary>
    /// Slot 0 gives 150 damage and 70 impact, slot 1 gives 200 and 200, and any other slot gives
    /// zero.
    /// </summary>
    public static float Damage(int attack) { return attack == 0 ? 150f : attack == 1 ? 200f : 0f; }
    public static float Impact(int attack) { return attack == 0 ? 70f : attack == 1 ? 200f : 0f; }
    public static float ResizePool(float current, float oldMaximum, float newMaximum)
    {
        if (float.IsNaN(current) || float.IsInfinity(current) || oldMaximum <= 0f || newMaximum <= 0f
            || float.IsNaN(oldMaximum) || float.IsInfinity(oldMaximum) || float.IsNaN(newMaximum) || float.IsInfinity(newMaximum))
            return 0f;
        // The fill fraction is kept: 50 of 100 resized to a maximum of 250 gives 125. The fraction
        // is clamped to 0–1, and invalid input gives 0.
        return Math.Max(0f, Math.Min(1f, current / oldMaximum)) * newMaximum;
    }
    public static bool InStrike(float distance, float height, float angle, bool clear)
    {
        // A target is in reach within 3.5 units, within 2.8 units of height either way, within 75
        // degrees of facing, and only with a clear line.
        return distance >= 0f && distance <= 3.5f && Math.Abs(height) <= 2.8f && angle >= 0f && angle <= 75f && clear;
    }
}
}
