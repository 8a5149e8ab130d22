/*
 * Runs a timed out-of-body state: the owner leaves a vulnerable copy of itself lying where it
 * stood and roams, attacking with two queued moves. Begin starts Prepare, which spawns the body,
 * polls TryReady for up to 20 real seconds, then installs the appearance and starts ThoughtRules.
 * Each frame Poll turns input into a queued attack, Update releases it after a delay and checks
 * for expiry, and LateUpdate pins the body and keeps the owner within 40 m of it. Harmony patches
 * route hits: a hit on the body ends the state and passes to the owner, and a direct hit on the
 * roaming owner becomes a mark through Contact. Finish is the single exit path.
 */
using System;
using SideLoader;
using UnityEngine;

namespace CodexMetamorfo
{
    /// <summary>
    /// Execution order 11000 makes Update and LateUpdate run after behaviours with lower order
    /// values, so the body's pinned pose is applied after theirs.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    public sealed class ThoughtController : MonoBehaviour
    {
        internal Character Owner { get; private set; }
        internal bool Active => rules.Active;
        /// <summary>
        /// True from the start of preparation until Finish, covering both the spawning phase and
        /// the active phase.
        /// </summary>
        internal bool Busy => preparing || Active;
        private readonly ThoughtRules rules = new ThoughtRules();
        private ThoughtBody body;
        private ThoughtAppearance appearance;
        private Vector3 anchor;
        private Quaternion rotation;
        /// <summary>
        /// pending holds the queued attack: -1 none, 0 Lance, 1 Wave.
        /// </summary>
        private int scene, pending = -1;
        /// <summary>
        /// armed stays false until every attack and interact button has been released once, so a
        /// button still held at the start fires nothing.
        /// </summary>
        private bool preparing, finishing, armed;
        private Animator animator;
        private AnimatorCullingMode culling;
        /// <summary>
        /// Measured in the rules' elapsed time, not wall time.
        /// </summary>
        private float releaseAt;

        internal void Bind(Character owner) => Owner = owner;

        /// <summary>
        /// Ignored while already running or finishing, or while the owner is dead, falling or
        /// sliding; a room with more than one player is refused.
        /// </summary>
        internal void Begin()
        {
            if (Busy || finishing || Owner == null || !Owner.Alive || Owner.Falling || Owner.Sliding) return;
            if (PhotonNetwork.inRoom && PhotonNetwork.room.PlayerCount > 1)
            {
                Plugin.Log.LogWarning("[PensamentoVivo] Prototype currently requires a solo session");
                return;
            }
            StartCoroutine(Prepare());
        }

        /// <summary>
        /// Records the anchor pose and scene handle, ends any morph, spawns the body and polls it
        /// once per frame.
        /// </summary>
        private System.Collections.IEnumerator Prepare()
        {
            preparing = true;
            anchor = Owner.transform.position;
            rotation = Owner.transform.rotation;
            scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            Owner.GetComponent<MorphController>()?.End("Pensamento Vivo");

            try { body = new ThoughtBody(this, Owner, anchor); }
            catch (Exception ex) { Fail(ex); yield break; }

            float until = Time.realtimeSinceStartup + 20f;
            // The loop ends when the body is ready, the timeout passes, Finish clears preparing or
            // body is gone.
            while (preparing && body != null && Time.realtimeSinceStartup < until)
            {
                if (!Valid()) { Finish("preparacao interrompida", false); yield break; }
                bool ready;
                try { ready = body.TryReady(Owner); }
                catch (Exception ex) { Fail(ex); yield break; }
                if (ready) break;
                yield return null;
            }
            // Finish ran during a yield, so the state is already torn down.
            if (!preparing) yield break;
            try
            {
                // Re-checking separates a ready body from a timed-out one.
                if (body == null || !body.TryReady(Owner))
                    throw new InvalidOperationException("Timed out waiting for vulnerable body");
                appearance = new ThoughtAppearance(Owner, body.Body);
                appearance.BodyVisual.transform.SetPositionAndRotation(anchor, rotation);
                animator = Owner.Animator;
                // Saved so Finish can restore the owner's animator culling mode.
                culling = animator.cullingMode;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                Owner.OnTeleport += Teleported;
                rules.Begin();
                // preparing is cleared only after rules.Begin, so Busy stays true throughout.
                preparing = false;
                armed = false;
                ThoughtLight.Departure(this, anchor + Vector3.up * 1.1f);
                Plugin.Log.LogMessage("[PensamentoVivo] BEGIN;30s;3marcas;raio40m;X100Ethereal/20impact;A120Ethereal/100impact;corpo=" + body.Body.UID);
            }
            catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// The state is valid only while the owner is alive and active in the scene Prepare
        /// recorded, and level loading has finished.
        /// </summary>
        private bool Valid() => Owner != null && Owner.Alive && Owner.gameObject.activeInHierarchy &&
                                UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle == scene &&
                                NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone;

        /// <summary>
        /// True only while the state is running for a local, living player with gameplay input
        /// allowed, no menu, map, dialogue or text field focused, and the caller's locked flag
        /// clear.
        /// </summary>
        internal bool Capture(bool locked)
        {
            CharacterUI ui = Owner?.CharacterUI;
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            return Busy && Owner != null && Owner.IsLocalPlayer && Owner.IsPhotonPlayerLocal && Owner.Alive &&
                   loader != null && loader.IsOverallLoadingDone && !loader.IsGameplayPaused &&
                   Global.GameplayInputAllowed && ui != null && !ui.IsMenuFocused && !ui.MenuMapsActive &&
                   !ui.IsDialogueInProgress && !ui.IsInputFieldFocused && !locked;
        }

        internal void Poll(bool locked)
        {
            // Only one attack may be queued, and none starts while casting or in knockback.
            if (!Active || !Capture(locked) || Owner.OwnerPlayerSys == null || Owner.IsCasting ||
                Owner.IsInKnockback || Owner.NextIsInKnockback || pending >= 0) return;
            int player = Owner.OwnerPlayerSys.PlayerID;
            if (ControlsInput.QuickSlotToggled(player)) return;
            if (!armed)
            {
                // Arms only on a frame where none of the relevant buttons are down.
                if (!ControlsInput.Attack1Press(player) && !ControlsInput.InteractHold(player) && !ControlsInput.Attack2(player))
                    armed = true;
                return;
            }
            // Interact or Attack2 asks for the Wave (1) and Attack1 for the Lance (0); when both
            // are pressed the Wave wins.
            int wanted = ControlsInput.Interact(player) || ControlsInput.Attack2(player) ? 1 :
                ControlsInput.Attack1(player) ? 0 : -1;
            if (wanted < 0) return;
            if (!Owner.InLocomotion || !Owner.NextIsLocomotion || !rules.CanAttack(wanted)) return;
            // When the cast animation cannot start, no attack is recorded or queued.
            if (!Owner.CastSpell(wanted == 0 ? Character.SpellCastType.GolemCharge : Character.SpellCastType.Sunder,
                gameObject, Character.SpellCastModifier.Immobilized, 0)) return;
            rules.Attack(wanted);
            pending = wanted;
            // At elapsed 12.0 a Lance releases at 12.35 and a Wave at 12.5.
            releaseAt = rules.Elapsed + (wanted == 0 ? .35f : .5f);
            Plugin.Log.LogMessage("[PensamentoVivo] ATTACK_QUEUED;index=" + wanted);
            ThoughtLight.Gather(this, wanted);
        }

        // A blocker may interrupt the queued animation; do not upgrade it to a forced release.
        public void CastInterrupted()
        {
            if (pending >= 0) Plugin.Log?.LogMessage("[PensamentoVivo] ATTACK_INTERRUPTED;index=" + pending);
            pending = -1;
        }

        private void Update()
        {
            // An animator swap while active, death or scene change ends without returning to the
            // body; a dead body ends with a return.
            if (!Busy) return;
            if (!Valid() || (Active && Owner.Animator != animator))
            { Finish("morte/carregamento/avatar", false); return; }
            if (!Active) return;
            if (body == null || body.Body == null || !body.Body.Alive) { Finish("corpo indisponivel", true); return; }

            // Rules tick even while gameplay is paused, and expiry is checked before the pause
            // stops further work.
            bool expired = rules.Tick(Time.deltaTime, NetworkLevelLoader.Instance.IsGameplayPaused);
            if (expired) { Finish("tempo encerrado", true); return; }
            if (NetworkLevelLoader.Instance.IsGameplayPaused) return;

            // Knockback drops a queued attack before it can release.
            if (Owner.IsInKnockback || Owner.NextIsInKnockback) pending = -1;
            if (pending >= 0 && rules.Elapsed >= releaseAt)
            {
                int release = pending;
                pending = -1;
                try
                {
                    // A release failure goes through Fail, which ends the state.
                    if (release == 0) ThoughtCombat.Lance(this); else ThoughtCombat.Wave(this);
                    Plugin.Log.LogMessage("[PensamentoVivo] ATTACK_RELEASED;index=" + release);
                }
                catch (Exception ex) { Fail(ex); }
            }
        }

        private void LateUpdate()
        {
            // The body is pinned to the anchor and its native renderers hidden every frame, even
            // during preparation.
            if (!Busy) return;
            try
            {
                if (body?.Body != null) body.Body.transform.SetPositionAndRotation(anchor, rotation);
                body?.HideNative();
                if (!Active) return;
                Vector3 drift = Owner.transform.position - anchor;
                // 1600 is 40 squared: an owner 45 m from the anchor is moved 5 m back to the 40 m
                // edge.
                if (drift.sqrMagnitude > 1600f && Owner.CharacterController != null &&
                    Owner.CharacterController.enabled)
                    Owner.CharacterController.Move(anchor + drift.normalized * 40f - Owner.transform.position);
                appearance?.SetPaused(NetworkLevelLoader.Instance == null || NetworkLevelLoader.Instance.IsGameplayPaused);
                appearance?.Tick(rules.Marks);
            }
            catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Called when a direct hit lands on the roaming owner; a counted hit adds a mark, and once
        /// the rules stop being active the state ends with a return.
        /// </summary>
        internal void Contact()
        {
            if (!rules.Hit(true, true)) return;
            Plugin.Log.LogMessage("[PensamentoVivo] MARCAS=" + rules.Marks);
            if (!rules.Active) Finish("tres acertos", true);
        }

        /// <summary>
        /// Guarded against re-entry. Each cleanup step sits in a finally block so later steps still
        /// run when an earlier one throws.
        /// </summary>
        internal void Finish(string reason, bool returnToBody)
        {
            if (finishing) return;
            finishing = true;
            // An appearance exists only after preparation completed, so only then is a return to
            // the body attempted and restoration logged.
            bool valid = appearance != null;
            preparing = false;
            rules.End();
            pending = -1;
            armed = false;
            try
            {
                // Teleported ignores this teleport because finishing is already true.
                if (returnToBody && valid && Valid()) Owner.Teleport(anchor, rotation);
            }
            finally
            {
                try { appearance?.Dispose(); }
                finally
                {
                    appearance = null;
                    try { body?.Dispose(); }
                    finally
                    {
                        body = null;
                        if (Owner != null) Owner.OnTeleport -= Teleported;
                        if (animator != null) animator.cullingMode = culling;
                        animator = null;
                        finishing = false;
                        // Removes every light this controller created.
                        foreach (ThoughtLight light in FindObjectsOfType<ThoughtLight>())
                            if (light.Thought == this) Destroy(light.gameObject);
                        if (valid) Plugin.Log?.LogMessage("[PensamentoVivo] RESTORED;" + reason);
                    }
                }
            }
        }

        /// <summary>
        /// Any teleport not made by Finish ends the state without returning.
        /// </summary>
        private void Teleported() { if (!finishing) Finish("teletransporte externo", false); }
        private void Fail(Exception ex)
        {
            Plugin.Log.LogError("[PensamentoVivo] FAILED " + ex);
            Finish("falha segura", true);
        }
        /// <summary>
        /// Disabling or destroying the component ends the state without returning.
        /// </summary>
        private void OnDisable() => Finish("disabled", false);
        private void OnDestroy() => Finish("destroyed", false);
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "ReceiveHit", new[] { typeof(UnityEngine.Object), typeof(DamageList),
        typeof(Vector3), typeof(Vector3), typeof(float), typeof(float), typeof(Character), typeof(float), typeof(bool) })]
    internal static class ThoughtHitSource
    {
        // Status ticks reach the body through this dealer, but do not consume a mark.
        [ThreadStatic] internal static int StatusDepth;
        // Saves the current depth in __state and raises it for status-effect damage sources; the
        // finalizer restores the saved value even when ReceiveHit throws, and returns the
        // exception unchanged.
        private static void Prefix(UnityEngine.Object _damageSource, out int __state)
        {
            __state = StatusDepth;
            if (_damageSource is StatusEffect) StatusDepth++;
        }
        private static Exception Finalizer(Exception __exception, int __state)
        {
            StatusDepth = __state;
            return __exception;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "OnReceiveHit")]
    internal static class ThoughtDirectHit
    {
        /// <summary>
        /// Returning false skips the original hit handling. Hits on a body end the state and pass
        /// to the owner; a hit during preparation cancels it; direct hits on the active owner
        /// become marks instead of damage.
        /// </summary>
        private static bool Prefix(Character __instance, Weapon _weapon, float _damage, Vector3 _hitDir, Vector3 _hitPoint,
            float _angle, float _angleDir, Character _dealerChar, float _knockBack)
        {
            if (ThoughtBody.Owners.TryGetValue(__instance, out ThoughtController thought))
            {
                // A hit with neither damage nor knockback on the body is dropped.
                if (_damage <= 0f && _knockBack <= 0f) return false;
                Character owner = thought.Owner;
                // The state ends with a return to the body, then the same hit is applied to the
                // owner.
                thought.Finish("golpe no corpo", true);
                if (owner != null && owner.Alive)
                    owner.ReceiveHit(_weapon, _damage, _hitDir, _hitPoint, _angle, _angleDir, _dealerChar, _knockBack);
                return false;
            }
            ThoughtController active = __instance.GetComponent<ThoughtController>();
            if (active != null && active.Busy && !active.Active)
            {
                // The preparation is cancelled without a return and the original handling still
                // damages the owner.
                if (_damage > 0f || _knockBack > 0f)
                {
                    active.Finish("golpe durante preparacao", false);
                    return true;
                }
            }
            // Status-effect ticks, self-inflicted hits and characters not in the active phase keep
            // normal damage.
            if (active == null || !active.Active || ThoughtHitSource.StatusDepth > 0 || _dealerChar == __instance)
                return true;
            if (_damage <= 0f && _knockBack <= 0f) return true;
            // The hit counts as a mark and the owner takes no damage from it.
            active.Contact();
            return false;
        }
    }
}
