/*
 * Fixed boss stats and the health-and-distance rules for moving and firing. Defensive means alive
 * but below half health, which is under 1000 of 2000.
 */
using UnityEngine;
using CodexFendaHostil;
namespace CodexColiseumEnemies { internal static class IxronixBossRules {
    internal const float Health = 2000f, VisualScale = 1.75f, Speed = 7.5f, Height = 1.95f * VisualScale,
        Radius = .7f, BlastRadius = 3f, BlastDamage = 34f, BlastImpact = 30f;
    internal static bool Defensive(float health, float maximum) { return health > 0f && maximum > 0f && health < maximum * .5f; }
    internal static int Movement(float health, float maximum, float distance, bool visible) {
        // A defensive boss backs away under 8 m, closes in past 11 m or when it can't see the
        // target, and otherwise holds.
        if (Defensive(health, maximum)) { if (distance < 8f) return -1; if (distance > 11f || !visible) return 1; return 0; }
        // At full strength it holds only within 4.5 m with sight, and otherwise advances.
        if (distance > 4.5f || visible) { if (!(distance > 4.5f) && visible) return 0; return 1; }
        return 1;
    }
    internal static bool CanFire(float health, float maximum, float distance) {
        return Defensive(health, maximum) ? distance >= 8f : distance <= 6f;
    }
} }
