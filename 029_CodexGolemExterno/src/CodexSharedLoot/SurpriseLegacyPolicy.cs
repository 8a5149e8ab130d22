/*
 * Drops one random legacy equipment item on the ground when a tracked character really dies.
 * SurpriseLegacyPolicy holds the pure rules: building a deduplicated equipment pool from source
 * IDs, picking by index, and judging floor hits. SurpriseDeathLoot sees the death through OnDeath
 * and a per-frame check, and moves a DeathDropGate through Arm, TryBegin, TryCommit and Cancel.
 * For up to 15 seconds, Drop retries while the body stays dead, the host keeps authority and the
 * scene stays loaded. It then searches for a floor point and generates the item through
 * ItemManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexSharedLoot
{
    internal static class SurpriseLegacyPolicy
    {
        internal static readonly int[] Sources = {
            3000260, 3000270, 3100070, 3100110, 2000050, 2110010, 2300060, 5110150
        };
        internal const int Quantity = 1;

        /// <summary>
        /// Keeps each mapped ID that is positive, differs from its source, is not already pooled
        /// and passes the equipment test, in Sources order. The pool may be empty.
        /// </summary>
        internal static int[] Resolve(Func<int, int> upgrade, Func<int, bool> availableEquipment)
        {
            var pool = new List<int>();
            foreach (var source in Sources)
            {
                var id = upgrade(source);
                if (id > 0 && id != source && !pool.Contains(id) && availableEquipment(id))
                    pool.Add(id);
            }
            return pool.ToArray();
        }

        /// <summary>
        /// Throws for a null or empty pool or an index outside it, rather than returning a default
        /// ID.
        /// </summary>
        internal static int Choose(int[] pool, int index)
        {
            if (pool == null || pool.Length == 0 || index < 0 || index >= pool.Length)
                throw new ArgumentOutOfRangeException("index");
            return pool[index];
        }

        /// <summary>
        /// Accepts a floor whose normal has y of at least 0.7, that lies within 2 units of the
        /// death height, and whose name lacks "water" or "agua" (ignoring case). For example,
        /// "Rock" with normalY 0.8 and deltaY -1.5 is accepted.
        /// </summary>
        internal static bool AcceptFloor(string name, float normalY, float deltaY)
        {
            return name != null && normalY >= 0.7f && Math.Abs(deltaY) <= 2f &&
                name.IndexOf("water", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("agua", StringComparison.OrdinalIgnoreCase) < 0;
        }
    }

    internal sealed class SurpriseDeathLoot : MonoBehaviour
    {
        private readonly CodexGolemExterno.DeathDropGate _gate = new CodexGolemExterno.DeathDropGate();
        private Character _body;
        private string _scene;
        private Action<string> _report;
        private Vector3 _deathPosition;
        private int _itemID;

        /// <summary>
        /// Needs both a non-alive flag and health at or below zero.
        /// </summary>
        private bool Dead
        {
            get { return _body != null && _body.Stats != null && !_body.Alive && _body.Stats.CurrentHealth <= 0f; }
        }
        /// <summary>
        /// True offline and on the master client.
        /// </summary>
        private bool Authority { get { return !PhotonNetwork.isNonMasterClientInRoom; } }
        private bool Ready
        {
            get
            {
                return SceneManager.GetActiveScene().name == _scene && NetworkLevelLoader.Instance != null &&
                    NetworkLevelLoader.Instance.IsOverallLoadingDone;
            }
        }

        internal void Initialize(Character body, string scene, Action<string> report)
        {
            _body = body;
            _scene = scene;
            _report = report;
            // The gate is armed only when the body is alive at setup.
            _gate.Arm(body != null && body.Alive);
            if (body != null) body.OnDeath += Died;
            if (report != null) report("DROP ARMADO:um equipamento legado surpresa,100% por morte real.");
        }

        private void Update()
        {
            // Catches a death even without the OnDeath event. Repeated calls all go through
            // TryBegin.
            if (Dead) Died();
        }

        private void Died()
        {
            if (!_gate.TryBegin(Dead, Authority, Ready)) return;
            // The position is captured at the moment of death and later centres the floor search.
            _deathPosition = transform.position;
            StartCoroutine(Drop());
        }

        private IEnumerator Drop()
        {
            // The first attempt happens one frame after death.
            yield return null;
            var deadline = Time.realtimeSinceStartup + 15f;
            while (_gate.Pending && Dead && Authority && Ready && Time.realtimeSinceStartup < deadline)
            {
                if (ItemManager.Instance != null && ResourcesPrefabManager.Instance != null)
                {
                    Vector3 position;
                    // The item is chosen once and reused across later retries.
                    if (_itemID == 0)
                    {
                        try
                        {
                            var pool = SurpriseLegacyPolicy.Resolve(
                                Item.GetItemIDForLegacy,
                                id => ResourcesPrefabManager.Instance.GetItemPrefab(id) is Equipment);
                            // An empty pool leaves the ID at 0, so the loop waits until the
                            // deadline and then cancels.
                            if (pool.Length != 0)
                                _itemID = SurpriseLegacyPolicy.Choose(pool, UnityEngine.Random.Range(0, pool.Length));
                        }
                        catch (Exception gen)
                        {
                            if (_report != null) _report("DROP PLANO FALHOU:" + gen.Message);
                            _gate.Cancel();
                            yield break;
                        }
                    }
                    if (_itemID != 0 && TryPoint(out position))
                    {
                        // After the commit no retry happens; a generation error is only reported.
                        if (!_gate.TryCommit(Dead, Authority, Ready)) yield break;
                        try
                        {
                            // Same native generation used by vanilla drops. No
                            // visual substitution, duplicate, or forced stats.
                            var item = ItemManager.Instance.GenerateItemNetwork(_itemID);
                            if (item == null) throw new InvalidOperationException("Native reward generation returned null");
                            item.RemainingAmount = 1;
                            item.IsPickable = true;
                            item.ForceNonSavable = false;
                            // Laid on its side with a 90-degree roll, using the body's yaw.
                            item.ChangeParent(null, position,
                                Quaternion.Euler(0f, transform.eulerAngles.y, 90f));
                            item.ResetTargetMove();
                            item.SetForceSyncPos();
                            if (_report != null)
                                _report("DROP OK:equipamento legado surpresa;uma unidade;UID=" +
                                    item.UID + ";pos=" + position);
                        }
                        catch (Exception gen) { if (_report != null) _report("DROP FALHOU:sem repetir geracao;" + gen.Message); }
                        yield break;
                    }
                }
                yield return new WaitForSeconds(0.25f);
            }
            // Reached when the deadline passes or the state check fails before any drop.
            if (_gate.Pending) if (_report != null) _report("DROP CANCELADO:sem equipamento legado disponivel/piso/servicos ou troca de cena/autoridade.");
            // Without an available equipment item or safe authority, never
            // substitute a raw/default world model or retry on a later frame.
            _gate.Cancel();
        }

        /// <summary>
        /// Tries 8 points 2.3 units out at 45-degree steps (for example, ring 2 gives offset x
        /// 2.3), then the death point itself. Each cast covers 2.5 above to 3.5 below the death
        /// height. The first ring with any clear floor wins, using the hit nearest in height.
        /// </summary>
        private bool TryPoint(out Vector3 position)
        {
            var floors = Global.GeneralEnvironmentMask;
            for (var ring = 0; ring <= 8; ring++)
            {
                var offset = ring == 8 ? Vector3.zero
                    : Quaternion.Euler(0f, ring * 45f, 0f) * Vector3.forward * 2.3f;
                var start = _deathPosition + offset;
                var found = false;
                var bestDelta = float.MaxValue;
                var bestPoint = default(Vector3);
                foreach (var hit in Physics.RaycastAll(start + Vector3.up * 2.5f, Vector3.down,
                    6f, floors, QueryTriggerInteraction.Ignore))
                {
                    var floor = hit.collider;
                    if (floor == null || !floor.enabled || floor.isTrigger ||
                        !SurpriseLegacyPolicy.AcceptFloor(floor.name, hit.normal.y,
                        hit.point.y - _deathPosition.y)) continue;
                    var blocked = false;
                    // Any other environment collider whose top lies more than 0.12 above the hit,
                    // within a 0.22 sphere 0.35 up, blocks that point.
                    foreach (var other in Physics.OverlapSphere(hit.point + Vector3.up * 0.35f,
                        0.22f, floors, QueryTriggerInteraction.Ignore))
                    {
                        if (other != floor && other.bounds.max.y > hit.point.y + 0.12f)
                        {
                            blocked = true;
                            break;
                        }
                    }
                    if (blocked) continue;
                    var delta = Mathf.Abs(hit.point.y - _deathPosition.y);
                    if (delta < bestDelta)
                    {
                        bestDelta = delta;
                        // Raised 0.2 above the floor.
                        bestPoint = hit.point + Vector3.up * 0.2f;
                        found = true;
                    }
                }
                if (found)
                {
                    position = bestPoint;
                    return true;
                }
            }
            // On failure the death position is returned but not used, because the caller checks
            // the result.
            position = _deathPosition;
            return false;
        }

        /// <summary>
        /// Called by the boss plugin's Cleanup and by OnDestroy; it also stops a running Drop.
        /// </summary>
        internal void Cancel()
        {
            _gate.Cancel();
            StopAllCoroutines();
        }
        private void OnDestroy()
        {
            Cancel();
            if (_body != null) _body.OnDeath -= Died;
        }
    }
}
