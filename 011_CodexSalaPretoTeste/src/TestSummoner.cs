/*
 * Summons and removes a single arena enemy from a SideLoader character template, and adds helpers
 * that keep it visible only near the room, lift its visuals, and make it chase and strike the
 * nearest local player. RequestSummon starts the SummonEnemy coroutine, which sets _activeEnemy
 * only after setup ends, while _working blocks a second summon in the meantime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using SideLoader;

namespace CodexSalaPretoTeste
{
    internal sealed class TestSummoner : MonoBehaviour
    {
        internal const string EnemyTemplateUid = "codex.character.arena.inimigo";
        internal Vector3 SpawnPosition;
        private bool _working;
        private float _nextAttempt;
        private Character _activeEnemy;

        internal bool RequestSummon()
        {
            // Refuses while a summon is running, during the retry cooldown, or on a non-master
            // client in a room; true only means the coroutine started, not that an enemy appeared.
            if (_working || Time.time < _nextAttempt || PhotonNetwork.isNonMasterClientInRoom) return false;
            if (_activeEnemy != null)
            {
                if (_activeEnemy.Alive) { Debug.Log("[SalaPreta] Ja existe um desafiante ativo na arena."); return false; }
                // A dead previous enemy is destroyed before the new summon, while a live one
                // blocks the request.
                UnityEngine.Object.Destroy(_activeEnemy.gameObject); _activeEnemy = null;
            }
            StartCoroutine(SummonEnemy()); return true;
        }

        internal bool DismissEnemy()
        {
            if (_activeEnemy == null) { Debug.Log("[SalaPreta] Nao existe desafiante ativo para dispensar."); return false; }
            UnityEngine.Object.Destroy(_activeEnemy.gameObject); _activeEnemy = null;
            _working = false; Debug.Log("[SalaPreta] Ardan encerrou a prova e removeu o desafiante."); return true;
        }

        private IEnumerator SummonEnemy()
        {
            _working = true;
            yield return new WaitForSeconds(.8f);
            SL_Character template;
            // A missing template or failed spawn sets a 4 s cooldown and releases _working.
            if (!CustomCharacters.Templates.TryGetValue(EnemyTemplateUid, out template) || template == null)
            { Debug.LogError("[SalaPreta] Template do inimigo da arena nao foi carregado pelo SideLoader."); _nextAttempt = Time.time + 4f; _working = false; yield break; }
            // Spawns facing yaw 180 with a new 32-hex-digit id, then waits another 0.8 s before
            // checking the result.
            Character enemy = template.Spawn(SpawnPosition, new Vector3(0f, 180f, 0f), Guid.NewGuid().ToString("N"), null);
            yield return new WaitForSeconds(.8f);
            if (enemy == null) { _nextAttempt = Time.time + 4f; _working = false; yield break; }
            // Moves the enemy to the Corrupted faction and refreshes its targeting; exceptions
            // from Encounter are swallowed so the rest of the setup still runs.
            enemy.ChangeFaction(Character.Factions.Corrupted, true);
            if (enemy.TargetingSystem != null) enemy.TargetingSystem.InitTargetableFaction();
            CharacterAI ai = enemy.GetComponent<CharacterAI>();
            if (ai != null)
            {
                ai.UpdateAIWhenFar = true; ai.IgnoreSpawnAnim = true; ai.SetNPCActive(true);
                try { ai.Encounter(); } catch { }
            }
            // Adds chasing, visibility tied to Plugin.RoomCenter, and a 0.08 m visual lift.
            enemy.gameObject.AddComponent<PocketEnemyMover>().Owner = enemy;
            enemy.gameObject.AddComponent<NativePocketVisibility>().RoomCenter = Plugin.RoomCenter;
            enemy.gameObject.AddComponent<NpcVisualLift>().Height = .08f;
            _activeEnemy = enemy; _working = false;
            Debug.Log("[SalaPreta] Ardan invocou o desafiante por uma escolha de dialogo.");
        }
    }

    internal sealed class NpcVisualLift : MonoBehaviour
    {
        internal float Height = .08f;
        /// <summary>
        /// Polls each frame for up to 8 s of real time for a CharacterVisuals on a child rather
        /// than on this object, and raises it by Height once; otherwise it logs a warning.
        /// </summary>
        private IEnumerator Start()
        {
            float deadline = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < deadline)
            {
                CharacterVisuals visuals = GetComponentInChildren<CharacterVisuals>(true);
                if (visuals != null && visuals.transform != transform)
                {
                    Vector3 p = visuals.transform.localPosition;
                    visuals.transform.localPosition = new Vector3(p.x, p.y + Height, p.z);
                    Debug.Log("[SalaPreta] Visual do NPC elevado em " + Height.ToString("0.00") + " m.");
                    yield break;
                }
                yield return null;
            }
            Debug.LogWarning("[SalaPreta] Nao foi possivel localizar CharacterVisuals para corrigir os pes do NPC.");
        }
    }

    internal sealed class PocketEnemyMover : MonoBehaviour
    {
        internal Character Owner;
        private CharacterAI _ai;
        private Vector3 _lastPosition;
        private float _stuckTime, _nextAttack;

        private void Start()
        {
            if (Owner == null) Owner = GetComponent<Character>();
            _ai = GetComponent<CharacterAI>();
            _lastPosition = transform.position;
        }

        private void Update()
        {
            if (Owner == null || !Owner.Alive) return;
            Character target = FindNearestPlayer(45f);
            if (target == null) return;
            float distance = Vector3.Distance(Owner.CenterPosition, target.CenterPosition);
            // Pathing is handed to the AI only beyond 2.2 m.
            if (_ai != null && distance > 2.2f) _ai.SetDestination(target.transform.position, true);
            float moved = Vector3.Distance(transform.position, _lastPosition);
            // Stuck time grows while the object moves less than 0.015 per frame and is still over
            // 2.6 from the target; at 60 fps, the 0.7 s limit is about 42 frames.
            _stuckTime = moved < .015f && distance > 2.6f ? _stuckTime + Time.deltaTime : 0f;
            _lastPosition = transform.position;
            if (_stuckTime > .7f && distance > 2.4f)
            {
                // When stuck, it turns toward the target and slides at 2.25 m/s on the ground
                // plane, ignoring any height difference.
                Vector3 dir = target.transform.position - transform.position; dir.y = 0f;
                if (dir.sqrMagnitude > .01f)
                {
                    dir.Normalize();
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 7f);
                    transform.position += dir * (2.25f * Time.deltaTime);
                }
            }
            if (distance <= 2.6f && Time.time >= _nextAttack && _ai != null)
            {
                // Within 2.6 it tries an attack at most every 2.2 s, and errors from Attack are
                // ignored.
                _nextAttack = Time.time + 2.2f;
                try { _ai.Attack(0, 0); } catch { }
            }
        }

        private Character FindNearestPlayer(float range)
        {
            // Compares squared distances against 45² = 2025 and returns null when no live local
            // player is strictly inside that range.
            Character nearest = null; float best = range * range;
            foreach (Character p in UnityEngine.Object.FindObjectsOfType<Character>())
            {
                if (p == null || !p.IsLocalPlayer || !p.Alive) continue;
                float d = (p.CenterPosition - Owner.CenterPosition).sqrMagnitude;
                if (d < best) { nearest = p; best = d; }
            }
            return nearest;
        }
    }
}
