/*
 * Drives one local player's change into a giant, troll, wolf or raven form and back. Toggle ends
 * any current form and, unless the same form was requested, builds the new one. That means handing
 * the visuals to VisualLease, applying MorphStats or starting RavenFlight, and starting FormClock.
 * Update checks that the form may continue, advances the clock, applies strike contact and steps
 * the wolf dash. LateUpdate refreshes visuals, moves the dash, ticks flight and chooses beast
 * animation from the player's motion. EndCore releases everything and runs on expiry, failure,
 * disable and destroy.
 */
using System.Collections.Generic;
using UnityEngine;
#pragma warning disable CS0618, CS0672

namespace CodexMetamorfo
{
/// <summary>
/// Order 10000 runs these callbacks after scripts with the default order.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class MorphController : MonoBehaviour
{
    private readonly FormClock clock = new FormClock();
    private readonly WolfDashClock wolfDash = new WolfDashClock();
    /// <summary>
    /// A buffer of the player's own mesh renderers, cleared and refilled on each scan.
    /// </summary>
    private readonly List<Renderer> native = new List<Renderer>();
    private Character player;
    private VisualLease appearance;
    private MorphStats attributes;
    private RavenFlight flight;
    private Animator nativeAnimator;
    private AnimatorCullingMode originalCulling;
    private Animation beastAnimation;
    private string clip;
    /// <summary>
    /// Unscaled time after which the native renderers are scanned again.
    /// </summary>
    private float refresh;
    /// <summary>
    /// Becomes true only after a frame with no attack or interact button held, so the press that
    /// started the form is not read as an attack.
    /// </summary>
    private bool inputArmed;
    private Vector3 previousPosition;
    private Vector3 dashDirection;
    /// <summary>
    /// Dash distance computed in Update and consumed once in LateUpdate.
    /// </summary>
    private float pendingDashStep;
    /// <summary>
    /// Re-entry guard: Toggle is ignored while a change or an end is running.
    /// </summary>
    private bool changing;

    public FormKind Kind { get { return clock.Kind; } }
    internal bool IsBeast { get { return Kind == FormKind.Troll || Kind == FormKind.Wolf || Kind == FormKind.Raven; } }
    internal bool IsFlying { get { return Kind == FormKind.Raven && flight != null && flight.Active; } }
    /// <summary>
    /// A form can start only for the live, initialized local player, with animator and default
    /// visuals ready and level loading finished.
    /// </summary>
    internal bool CanUse { get {
        return player != null && player.IsLocalPlayer && player.IsPhotonPlayerLocal && player.Alive
            && player.Initialized && player.Animator != null && player.Animator.isInitialized
            && player.Visuals != null && player.Visuals.DefaultVisualsInitialized
            && NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone;
    } }

    internal void Bind(Character value) { player = value; }

    internal void Toggle(FormKind kind)
    {
        if (changing || !CanUse) return;
        changing = true;
        try { ToggleCore(kind); }
        finally { changing = false; }
    }

    private void ToggleCore(FormKind kind)
    {
        // Casting the active form again only ends it. A different form ends the old one first.
        bool same = Kind == kind;
        End("recast/switch");
        if (same) return;
        // If any setup step throws, the catch logs it and End releases whatever was already
        // acquired.
        try
        {
            nativeAnimator = player.Animator;
            originalCulling = nativeAnimator.cullingMode;
            // The native animator is forced to animate even when culled. EndCore restores the
            // saved mode.
            nativeAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            appearance = new VisualLease(player.transform);
            Renderer[] renderers = NativeRenderers();
            if (kind == FormKind.Troll || kind == FormKind.Wolf || kind == FormKind.Raven)
            {
                if (kind == FormKind.Raven) appearance.Raven(RavenAssets.Prefab, renderers);
                else if (kind == FormKind.Wolf) appearance.Wolf(WolfAssets.Prefab, renderers);
                else appearance.Troll(TrollAssets.Prefab, renderers);
                beastAnimation = appearance.VisualRoot.GetComponentInChildren<Animation>(true);
                // Every listed clip must exist for that beast. A missing one throws, and the form
                // is torn down.
                foreach (string required in kind == FormKind.Raven ? new[] { "Fly" } : kind == FormKind.Wolf
                    ? new[] { "Idle", "Run", "Bite" } : new[] { "Idle", "Walk", "Attack0", "Attack3" })
                    if (beastAnimation == null || beastAnimation[required] == null) throw new System.InvalidOperationException("Troll clip absent: " + required);
            }
            else appearance.Giant(renderers);
            if (kind == FormKind.Raven) flight = new RavenFlight(player);
            else
            {
                attributes = new MorphStats(player);
                attributes.Apply(kind);
            }
            clock.Begin(kind);
            // Clearing inputArmed makes PollInputs wait for buttons to be released before reading
            // attacks.
            clip = null; refresh = 0f; inputArmed = false;
            previousPosition = player.transform.position;
            if (IsBeast) Play(kind == FormKind.Raven ? "Fly" : "Idle", false);
            Plugin.Log.LogMessage("[Metamorfo] BEGIN " + kind + ";30s;native meshes=" + renderers.Length
                + ";temporary native stats;controller/camera unchanged");
        }
        catch (System.Exception ex) { Plugin.Log.LogError("[Metamorfo] FORM_FAILED " + ex); End("failed setup"); }
    }
    private Renderer[] NativeRenderers()
    {
        native.Clear();
        // Only active mesh or skinned renderers that belong to this character count as native.
        // Renderers under the beast visual or a UI canvas are excluded.
        foreach (Renderer renderer in player.GetComponentsInChildren<Renderer>(true))
            if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
            if (renderer.gameObject.activeInHierarchy
                && (appearance == null || appearance.VisualRoot == null || !renderer.transform.IsChildOf(appearance.VisualRoot.transform))
                && renderer.GetComponentInParent<Character>() == player
                && renderer.GetComponentInParent<Canvas>() == null)
                native.Add(renderer);
        return native.ToArray();
    }
    internal bool CaptureInputs(bool locked)
    {
        NetworkLevelLoader loader = NetworkLevelLoader.Instance;
        CharacterUI ui = player != null ? player.CharacterUI : null;
        // A missing loader counts as paused, missing UI as menu focused, and a missing player as
        // casting, so absent objects block input.
        return InputPolicy.Capture(Kind, player != null && player.IsLocalPlayer && player.IsPhotonPlayerLocal,
            loader != null && loader.IsOverallLoadingDone && player != null && player.Alive && Global.GameplayInputAllowed,
            loader == null || loader.IsGameplayPaused, ui == null || ui.IsMenuFocused || ui.MenuMapsActive,
            ui != null && ui.IsDialogueInProgress, ui != null && ui.IsInputFieldFocused, player == null || player.IsCasting, locked);
    }

    internal void PollInputs(bool locked)
    {
        // Raven movement input is read separately through ReadFlightInput.
        if (Kind == FormKind.Raven) return;
        if (!CaptureInputs(locked) || player.OwnerPlayerSys == null || player.IsInKnockback || player.NextIsInKnockback) return;
        int id = player.OwnerPlayerSys.PlayerID;
        if (ControlsInput.QuickSlotToggled(id)) return;
        if (!inputArmed)
        {
            // The first call after a form starts only arms input, once no button is held.
            if (!ControlsInput.Attack1Press(id) && !ControlsInput.InteractHold(id) && !ControlsInput.Attack2(id)) inputArmed = true;
            return;
        }
        // Interact or the second attack maps to slot 1 and is checked before the first attack
        // (slot 0).
        int slot = ControlsInput.Interact(id) || ControlsInput.Attack2(id) ? 1 : ControlsInput.Attack1(id) ? 0 : -1;
        if (slot < 0 || beastAnimation == null) return;
        if (Kind == FormKind.Wolf)
        {
            if (slot == 0)
            {
                float biteLength = beastAnimation["Bite"].length;
                // The bite lasts the clip length plus 0.35 seconds, with contact at 60 percent of
                // the clip. A 1-second clip makes contact at 0.6 s and ends at 1.35 s.
                if (!clock.BeginAttack(0, biteLength + 0.35f, biteLength * 0.6f)) return;
                Play("Bite", true);
                Plugin.Log.LogMessage("[Metamorfo] WOLF_BITE;original clip;80Physical/35impact");
            }
            else if (wolfDash.CanStart && !player.Falling && !player.Sliding
                && player.CharacterController != null && player.CharacterController.enabled && clock.BeginAttack(1, 0.5f))
            {
                // The dash direction is the facing flattened onto the ground and fixed for the
                // whole dash.
                wolfDash.Begin(); dashDirection = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized; Play("Run", true);
                Plugin.Log.LogMessage("[Metamorfo] WOLF_DASH;additional4m/0.5s;cooldown4s;native collision;damage0");
            }
            return;
        }
        string name = slot == 0 ? "Attack0" : "Attack3";
        // Troll attacks last their clip length, with the default contact at half of it.
        if (!clock.BeginAttack(slot, beastAnimation[name].length)) return;
        Play(name, true);
        Plugin.Log.LogMessage("[Metamorfo] ATTACK " + slot + ";original=" + name + ";contact=50percent;damage=" + MorphRules.Damage(slot));
    }

    private void Update()
    {
        if (!clock.Active) return;
        NetworkLevelLoader loader = NetworkLevelLoader.Instance;
        // The form ends when the player dies or deactivates, loading is unfinished, or the
        // character's animator changed.
        if (player == null || !player.Alive || !player.gameObject.activeInHierarchy
            || loader == null || !loader.IsOverallLoadingDone || player.Animator != nativeAnimator)
        { End("death/loading/avatar"); return; }
        if (Kind == FormKind.Raven && (player.IsInKnockback || player.NextIsInKnockback))
        { End("flight interrupted"); return; }
        // Knockback or casting cancels a running attack and dash and returns the beast to idle.
        if (player.IsInKnockback || player.NextIsInKnockback || player.IsCasting)
        {
            if (clock.Attack >= 0) { clock.CancelAttack(); wolfDash.CancelDash(); if (IsBeast) Play("Idle", false); }
        }
        if (clock.Step(Time.deltaTime, loader.IsGameplayPaused)) { End("30s elapsed"); return; }
        int slot = clock.TakeContact();
        if (slot >= 0 && !loader.IsGameplayPaused && IsBeast)
        {
            try
            {
                // Trolls strike on either slot. Wolves deal damage only for the bite (slot 0), so
                // dash contact does nothing.
                if (Kind == FormKind.Troll) TrollStrike.Apply(this, player, slot);
                else if (slot == 0) TrollStrike.ApplyWolf(this, player);
            }
            catch (System.Exception ex) { Plugin.Log.LogError("[Metamorfo] STRIKE_FAILED " + ex); }
        }
        if (Kind == FormKind.Wolf)
        {
            // Losing input cancels the dash. The distance for this frame is kept for LateUpdate.
            if (!CaptureInputs(false)) wolfDash.CancelDash();
            pendingDashStep = wolfDash.Step(Time.deltaTime, loader.IsGameplayPaused);
            return;
        }
    }

    private void LateUpdate()
    {
        if (!clock.Active || player == null) return;
        try
        {
            // Renderers are rescanned every 0.5 seconds of unscaled time.
            if (Time.unscaledTime >= refresh) { appearance.Refresh(NativeRenderers()); refresh = Time.unscaledTime + 0.5f; }
            if (Kind == FormKind.Wolf && pendingDashStep > 0f)
            {
                float step = pendingDashStep; pendingDashStep = 0f;
                bool stopped;
                CodexInvestidaCarmesim.DashMovement.Advance(player, dashDirection, step, out stopped);
                if (stopped) wolfDash.CancelDash();
            }
            appearance.Tick();
            if (Kind == FormKind.Raven)
            {
                bool paused = NetworkLevelLoader.Instance == null || NetworkLevelLoader.Instance.IsGameplayPaused;
                flight.Tick(appearance.VisualRoot, CaptureInputs(false), paused);
                beastAnimation["Fly"].speed = paused ? 0f : 1f;
                return;
            }
            if (!IsBeast) return;
            if (NetworkLevelLoader.Instance == null || NetworkLevelLoader.Instance.IsGameplayPaused)
            {
                // While paused, all clips freeze. Resetting previousPosition keeps the paused gap
                // out of the next speed measurement.
                foreach (AnimationState state in beastAnimation) state.speed = 0f;
                previousPosition = player.transform.position;
                return;
            }
            // During an attack its clip plays at normal speed and locomotion is not chosen.
            if (clock.Attack >= 0)
            {
                beastAnimation[clip].speed = 1f;
                previousPosition = player.transform.position;
                return;
            }
            Vector3 movement = player.transform.position - previousPosition;
            movement.y = 0f;
            previousPosition = player.transform.position;
            // Horizontal speed chooses the clip and its rate. A wolf moving 0.1 in 0.02 s has
            // speed 5 and plays Run at rate 1, and a troll at 2.25 plays Walk at rate 1. Rates are
            // clamped to 0.15–1.8.
            float speed = movement.magnitude / Mathf.Max(Time.deltaTime, 0.001f);
            string locomotion = Kind == FormKind.Wolf ? "Run" : "Walk";
            Play(speed > 0.15f ? locomotion : "Idle", false);
            beastAnimation[clip].speed = clip == locomotion ? Mathf.Clamp(speed / (Kind == FormKind.Wolf ? 5f : 2.25f), 0.15f, 1.8f) : 1f;
        }
        catch (System.Exception ex) { Plugin.Log.LogError("[Metamorfo] VISUAL_FAILED " + ex); End("visual failure"); }
    }

    private void Play(string name, bool restart = false)
    {
        // Asking for the current clip without restart does nothing, so looping clips are not
        // restarted every frame.
        if (clip == name && !restart) return;
        clip = name;
        AnimationState state = beastAnimation[name];
        state.speed = 1f;
        if (restart) state.time = 0f;
        // Locomotion and flight clips loop. Attack clips hold their last frame.
        state.wrapMode = name == "Idle" || name == "Walk" || name == "Run" || name == "Fly" ? WrapMode.Loop : WrapMode.ClampForever;
        beastAnimation.CrossFade(name, 0.1f);
    }

    internal void End(string reason)
    {
        // The previous flag is restored afterwards, so an End called from inside Toggle leaves
        // Toggle's guard in place.
        bool oldChanging = changing;
        changing = true;
        try { EndCore(reason); }
        finally { changing = oldChanging; }
    }

    private void EndCore(string reason)
    {
        // RESTORED is logged only if something had been active.
        bool wasActive = clock.Active || flight != null || attributes != null;
        clock.End();
        wolfDash.End();
        pendingDashStep = 0f;
        inputArmed = false;
        // Each release sits in the finally of the one before, so flight, stats, appearance and the
        // animator setting are all released even if an earlier Dispose throws.
        try { if (flight != null) flight.Dispose(); }
        finally
        {
            flight = null;
            try { if (attributes != null) attributes.Dispose(); }
            finally
            {
                attributes = null;
                try { if (appearance != null) appearance.Dispose(); }
                finally
                {
                    appearance = null; beastAnimation = null; clip = null; native.Clear();
                    if (nativeAnimator != null) nativeAnimator.cullingMode = originalCulling;
                    nativeAnimator = null;
                    if (wasActive) Plugin.Log?.LogMessage("[Metamorfo] RESTORED " + reason);
                }
            }
        }
    }
    private void OnDisable() { End("disabled"); }
    private void OnDestroy() { End("destroyed"); }
    internal void ReadFlightInput(bool locked)
    {
        // Outside flight nothing is sent. When input is blocked, flight receives zero input.
        if (!IsFlying) return;
        Vector2 input = Vector2.zero;
        if (CaptureInputs(locked) && player.OwnerPlayerSys != null)
        {
            int id = player.OwnerPlayerSys.PlayerID;
            input = new Vector2(ControlsInput.MoveHorizontal(id), ControlsInput.MoveVertical(id));
        }
        flight.SetInput(input);
    }
}
}
