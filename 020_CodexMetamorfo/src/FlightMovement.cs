/*
 * Turns stick input into a per-frame flight displacement and applies it through a
 * CharacterController. Requested scales input by Speed (8 units per second) times a frame time
 * limited by StepTime. Move splits the result into short sub-steps. FlightSettingsLease changes
 * the animator and controller settings while it lives and puts them back on Dispose.
 */
using System;
using UnityEngine;

namespace CodexMetamorfo
{
public static class FlightMovement
{
    public const float Speed = 8f;
    public static float StepTime(float value)
    {
        // Invalid or non-positive frame times give zero. Long frames are capped at 0.05 seconds,
        // so one frame moves at most 8 × 0.05 = 0.4 units.
        return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 0f : Mathf.Min(value, 0.05f);
    }
    public static Vector3 Requested(Vector3 forward, Vector3 right, Vector2 input, float elapsed)
    {
        if (float.IsNaN(input.x) || float.IsNaN(input.y) || float.IsInfinity(input.x) || float.IsInfinity(input.y)) return Vector3.zero;
        input = Vector2.ClampMagnitude(input, 1f);
        if (input.sqrMagnitude < 0.01f) return Vector3.zero;
        // Right is flattened onto the ground plane but forward is not, so height changes come only
        // from where forward points. The sum is capped at length 1, so diagonal input is not
        // faster.
        return Vector3.ClampMagnitude(forward.normalized * input.y + Vector3.ProjectOnPlane(right, Vector3.up).normalized * input.x, 1f)
            * 8f * StepTime(elapsed);
    }
    public static void Move(CharacterController controller, Vector3 displacement)
    {
        if (controller == null || !controller.enabled || displacement.sqrMagnitude < 0.000001f) return;
        // Sub-steps are about 0.15 units, from 1 to 8 of them. A 0.4 displacement becomes 3 moves
        // of about 0.133.
        int steps = Mathf.Clamp(Mathf.CeilToInt(displacement.magnitude / 0.15f), 1, 8);
        Vector3 part = displacement / steps;
        for (int i = 0; i < steps; i++) controller.Move(part);
    }
}

public sealed class FlightSettingsLease : IDisposable
{
    private readonly Animator animator;
    private readonly CharacterController controller;
    private readonly bool rootMotion;
    private readonly float stepOffset;
    private bool disposed;
    public FlightSettingsLease(Animator value, CharacterController capsule)
    {
        if (value == null || capsule == null || !capsule.enabled) throw new InvalidOperationException("Flight settings unavailable");
        animator = value; controller = capsule; rootMotion = animator.applyRootMotion; stepOffset = controller.stepOffset;
        // Root motion is switched off and the step offset zeroed for the lease's lifetime. Dispose
        // restores them at most once.
        animator.applyRootMotion = false; controller.stepOffset = 0f;
    }
    public void Dispose()
    {
        if (disposed) return; disposed = true;
        if (animator != null) animator.applyRootMotion = rootMotion;
        // The old step offset comes back only if the value is still zero, so a value other code
        // set meanwhile is kept.
        if (controller != null && controller.stepOffset == 0f) controller.stepOffset = stepOffset;
    }
}
}
