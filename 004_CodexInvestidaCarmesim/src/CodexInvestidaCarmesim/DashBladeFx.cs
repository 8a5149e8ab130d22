/*
 * Animates a dash blade effect. Each frame it follows the shared pause query, freezing the sparks
 * and the trail while the game is paused, and otherwise pulses the glow's height; Bind must supply
 * all three parts first.
 */
using UnityEngine;

namespace CodexInvestidaCarmesim {
    public sealed class DashBladeFx : MonoBehaviour {
        private Transform glow;
        private ParticleSystem sparks;
        private TrailRenderer trail;
        private float age;
        private bool paused;

        internal void Bind(Transform halo, ParticleSystem particles, TrailRenderer tail) {
            glow = halo;
            sparks = particles;
            trail = tail;
        }

        private void OnDestroy() {
            if (trail != null) Destroy(trail.gameObject);
        }

        private void Update() {
            bool freeze = DashVisual.Paused?.Invoke() == true;
            if (freeze != paused) {
                paused = freeze;
                if (freeze) sparks.Pause();
                else sparks.Play();
                trail.emitting = !freeze;
            }
            if (freeze) return;
            age += Time.deltaTime;
            // The sine runs at 31 rad/s and moves the pulse between 0.92 and 1.08, so the glow's y
            // scale swings from about 3.13 to 3.67.
            float pulse = 1f + 0.08f * Mathf.Sin(age * 31f);
            glow.localScale = new Vector3(1.04f, 3.4f * pulse, 1f);
        }
    }
}
