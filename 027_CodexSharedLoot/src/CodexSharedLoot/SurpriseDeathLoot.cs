/*
 * Drops one random legacy equipment item near a character's death spot, at most once, and only
 * while this client has authority and stays in the given scene. Initialize arms the gate and hooks
 * OnDeath. Update also polls Dead, and both paths pass through the gate, so Drop starts only once.
 * Drop retries every 0.25 s for up to 15 s to pick an item and find floor. It commits through the
 * gate before generating the item, so a failed generation is never repeated.
 */
using System;

namespace CodexSharedLoot {
    sealed class SurpriseDeathLoot : UnityEngine.MonoBehaviour {
        readonly CodexGolemExterno.DeathDropGate _gate = new CodexGolemExterno.DeathDropGate();
        Character _body;
        string _scene;
        Action<string> _report;
        UnityEngine.Vector3 _deathPosition;
        int _itemID;
        /// <summary>
        /// Needs both a not-alive flag and health at or below zero.
        /// </summary>
        bool Dead { get { return _body != null && _body.Stats != null && !_body.Alive && _body.Stats.CurrentHealth <= 0f; } }
        /// <summary>
        /// True for the master client or outside a networked room.
        /// </summary>
        bool Authority { get { return !PhotonNetwork.isNonMasterClientInRoom; } }
        /// <summary>
        /// The active scene must still be the one given to Initialize, and loading must be
        /// finished.
        /// </summary>
        bool Ready { get { return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == _scene && NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone; } }
        internal void Initialize(Character body, string scene, Action<string> report) {
            // Arms only for a present, living body.
            _body = body; _scene = scene; _report = report; _gate.Arm(body != null && body.Alive);
            if (body != null) body.OnDeath += Died;
            if (report != null) report("DROP ARMADO:um equipamento legado surpresa,100% por morte real.");
        }
        void Update() { if (Dead) Died(); }
        void Died() {
            if (!_gate.TryBegin(Dead, Authority, Ready)) return;
            // The drop position comes from this component's own transform at the moment of death.
            _deathPosition = transform.position;
            StartCoroutine(Drop());
        }
        System.Collections.IEnumerator Drop() {
            // Waits one frame before the first attempt.
            yield return null;
            float deadline = UnityEngine.Time.realtimeSinceStartup + 15f;
            // The loop ends on commit, cancel, revival, loss of authority, scene change or the
            // 15-second deadline.
            while (_gate.Pending && Dead && Authority && Ready &&
                   UnityEngine.Time.realtimeSinceStartup < deadline) {
                if (ItemManager.Instance != null && ResourcesPrefabManager.Instance != null) {
                    UnityEngine.Vector3 point;
                    if (_itemID == 0) {
                        // The item is chosen once and kept across retries. The pool keeps only ids
                        // whose prefab is Equipment. An empty pool leaves the id at 0, so attempts
                        // continue until the deadline. A planning exception cancels the gate for
                        // good.
                        try { int[] pool = SurpriseLegacyPolicy.Resolve(Item.GetItemIDForLegacy, id => ResourcesPrefabManager.Instance.GetItemPrefab(id) is Equipment); if (pool.Length != 0) _itemID = SurpriseLegacyPolicy.Choose(pool, UnityEngine.Random.Range(0, pool.Length)); }
                        catch (Exception e) { if (_report != null) _report("DROP PLANO FALHOU:" + e.Message); _gate.Cancel(); yield break; }
                    }
                    if (_itemID != 0 && TryPoint(out point)) {
                        // Commits before generating, so any failure after this point is reported
                        // and not retried.
                        if (!_gate.TryCommit(Dead, Authority, Ready)) yield break;
                        try {
                            Item native = ItemManager.Instance.GenerateItemNetwork(_itemID);
                            if (native == null) throw new InvalidOperationException("Native reward generation returned null");
                            native.RemainingAmount = SurpriseLegacyPolicy.Quantity;
                            native.IsPickable = true;
                            native.ForceNonSavable = false;
                            // The item is placed unparented at the floor point, lying on its side
                            // (90 degrees about z) with the actor's yaw.
                            native.ChangeParent(null, point, UnityEngine.Quaternion.Euler(0f, transform.eulerAngles.y, 90f));
                            native.ResetTargetMove();
                            native.SetForceSyncPos();
                            if (_report != null) _report("DROP OK:equipamento legado surpresa;uma unidade;UID=" + native.UID + ";pos=" + point);
                        }
                        catch (Exception e) { if (_report != null) _report("DROP FALHOU:sem repetir geracao;" + e.Message); }
                        yield break;
                    }
                }
                yield return new UnityEngine.WaitForSeconds(.25f);
            }
            // Reached on timeout or when a condition fails. A report is made only if the drop is
            // still pending, then the gate is cancelled.
            if (_gate.Pending && _report != null) _report("DROP CANCELADO:sem equipamento legado disponivel/piso/servicos ou troca de cena/autoridade.");
            _gate.Cancel();
        }
        /// <summary>
        /// Tries eight probes 2.3 units from the death spot at 45-degree steps, then the spot
        /// itself. Each probe casts down from 2.5 above over 6 units, reaching 3.5 below. The first
        /// probe with an acceptable hit wins. Within that probe, the hit closest to the death
        /// height is kept.
        /// </summary>
        bool TryPoint(out UnityEngine.Vector3 position) {
            const float ground = .2f;
            int mask = Global.GeneralEnvironmentMask;
            for (int i = 0; i <= 8; i++) {
                UnityEngine.Vector3 offset = i == 8 ? UnityEngine.Vector3.zero :
                    UnityEngine.Quaternion.Euler(0f, i * 45f, 0f) *
                    UnityEngine.Vector3.forward * 2.3f;
                UnityEngine.Vector3 origin = _deathPosition + offset;
                UnityEngine.RaycastHit[] hits = UnityEngine.Physics.RaycastAll(
                    origin + UnityEngine.Vector3.up * 2.5f,
                    UnityEngine.Vector3.down, 6f, mask,
                    UnityEngine.QueryTriggerInteraction.Ignore);
                bool found = false; float best = float.MaxValue;
                position = default(UnityEngine.Vector3);
                foreach (UnityEngine.RaycastHit hit in hits) {
                    UnityEngine.Collider collider = hit.collider;
                    if (collider == null || !collider.enabled || collider.isTrigger) continue;
                    if (!SurpriseLegacyPolicy.AcceptFloor(collider.name, hit.normal.y, hit.point.y - _deathPosition.y)) continue;
                    bool occupied = false;
                    // A 0.22 sphere centred 0.35 above the hit marks the spot occupied if any
                    // other collider rises more than 0.12 above the floor.
                    foreach (var other in UnityEngine.Physics.OverlapSphere(
                        hit.point + UnityEngine.Vector3.up * .35f, .22f, mask,
                        UnityEngine.QueryTriggerInteraction.Ignore)) {
                        if (other != collider &&
                            other.bounds.max.y > hit.point.y + .12f)
                        { occupied = true; break; }
                    }
                    if (occupied) continue;
                    float score = Math.Abs(hit.point.y - _deathPosition.y);
                    if (score < best) { best = score;
                        // The chosen point is lifted 0.2 above the floor.
                        position = hit.point + UnityEngine.Vector3.up * ground; found = true; }
                }
                if (found) { return true; }
            }
            // With no probe accepted, false is returned with the death position, and Drop tries
            // again on its next pass.
            position = _deathPosition; return false;
        }
        /// <summary>
        /// Cancels the gate permanently and stops a running Drop.
        /// </summary>
        internal void Cancel() { _gate.Cancel(); StopAllCoroutines(); }
        /// <summary>
        /// Cancels any pending drop and unhooks the death handler.
        /// </summary>
        void OnDestroy() { Cancel(); if (_body != null) _body.OnDeath -= Died; }
    }
}
