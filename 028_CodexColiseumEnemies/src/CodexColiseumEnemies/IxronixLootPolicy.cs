/*
 * Drops one fixed item when the boss truly dies. IxronixDeathLoot reacts both to the OnDeath
 * callback and to per-frame polling, and each path must pass a DeathDropGate before doing
 * anything. Drops happen only on the authority client, in one scene, after loading. Drop retries
 * every quarter second for up to 15 s of real time. It waits until item services, the prefab and a
 * free floor spot exist, commits through the gate, spawns the item over the network, and reports
 * success, failure or cancellation.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace CodexColiseumEnemies {
    internal static class IxronixLootPolicy {
        internal const int ItemID = 4300270, Quantity = 1;
        /// <summary>
        /// Accepts only floors with the given name prefix whose slope is no steeper than about 45°
        /// (normal y ≥ 0.7) and that lie within 2 m above or below the death point.
        /// </summary>
        internal static bool AcceptFloor(string name, float normalY, float heightDelta) {
            return name != null && name.StartsWith("MineContinuousWalkableFloor", StringComparison.Ordinal)
                   && normalY >= .7f && Math.Abs(heightDelta) <= 2f;
        }
    }
    internal sealed class IxronixDeathLoot : MonoBehaviour {
        private readonly CodexGolemExterno.DeathDropGate _gate = new CodexGolemExterno.DeathDropGate();
        private Character _body; private Vector3 _deathPosition;
        /// <summary>
        /// Needs both a not-alive flag and health at or below zero.
        /// </summary>
        private bool Dead { get { return _body != null && _body.Stats != null && !_body.Alive && _body.Stats.CurrentHealth <= 0f; } }
        /// <summary>
        /// True except for a non-master client inside a room.
        /// </summary>
        private bool Authority { get { return !PhotonNetwork.isNonMasterClientInRoom; } }
        private bool Ready { get {
            return SceneManager.GetActiveScene().name == "OCK_codexfrozenmine"
                   && NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone;
        } }
        internal void Initialize(Character body) {
            _body = body; _gate.Arm(body != null && body.Alive);
            // Subscribes Died to OnDeath; OnDestroy removes it again.
            if (body != null) body.OnDeath = (UnityEngine.Events.UnityAction)Delegate.Combine(body.OnDeath, new UnityEngine.Events.UnityAction(Died));
            IxronixPlugin.Report("DROP ARMADO:1xPeacemaker Elixir4300270,100% por morte real,efeito nativo intacto.");
        }
        private void Update() { if (Dead) Died(); }
        private void Died() {
            if (!_gate.TryBegin(Dead, Authority, Ready)) return;
            // The search centre is taken at death so that later body motion doesn't move it.
            _deathPosition = transform.position; StartCoroutine(Drop());
        }
        private System.Collections.IEnumerator Drop() {
            // Waits one frame, then uses a real-time deadline, which game time scaling does not
            // stretch.
            yield return null; float deadline = Time.realtimeSinceStartup + 15f;
            // The loop ends early if the gate stops pending, the body is no longer dead, or
            // authority or scene readiness is lost.
            while (_gate.Pending && Dead && Authority && Ready && Time.realtimeSinceStartup < deadline) {
                Vector3 position;
                if (ItemManager.Instance != null && ResourcesPrefabManager.Instance != null
                    && ResourcesPrefabManager.Instance.GetItemPrefab(IxronixLootPolicy.ItemID) != null && TryPoint(out position)) {
                    // Commits right before spawning. On refusal the coroutine exits without
                    // reaching Cancel below.
                    if (!_gate.TryCommit(Dead, Authority, Ready)) yield break;
                    try {
                        var item = ItemManager.Instance.GenerateItemNetwork(IxronixLootPolicy.ItemID);
                        // A null item is turned into an exception so the catch reports it. The
                        // yield break after it prevents any second spawn attempt.
                        if (item == null) throw new InvalidOperationException("Peacemaker generation returned null");
                        item.RemainingAmount = IxronixLootPolicy.Quantity; item.IsPickable = true; item.ForceNonSavable = false;
                        // Detaches the item at the floor spot, lying rotated 90° about Z.
                        item.ChangeParent(null, position, Quaternion.Euler(0f, 0f, 90f));
                        item.ResetTargetMove(); item.SetForceSyncPos();
                        IxronixPlugin.Report("DROP OK:1xPeacemaker Elixir4300270;UID=" + item.UID + ";pos=" + position);
                    } catch (Exception ex) { IxronixPlugin.Report("DROP FALHOU:nao repetir geracao;" + ex); }
                    yield break;
                }
                yield return new WaitForSeconds(.25f);
            }
            // The loop has ended without a spawn. A still-pending gate is reported, and Cancel
            // runs in every case that reaches here.
            if (_gate.Pending) IxronixPlugin.Report("DROP CANCELADO:sem prefab/piso/servicos,ou cena/autoridade mudou.");
            _gate.Cancel();
        }
        private bool TryPoint(out Vector3 position) {
            var mask = Global.GeneralEnvironmentMask;
            // Nine probes: eight at 45° steps 2.3 m out, then the death point itself last.
            for (int i = 0; i <= 8; i++) {
                var offset = i == 8 ? Vector3.zero : Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 2.3f;
                // Each ray starts 2.5 above and reaches 6 down, covering 2.5 above to 3.5 below;
                // AcceptFloor then narrows this to ±2.
                foreach (var hit in Physics.RaycastAll(_deathPosition + offset + Vector3.up * 2.5f, Vector3.down,
                         6f, mask, QueryTriggerInteraction.Ignore)) {
                    var collider = hit.collider;
                    if (collider == null || !collider.enabled || collider.isTrigger
                        || !IxronixLootPolicy.AcceptFloor(collider.name, hit.normal.y, hit.point.y - _deathPosition.y))
                        continue;
                    bool obstructed = false;
                    // Another collider in a 0.22-radius sphere 0.35 above the hit blocks the spot
                    // if its top rises more than 0.12 above the floor point.
                    foreach (var other in Physics.OverlapSphere(hit.point + Vector3.up * .35f, .22f, mask, QueryTriggerInteraction.Ignore))
                        if (other != collider && other.bounds.max.y > hit.point.y + .12f) { obstructed = true; break; }
                    // The item is placed 0.2 above the floor.
                    if (!obstructed) { position = hit.point + Vector3.up * .2f; return true; }
                }
            }
            // The death point is only a placeholder; callers check the false result.
            position = _deathPosition; return false;
        }
        internal void Cancel() { _gate.Cancel(); StopAllCoroutines(); }
        /// <summary>
        /// Cancels any pending drop and unsubscribes from OnDeath.
        /// </summary>
        private void OnDestroy() { Cancel(); if (_body != null) { Character body = _body; body.OnDeath = (UnityEngine.Events.UnityAction)Delegate.Remove(body.OnDeath, new UnityEngine.Events.UnityAction(Died)); } }
    }
}
