/*
 * A straight-line ice bolt and a damage-free blast effect. IxronixProjectile attaches the IceBolt
 * component but moves itself: 10 units per second, ending after 18 units or 3 s of age. It tests
 * each step with IceBolt.FindCollision and the Victim filter, and passes the first hit to Impact.
 * NativeIceExplosion loads the blast prefab once in its constructor. Each Play spawns a copy with
 * colliders and non-VFX behaviours switched off, so the copy deals no damage of its own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace CodexColiseumEnemies {
    internal sealed class IxronixProjectile : MonoBehaviour {
        internal Func<Collider, bool> Victim; internal Action<Collider, Vector3> Impact;
        private Vector3 _direction; private float _travelled, _age; private bool _finished;
        internal void Initialize(Vector3 direction) {
            _direction = direction.normalized;
            // Reuse the ice projectile's native cast/VFX and leave impact to Ixronix's real victim gate.
            var motion = gameObject.AddComponent<CodexLoboGelo.IceBolt>();
            // Passes the environment mask and a bitmask holding only the Hitbox layer.
            motion.Initialize(_direction, Global.GeneralEnvironmentMask, 1 << LayerMask.NameToLayer("Hitbox"));
            // Disabled so IceBolt's own Update never runs and only this component moves the bolt.
            motion.enabled = false;
        }
        private void Update() {
            if (_finished || NetworkLevelLoader.Instance == null || !NetworkLevelLoader.Instance.IsOverallLoadingDone
                || NetworkLevelLoader.Instance.IsGameplayPaused) return;
            // Age grows only while unpaused, and with the same 0.05 s frame cap as the motor.
            float delta = Mathf.Min(Time.deltaTime, .05f); _age += delta;
            // The step is capped at the remaining range. With 17.8 travelled, a 0.05 s frame moves
            // 0.2 instead of 0.5.
            float step = Mathf.Min(10f * delta, 18f - _travelled);
            Collider hit; Vector3 point;
            if (CodexLoboGelo.IceBolt.FindCollision(transform.position, _direction, step,
                    Global.GeneralEnvironmentMask, 1 << LayerMask.NameToLayer("Hitbox"), Victim, out hit, out point)) {
                // The impact point is pulled 0.2 back along the flight path. Destroy sits in
                // finally, so a throwing Impact still removes the bolt.
                _finished = true; try { Impact?.Invoke(hit, point - _direction * .2f); } finally { Destroy(gameObject); }
                return;
            }
            transform.position += _direction * step; _travelled += step;
            // 17.999 absorbs float rounding in the running total of steps.
            if (_travelled >= 17.999f || _age >= 3f) { _finished = true; Destroy(gameObject); }
        }
    }
    internal sealed class NativeIceExplosion {
        private readonly GameObject _prefab; private readonly List<GameObject> _effects = new List<GameObject>();
        internal bool Available { get { return _prefab != null; } }
        internal NativeIceExplosion() {
            // On failure the prefab stays null, Available is false, and the motor's schedule never
            // picks the bomb.
            try { _prefab = SideLoader.SL_ShootBlast.GetBlastPrefab(SideLoader.SL_ShootBlast.BlastPrefabs.BeetleFrostIceBlast); }
            catch (Exception ex) { IxronixPlugin.Report("Native ice explosion unavailable: " + ex.Message); }
            IxronixPlugin.Report(Available ? "Native BeetleFrostIceBlast ready (visual only)." : "Native ice blast missing; explosive shot disabled, no fake replacement.");
        }
        internal void Play(Vector3 point, Character owner) {
            if (!Available) return; _effects.RemoveAll(e => e == null);
            // The root starts inactive so the copy can be disarmed before any of its behaviours
            // become active.
            var root = new GameObject("Ixronix_Explosao_Gelo_Nativa"); root.SetActive(false); root.transform.position = point;
            try {
                var instance = UnityEngine.Object.Instantiate(_prefab, root.transform, false);
                foreach (var collider in instance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                foreach (var behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(behaviour is VFXSystem)) behaviour.enabled = false;
                instance.SetActive(true); root.SetActive(true);
                foreach (var vfx in instance.GetComponentsInChildren<VFXSystem>(true))
                    try { vfx.Play(null, owner); } catch (Exception ex) { IxronixPlugin.Report("Native ice VFX: " + ex.Message); }
                foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>(true)) {
                    // Looping is forced off so each burst ends on its own.
                    var main = particle.main; main.loop = false; particle.Play(true);
                }
                // Tracked for Clear and destroyed after 2.5 s either way.
                _effects.Add(root); UnityEngine.Object.Destroy(root, 2.5f);
            } catch (Exception ex) {
                UnityEngine.Object.Destroy(root); IxronixPlugin.Report("Native ice explosion playback failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Destroys every tracked blast immediately; the motor calls this from StopEffects.
        /// </summary>
        internal void Clear() { foreach (var effect in _effects) if (effect != null) UnityEngine.Object.Destroy(effect); _effects.Clear(); }
    }
} // namespace
