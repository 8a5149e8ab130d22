/*
 * Replaces the game's walking and falling for the local player while its MorphController reports
 * flying. The constructor checks the camera, controller and reflected fall fields, takes a
 * FlightSettingsLease on the animator and controller, clears the private fall cache and zeroes
 * movement animation. Each frame, SetInput stores the stick value and Tick moves the
 * CharacterController along camera-relative axes. The Harmony prefixes skip native input,
 * movement, slope rotation and fall damage while flying, and pass the input-locked flag to
 * ReadFlightInput. Dispose clears the fall cache again and releases the lease once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CodexMetamorfo;

internal sealed class RavenFlight : IDisposable
{
    /// <summary>
    /// The float fields of Character's private fall state, looked up by name; ResetFall writes 0
    /// into each.
    /// </summary>
    static readonly string[] FallFloats = { "m_fallStrength", "m_fallingTriggerTime",
        "m_slidingStrength", "m_lastFallingYVel", "m_lastSlopeCastYVel" };
    /// <summary>
    /// An unknown name leaves a null entry here instead of throwing, which the constructor checks
    /// before writing any field.
    /// </summary>
    static readonly System.Reflection.FieldInfo[] FloatFields = Array.ConvertAll(FallFloats, n =>
        AccessTools.Field(typeof(Character), n));
    static readonly System.Reflection.FieldInfo Falling = AccessTools.Field(typeof(Character), "m_falling");
    static readonly System.Reflection.FieldInfo Sliding = AccessTools.Field(typeof(Character), "m_sliding");
    static readonly System.Reflection.FieldInfo FallInput =
        AccessTools.Field(typeof(Character), "m_fallingMoveInput");
    static readonly System.Reflection.FieldInfo FallPosition =
        AccessTools.Field(typeof(Character), "m_lastFallingYPos");
    readonly Character owner;
    readonly Animator animator;
    readonly CharacterController controller;
    readonly FlightSettingsLease settings;
    Vector2 input;
    /// <summary>
    /// Starting at -10 makes the freshness test in Tick fail until SetInput runs, so early ticks
    /// use zero input.
    /// </summary>
    int inputFrame = -10;
    bool disposed;
    internal bool Active => !disposed;

    internal RavenFlight(Character player)
    {
        owner = player;
        animator = player.Animator;
        controller = player.CharacterController;
        // These checks run before the lease is created, so a failure leaves animator and
        // controller untouched.
        if (animator == null || controller == null || !controller.enabled ||
            player.CharacterCamera?.CameraScript == null)
            throw new InvalidOperationException("Native camera/controller unavailable for flight");
        if (Array.Exists(FloatFields, f => f == null) || Falling == null || Sliding == null ||
            FallInput == null || FallPosition == null)
            throw new MissingFieldException("Native fall cache layout changed");
        settings = new FlightSettingsLease(animator, controller);
        // If any reset step throws, Dispose resets the fall state and releases the lease before
        // the exception is rethrown.
        try
        {
            ResetFall();
            owner.SetAnimMove(0, 0);
            owner.SprintInput(false);
            animator.SetFloat("moveSide", 0f);
            animator.SetFloat("moveForward", 0f);
        }
        catch { Dispose(); throw; }
    }

    internal void SetInput(Vector2 value)
    { input = value; inputFrame = Time.frameCount; }

    internal void Tick(GameObject visual, bool allow, bool paused)
    {
        // A vanished owner or disabled controller throws rather than returning quietly, so the
        // caller sees the failure.
        if (disposed || owner == null || animator == null || controller == null || !controller.enabled)
            throw new InvalidOperationException("Flight owner disappeared");
        Camera camera = owner.CharacterCamera?.CameraScript;
        if (camera == null) throw new InvalidOperationException("Flight camera disappeared");
        // Input counts only if SetInput ran this frame or the one before: stored on frame 100, it
        // is used on frames 100 and 101 and becomes zero on 102.
        Vector2 requestedInput = allow && !paused && Time.frameCount - inputFrame <= 1
            ? input : Vector2.zero;
        Vector3 forward = camera.transform.forward, right = camera.transform.right;
        FlightMovement.Move(controller, FlightMovement.Requested(forward, right, requestedInput,
            paused ? 0 : Time.deltaTime));
        if (visual != null)
        {
            // The visual sits 0.9 units above its parent and faces along the camera's forward.
            visual.transform.localPosition = Vector3.up * 0.9f;
            visual.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
        }
    }

    void ResetFall()
    {
        if (owner == null) return;
        foreach (var field in FloatFields)
            field.SetValue(owner, 0f);
        Falling.SetValue(owner, false); Sliding.SetValue(owner, false);
        FallInput.SetValue(owner, Vector2.zero);
        // The current height is stored as the last falling Y position, next to the zeroed fall
        // values.
        FallPosition.SetValue(owner, owner.transform.position.y);
        // Animator parameters are set only on an initialized animator.
        if (animator != null && animator.isInitialized)
        { animator.SetBool("Falling", false); animator.SetBool("Sliding", false); }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true; input = Vector2.zero;
        // finally releases the lease even when ResetFall throws.
        try { ResetFall(); } finally { settings.Dispose(); }
    }
}

[HarmonyPatch(typeof(LocalCharacterControl), "DetectMovementInputs")]
internal static class RavenMovementInput
{
    /// <summary>
    /// Harmony injects the patched instance's private fields through the triple-underscore
    /// parameters; returning false skips the original method.
    /// </summary>
    static bool Prefix(Character ___m_character, bool ___InputLocked, ref Vector2 ___m_moveInput,
        ref Vector3 ___m_modifMoveInput, ref Vector3 ___m_localMovementVector)
    {
        var morph = ___m_character?.GetComponent<MorphController>();
        if (morph?.IsFlying != true) return true;
        // The native movement vectors are zeroed so nothing left from the last walking frame is
        // used while flying.
        ___m_moveInput = Vector2.zero;
        ___m_modifMoveInput = ___m_localMovementVector = Vector3.zero;
        morph.ReadFlightInput(___InputLocked);
        return false;
    }
}
[HarmonyPatch(typeof(LocalCharacterControl), "UpdateMovement")]
internal static class RavenNativeMovement
{
    /// <summary>
    /// A null character lets the original run.
    /// </summary>
    static bool Prefix(Character ___m_character) =>
        ___m_character == null || ___m_character.GetComponent<MorphController>()?.IsFlying != true;
}
[HarmonyPatch(typeof(Character), "UpdateSlopeRotation")]
internal static class RavenNativeGravity
{
    /// <summary>
    /// Remote characters always keep the native method; only a flying local player skips it.
    /// </summary>
    static bool Prefix(Character __instance) => !__instance.IsLocalPlayer ||
        __instance.GetComponent<MorphController>()?.IsFlying != true;
}
[HarmonyPatch(typeof(Character), "TryFallingDamage")]
internal static class RavenFallDamage
{
    static bool Prefix(Character __instance) => !__instance.IsLocalPlayer ||
        __instance.GetComponent<MorphController>()?.IsFlying != true;
}
