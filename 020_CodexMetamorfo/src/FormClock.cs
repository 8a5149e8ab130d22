/*
 * Tracks the active form, its 30-second lifetime, and at most one timed attack with a single
 * contact moment. Step advances the timers from the frame time and ends the form when the lifetime
 * reaches zero. Once an attack's contact time passes, its index is held until TakeContact reads
 * and clears it, so each attack reports contact once. End returns to Human and clears any attack.
 */
using System;

namespace CodexMetamorfo
{
public sealed class FormClock
{
    public const float Duration = 30f;
    private float contactRemaining;
    private bool contactSent;
    private int contactAttack = -1;
    public FormKind Kind { get; private set; }
    public float Remaining { get; private set; }
    public int Attack { get; private set; } = -1;
    public float AttackRemaining { get; private set; }
    public bool Active => Kind != FormKind.Human;
    public void Begin(FormKind kind)
    {
        // Human and any other kind are rejected. Beginning a form first ends the current one, so
        // the full duration restarts.
        if (kind != FormKind.Troll && kind != FormKind.Giant && kind != FormKind.Wolf && kind != FormKind.Raven) throw new ArgumentOutOfRangeException("kind");
        End();
        Kind = kind;
        Remaining = Duration;
    }
    public bool Step(float elapsed, bool paused)
    {
        if (!Active || paused || float.IsNaN(elapsed) || float.IsInfinity(elapsed) || elapsed <= 0f) return false;
        Remaining = Math.Max(0f, Remaining - elapsed);
        if (Remaining <= 0f) { End(); return true; }
        // contactSent stops a second report within one attack. For example, duration 1 with the
        // default contact reports after 0.5 seconds.
        if (Attack >= 0 && !contactSent && (contactRemaining -= elapsed) <= 0f) { contactAttack = Attack; contactSent = true; }
        AttackRemaining = Math.Max(0f, AttackRemaining - elapsed);
        if (AttackRemaining <= 0f) Attack = -1;
        return false;
    }
    public bool BeginAttack(int index, float duration, float? contactAt = null)
    {
        float contact = contactAt ?? duration * 0.5f;
        // Only troll and wolf attack, one attack at a time, with index 0 or 1 and a contact time
        // inside the duration.
        if ((Kind != FormKind.Troll && Kind != FormKind.Wolf) || Attack >= 0 || index < 0 || index > 1
            || float.IsNaN(contact) || float.IsInfinity(contact) || contact < 0f || contact > duration
            || float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0f) return false;
        Attack = index; AttackRemaining = duration; contactRemaining = contact; contactSent = false; contactAttack = -1;
        return true;
    }
    public int TakeContact() { int result = contactAttack; contactAttack = -1; return result; }
    public void CancelAttack() { Attack = contactAttack = -1; AttackRemaining = contactRemaining = 0f; contactSent = false; }
    public void End() { Kind = FormKind.Human; Remaining = 0f; CancelAttack(); }
}
}
