/*
 * Drops one surprise piece of legacy equipment where a character dies, once per death and only on
 * the host or offline. DeathDropGate is a one-shot latch: Arm while alive, TryBegin on death,
 * TryCommit just before spawning, and Cancel at any time. SurpriseDeathLoot reacts to OnDeath and
 * also polls in Update. A coroutine then retries every 0.25 s for up to 15 s to choose an item and
 * find floor before generating the item once. SurpriseLegacyPolicy holds the pure rules: pool,
 * choice and floor acceptance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CodexGolemExterno
{
    public sealed class DeathDropGate
    {
        private bool _armed, _started, _cancelled, _attempted;
        /// <summary>
        /// True between TryBegin and TryCommit, unless Cancel was called.
        /// </summary>
        public bool Pending { get { return _started && !_cancelled && !_attempted; } }
        /// <summary>
        /// Arming is fixed once started or cancelled. A body already dead at Initialize is never
        /// armed.
        /// </summary>
        public void Arm(bool alive) { if (!_cancelled && !_started) _armed = alive; }
        public bool TryBegin(bool dead, bool authority, bool ready)
        {
            // Begins at most once, and never after Cancel.
            if (!_armed || _started || _cancelled || !dead || !authority || !ready) return false;
            _started = true;
            return true;
        }
        public bool TryCommit(bool dead, bool authority, bool ready)
        {
            // Setting _attempted makes this succeed at most once.
            if (!Pending || !dead || !authority || !ready) return false;
            _attempted = true;
            return true;
        }
        public void Cancel() { _cancelled = true; }
    }
}

namespace CodexSharedLoot
{
    internal static class SurpriseLegacyPolicy
    {
        internal const int Quantity = 1;
        internal static readonly int[] Sources = { 3000260, 3000270, 3100070, 3100110, 2000050, 2110010, 2300060, 5110150 };

        /// <summary>
        /// Each source is mapped through upgrade. A result is kept only if it is positive, differs
        /// from the source, is new and is available equipment. Pool order follows Sources, and the
        /// pool may be empty.
        /// </summary>
        internal static int[] Resolve(Func<int, int> upgrade, Func<int, bool> availableEquipment)
        {
            List<int> pool = new List<int>();
            foreach (int source in Sources)
            {
                int equipment = upgrade(source);
                if (equipment > 0 && equipment != source && !pool.Contains(equipment) && availableEquipment(equipment)) pool.Add(equipment);
            }
            return pool.ToArray();
        }

        internal static int Choose(int[] pool, int index)
        {
            // Null, empty or out-of-range input throws instead of returning an id.
            if (pool == null || pool.Length == 0 || index < 0 || index >= pool.Length) throw new ArgumentOutOfRangeException("index");
            return pool[index];
        }

        internal static bool AcceptFloor(string name, float normalY, float deltaY)
        {
            // A normal.y of at least 0.7 means the slope is no steeper than about 45.6°. The floor
            // must also lie within 2 above or below the death height. Names containing "water" or
            // "agua", in any case, are rejected.
            return name != null && normalY >= 0.7f && Math.Abs(deltaY) <= 2f && name.IndexOf("water", StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("agua", StringComparison.OrdinalIgnoreCase) < 0;
        }
    }

    /// <summary>One authoritative reward per authored death. The host owns the plan; consumers do not duplicate it.</summary>
    internal sealed class SurpriseDeathLoot : MonoBehaviour
    {
        private readonly CodexGolemExterno.DeathDropGate _gate = new CodexGolemExterno.DeathDropGate();
        private Character _body; private string _scene; private Action<string> _report;
        private Vector3 _deathPosition; private int _itemID;
        /// <summary>
        /// A body counts as dead only when it is not Alive and its health is at or below 0.
        /// </summary>
        private bool Dead { get { return _body != null && _body.Stats != null && !_body.Alive && _body.Stats.CurrentHealth <= 0f; } }
        private bool Authority { get { return !PhotonNetwork.isNonMasterClientInRoom; } }
        private bool Ready { get { return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == _scene && NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone; } }
        internal void Initialize(Character body, string scene, Action<string> report)
        {
            _body = body; _scene = scene; _report = report; _gate.Arm(body != null && body.Alive);
            // Polling in Update also catches deaths that miss this callback; the gate keeps the
            // pair from acting twice.
            if (body != null) body.OnDeath = (UnityEngine.Events.UnityAction)Delegate.Combine(body.OnDeath, new UnityEngine.Events.UnityAction(Died));
            if (report != null) report("DROP ARMADO:um equipamento legado surpresa,100% por morte real.");
        }

        private void Update() { if (Dead) Died(); }
        private void Died()
        {
            if (!_gate.TryBegin(Dead, Authority, Ready)) return;
            _deathPosition = transform.position;
            StartCoroutine(Drop());
        }

        private IEnumerator Drop()
        {
            yield return null;
            float deadline = Time.realtimeSinceStartup + 15f;
            // The loop ends if the gate is cancelled, the body revives, authority or scene
            // changes, or 15 s of real time pass.
            while (_gate.Pending && Dead && Authority && Ready && Time.realtimeSinceStartup < deadline)
            {
                Vector3 point;
                if (ItemManager.Instance != null && ResourcesPrefabManager.Instance != null)
                {
                    // The item is chosen once and kept for later floor retries. A planning
                    // exception cancels the drop for good.
                    if (_itemID == 0)
                    {
                        try
                        {
                            int[] pool = SurpriseLegacyPolicy.Resolve(Item.GetItemIDForLegacy, id => ResourcesPrefabManager.Instance.GetItemPrefab(id) is Equipment);
                            // An empty pool leaves _itemID at 0, so the loop keeps retrying until
                            // the deadline.
                            if (pool.Length != 0) _itemID = SurpriseLegacyPolicy.Choose(pool, UnityEngine.Random.Range(0, pool.Length));
                        }
                        catch (Exception error) { if (_report != null) _report("DROP PLANO FALHOU:" + error.Message); _gate.Cancel(); yield break; }
                    }
                    if (_itemID != 0 && TryPoint(out point))
                    {
                        // Committing before generation means a throw below reports the failure
                        // without a second item being generated.
                        if (!_gate.TryCommit(Dead, Authority, Ready)) yield break;
                        try
                        {
                            Item item = ItemManager.Instance.GenerateItemNetwork(_itemID);
                            if (item == null) throw new InvalidOperationException("Native reward generation returned null");
                            item.RemainingAmount = 1; item.IsPickable = true; item.ForceNonSavable = false;
                            // The item lies on the floor point with the dead body's yaw, rolled
                            // 90° about z.
                            item.ChangeParent(null, point, Quaternion.Euler(0f, transform.eulerAngles.y, 90f));
                            item.ResetTargetMove(); item.SetForceSyncPos();
                            if (_report != null) _report("DROP OK:equipamento legado surpresa;uma unidade;UID=" + item.UID + ";pos=" + point.ToString());
                        }
                        catch (Exception error) { if (_report != null) _report("DROP FALHOU:sem repetir geracao;" + error.Message); }
                        yield break;
                    }
                }
                yield return new WaitForSeconds(0.25f);
            }
            // This is reported only when no commit happened; the gate is then cancelled either
            // way.
            if (_gate.Pending && _report != null) _report("DROP CANCELADO:sem equipamento legado disponivel/piso/servicos ou troca de cena/autoridade.");
            _gate.Cancel();
        }

        /// <summary>Accept only native floor colliders whose top lies within the configured height band and offer clearance.</summary>
        private bool TryPoint(out Vector3 position)
        {
            int mask = Global.GeneralEnvironmentMask;
            for (int step = 0; step <= 8; step++)
            {
                // Steps 0 to 7 test a ring of radius 2.3 in 45° steps, and step 8 tests the death
                // point itself. Example: step 2 rotates forward by 90°, giving an offset of (2.3,
                // 0, 0).
                Vector3 offset = step == 8 ? Vector3.zero : Quaternion.Euler(0f, step * 45f, 0f) * Vector3.forward * 2.3f;
                Vector3 candidate = _deathPosition + offset;
                bool found = false; float best = float.MaxValue; Vector3 result = default(Vector3);
                // The ray covers from 2.5 above to 3.5 below the candidate; AcceptFloor then
                // narrows this to within 2 of the death height.
                foreach (RaycastHit hit in Physics.RaycastAll(candidate + Vector3.up * 2.5f, Vector3.down, 6f, mask, QueryTriggerInteraction.Ignore))
                {
                    Collider floor = hit.collider;
                    if (floor == null || !floor.enabled || floor.isTrigger || !SurpriseLegacyPolicy.AcceptFloor(floor.name, hit.normal.y, hit.point.y - _deathPosition.y)) continue;
                    bool blocked = false;
                    // Clearance check: any other collider reaching more than 0.12 above the hit
                    // inside a 0.22 sphere set 0.35 up blocks the spot.
                    foreach (Collider overhead in Physics.OverlapSphere(hit.point + Vector3.up * 0.35f, 0.22f, mask, QueryTriggerInteraction.Ignore))
                        if (overhead != floor && overhead.bounds.max.y > hit.point.y + 0.12f) { blocked = true; break; }
                    if (!blocked)
                    {
                        float delta = Mathf.Abs(hit.point.y - _deathPosition.y);
                        // Within one candidate, the hit closest in height to the death point wins.
                        // The first candidate with any valid hit ends the search.
                        if (delta < best) { best = delta; result = hit.point + Vector3.up * 0.2f; found = true; }
                    }
                }
                if (found) { position = result; return true; }
            }
            position = _deathPosition;
            return false;
        }

        /// <summary>
        /// Cancelling is permanent and also stops a running Drop.
        /// </summary>
        internal void Cancel()
        {
            _gate.Cancel();
            StopAllCoroutines();
        }

        private void OnDestroy()
        {
            Cancel();
            // Delegate.Remove matches by method and target, so a fresh delegate for Died removes
            // the one added in Initialize.
            if (_body != null) _body.OnDeath = (UnityEngine.Events.UnityAction)Delegate.Remove(_body.OnDeath, new UnityEngine.Events.UnityAction(Died));
        }
    }
}
