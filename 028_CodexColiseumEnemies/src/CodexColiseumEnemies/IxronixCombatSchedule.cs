/*
 * Tracks engaged combat time and attack deadlines measured on that clock, and picks the next
 * action. Heal wins whenever the boss is hurt and its 60 s interval has passed. Otherwise the bomb
 * is preferred over the fan, and the fan over the lance.
 */
using System;
namespace CodexColiseumEnemies {
    internal sealed class IxronixCombatSchedule {
        internal const float HealInterval = 60f, ShotInterval = 8f, FanInterval = 16f;
        internal float CombatTime { get; private set; }
        internal float NextHeal { get; private set; } = HealInterval;
        /// <summary>
        /// The first shot, fan and bomb become possible after 3, 12 and 18 s of combat.
        /// </summary>
        private float _nextShot = 3f, _nextFan = 12f, _nextBomb = 18f;
        internal void Advance(float delta, bool engaged) { if (engaged) CombatTime += Math.Max(0f, delta); }
        internal IxronixAction Choose(bool engaged, bool alive, float health, float maximum, float distance, bool lineOfSight, bool nativeBlastAvailable = false) {
            if (!engaged || !alive || health <= 0f) return IxronixAction.None;
            if (health < maximum && CombatTime >= NextHeal) return IxronixAction.Heal;
            // _nextShot gates all three attacks together.
            if (!lineOfSight || distance < .25f || distance > 16f || CombatTime < _nextShot) return IxronixAction.None;
            if (nativeBlastAvailable && CombatTime >= _nextBomb) return IxronixAction.IceBomb;
            // A fan needs the target at least 3 m away; closer targets get the lance.
            if (distance >= 3f && CombatTime >= _nextFan) return IxronixAction.IceFan;
            return IxronixAction.IceLance;
        }
        internal void CastStarted(IxronixAction action) {
            if (action == IxronixAction.IceLance || action == IxronixAction.IceFan || action == IxronixAction.IceBomb) _nextShot = CombatTime + ShotInterval;
            if (action == IxronixAction.IceFan) _nextFan = CombatTime + FanInterval;
            // The bomb waits 20 s between uses.
            if (action == IxronixAction.IceBomb) _nextBomb = CombatTime + 20f;
        }
        /// <summary>
        /// Repeats the heal conditions at contact time, since health or life may have changed
        /// during the cast.
        /// </summary>
        internal bool CanCompleteHeal(bool alive, float health, float maximum) {
            return alive && health > 0f && health < maximum && CombatTime >= NextHeal;
        }
        internal void Healed() { NextHeal = CombatTime + HealInterval; }
    }
} // namespace
