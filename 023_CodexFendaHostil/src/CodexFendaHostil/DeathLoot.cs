/*
 * Spawns loot once when a tracked character dies in the citadel scene, and only on the room's
 * master side. Death is caught both by the OnDeath event and by polling in Update, and
 * DeathDropGate decides whether a drop may begin and commit. The Drop coroutine waits for the item
 * managers, rolls one fixed reward plan, finds separate ground points near the recorded death
 * spot, commits the gate, and then generates each item over the network. If death, authority or
 * scene readiness is lost, or 15 seconds pass without placement, the gate is cancelled and nothing
 * spawns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CodexCombat;
using CodexGolemExterno;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace CodexFendaHostil
{
    internal sealed class DeathLoot : MonoBehaviour
    {
        /// <summary>
        /// One shared generator for every instance, used for both chance rolls and pool indexes.
        /// </summary>
        private static readonly System.Random Random = new System.Random();
        private readonly DeathDropGate _gate = new DeathDropGate();
        private Character _body;
        private MonsterKind _kind;
        private string _lot;
        private Vector3 _deathPosition;
        private Vector3 _deathForward;
        private bool Ready { get { return SceneManager.GetActiveScene().name == "OCK_codexfendacitadel" && NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone; } }
        /// <summary>
        /// A body counts as dead only when it is not alive and its health is zero or below; a
        /// missing body or stats never counts.
        /// </summary>
        private bool Dead { get { return _body != null && _body.Stats != null && !_body.Alive && _body.Stats.CurrentHealth <= 0f; } }
        private bool Authority { get { return !PhotonNetwork.isNonMasterClientInRoom; } }
        internal void Initialize(Character body, MonsterKind kind, string lot)
        {
            _body = body; _kind = kind; _lot = lot;
            // The gate is armed only if the body was alive when tracking started.
            _gate.Arm(body != null && body.Alive);
            if (body != null) body.OnDeath += Died;
            Plugin.Report(_lot, "DROP ARMADO:uma roupa nativa20% +uma arma custom20%,independentes;max2 por morte real.");
        }
        /// <summary>
        /// Polling covers deaths that the OnDeath event may not report; the gate keeps repeated
        /// calls from starting a second drop.
        /// </summary>
        private void Update() { if (Dead) Died(); }
        private void Died()
        {
            if (!_gate.TryBegin(Dead, Authority, Ready)) return;
            // The position and facing are stored at death so that later placement attempts use a
            // fixed origin even if the body moves.
            _deathPosition = transform.position;
            _deathForward = transform.forward;
            StartCoroutine(Drop());
        }
        private int[] Plan()
        {
            Func<int, bool> exists = id => ResourcesPrefabManager.Instance.GetItemPrefab(id) != null;
            int[] armorAvailable = LootPolicy.Available(LootPolicy.Armor(_kind), exists);
            int[] weaponAvailable = LootPolicy.Available(LootPolicy.CustomWeapons, exists);
            if (armorAvailable.Length != 3 || weaponAvailable.Length != 5) Plugin.Report(_lot, "DROP AVISO:prefabs disponiveis roupa=" + armorAvailable.Length + "/3,armas=" + weaponAvailable.Length + "/5;ausentes nunca gerados.");
            // An index is drawn only for a non-empty pool; otherwise 0 is passed and Roll skips
            // that pool.
            return LootPolicy.Roll(armorAvailable, weaponAvailable, Random.NextDouble(), armorAvailable.Length == 0 ? 0 : Random.Next(armorAvailable.Length), Random.NextDouble(), weaponAvailable.Length == 0 ? 0 : Random.Next(weaponAvailable.Length));
        }
        private IEnumerator Drop()
        {
            // Waiting one frame lets the death settle before the managers are checked.
            yield return null;
            float deadline = Time.realtimeSinceStartup + 15f;
            int[] rewards = null;
            while (_gate.Pending && Dead && Authority && Ready && Time.realtimeSinceStartup < deadline)
            {
                if (ItemManager.Instance != null && ResourcesPrefabManager.Instance != null)
                {
                    if (rewards == null)
                    {
                        try { rewards = Plan(); }
                        catch (Exception exception) { Plugin.Report(_lot, "DROP PLANO FALHOU,sem rerrolar:" + exception); _gate.Cancel(); }
                        if (!_gate.Pending) yield break;
                        // An empty plan still commits the gate, so the death counts as handled
                        // with no items.
                        if (rewards.Length == 0) { _gate.TryCommit(Dead, Authority, Ready); Plugin.Report(_lot, "DROP SORTEIO:nenhum item nesta morte (roupa20%/arma20%)."); yield break; }
                        Plugin.Report(_lot, "DROP SORTEIO:" + string.Join(",", rewards) + ";plano fixo,sem nova rolagem.");
                    }
                    Vector3[] positions;
                    // The plan stays fixed across loop passes; only the placement is retried.
                    if (TryPositions(rewards.Length, out positions))
                    {
                        // The gate is committed before any item is created, so a failure partway
                        // through is logged and never regenerates items.
                        if (!_gate.TryCommit(Dead, Authority, Ready)) yield break;
                        for (int index = 0; index < rewards.Length; index++)
                        {
                            try
                            {
                                Item item = ItemManager.Instance.GenerateItemNetwork(rewards[index]);
                                if (item == null) throw new InvalidOperationException("Item generation returned null:" + rewards[index]);
                                item.IsPickable = true;
                                item.ForceNonSavable = false;
                                // The item is unparented at its point with the death yaw and a 90
                                // degree roll, which lays it on its side.
                                item.ChangeParent(null, positions[index], Quaternion.Euler(0f, transform.eulerAngles.y, 90f));
                                item.ResetTargetMove();
                                item.SetForceSyncPos();
                                Plugin.Report(_lot, "DROP OK:item=" + rewards[index] + ";UID=" + item.UID + ";pos=" + positions[index] + ";nativo/coletavel;uma copia.");
                            }
                            catch (Exception exception) { Plugin.Report(_lot, "DROP FALHOU item=" + rewards[index] + ";nao repetir geracao:" + exception); }
                        }
                        yield break;
                    }
                }
                // Missing managers or no free points lead to another try every quarter second
                // until the deadline.
                yield return new WaitForSeconds(0.25f);
            }
            // Reaching here with the gate still pending means the loop ended on a condition or the
            // deadline, not on a drop.
            if (_gate.Pending) Plugin.Report(_lot, "DROP CANCELADO:sem apoio/servicos ou cena/autoridade mudou;sem item flutuante.");
            _gate.Cancel();
        }
        private bool TryPositions(int count, out Vector3[] positions)
        {
            positions = new Vector3[count];
            for (int index = 0; index < count; index++)
            {
                bool found = false;
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    // Each item starts at its own 90 degree offset and steps by 45 per attempt;
                    // for example, item 1 on attempt 2 faces 90 + 90 = 180 degrees from the death
                    // facing.
                    Vector3 direction = Quaternion.Euler(0f, attempt * 45f + index * 90f, 0f) * _deathForward;
                    Vector3 point;
                    if (MarshDropGround.TryLootPoint(_deathPosition, direction, Global.GeneralEnvironmentMask, out point))
                    {
                        bool reserved = false;
                        // A point closer than 0.8 to an earlier item's point is taken as occupied.
                        for (int previous = 0; previous < index; previous++) if (Vector3.Distance(point, positions[previous]) < 0.8f) reserved = true;
                        if (!reserved) { positions[index] = point; found = true; break; }
                    }
                }
                // If any item lacks a point, the whole set fails, so Drop waits and retries every
                // position together.
                if (!found) return false;
            }
            return true;
        }
        internal void Cancel() { _gate.Cancel(); StopAllCoroutines(); }
        /// <summary>
        /// Unsubscribing from OnDeath keeps a destroyed component from being called by the body.
        /// </summary>
        private void OnDestroy() { Cancel(); if (_body != null) _body.OnDeath -= Died; }
    }
}
