/*
 * Shared combat helpers for a stone creature. Plugin forwards player and opponent lookups and log
 * messages to other modules. StoneCombat gives fixed values per blow and a hit test built on them,
 * and InvisibleReceiver keeps every renderer under its object switched off.
 */
using System.Collections.Generic;
using UnityEngine;
using SideLoader;
using CodexFendaHostil;

namespace CodexGolemExterno {
    internal sealed class Plugin {
        internal static Character NearestPlayer(Vector3 p, float r) { return CodexValePrismatico.Plugin.NearestPlayer(p, r, r <= 40f); }
        internal static Character NearestOpponent(Vector3 p, float r) { return CodexFendaHostil.SummonCombat.NearestOpponent(p, r); }
        internal static readonly Plugin Instance = new Plugin();
        internal void Message(string s) { CodexValePrismatico.Plugin.Report("Quartzo", s); }
    }
    public static class StoneCombat {
        /// <summary>
        /// GroundSlam gets the larger value in each of these three, and every other StoneBlow gets
        /// the second value: 16 damage, 22 impact and a reach of about 2.65.
        /// </summary>
        public static float Damage(StoneBlow blow) { return blow == StoneBlow.GroundSlam ? 24f : 16f; }
        public static float Impact(StoneBlow blow) { return blow == StoneBlow.GroundSlam ? 65f : 22f; }
        public static float Radius(StoneBlow blow) { return blow == StoneBlow.GroundSlam ? 4.5f : 2.6499999f; }
        public static bool CanHit(Vector3 origin, Vector3 forward, Vector3 feet, Vector3 center, StoneBlow blow, int environment) {
            // Feet more than 2.5 above or below the origin fail at once, and then the offset is
            // flattened. For example, a target 3 ahead and 1 up fails a normal blow (3 > 2.65) but
            // passes a GroundSlam, which also skips the 55-degree facing cone.
            var delta = feet - origin; if (Mathf.Abs(delta.y) > 2.5f) return false; delta.y = 0f;
            if (delta.magnitude > Radius(blow) || (blow != StoneBlow.GroundSlam && Vector3.Angle(forward, delta) > 55f)) return false;
            // The sight line starts 1.3 above the origin, ends at the target's center, uses the
            // given environment mask and ignores triggers.
            return !Physics.Linecast(origin + Vector3.up * 1.3f, center, environment, QueryTriggerInteraction.Ignore);
        }
    }
    internal sealed class InvisibleReceiver : MonoBehaviour {
        private readonly List<Renderer> renderers = new List<Renderer>();
        private float started = -1f, nextScan;
        private void LateUpdate() {
            if (started < 0f) started = Time.unscaledTime;
            if (Time.unscaledTime >= nextScan) {
                GetComponentsInChildren<Renderer>(true, renderers);
                // started is set on the first LateUpdate. Children are rescanned every 0.15 s for
                // the first 4 s and then once a second, so renderers added later are found too.
                // The loop below disables them again every frame.
                nextScan = Time.unscaledTime + (Time.unscaledTime - started < 4f ? .15f : 1f);
            }
            foreach (var renderer in renderers) if (renderer != null && renderer.enabled) renderer.enabled = false;
        }
    }
}
