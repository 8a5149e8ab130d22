/*
 * Holds the forest colossus's fixed combat numbers and reach tests, a component that keeps a
 * native body invisible, and an adapter that routes the colossus's player searches, opponent
 * searches and log lines through the CodexFendaHostil plug-in.
 */
using System.Collections.Generic;
using CodexFendaHostil;
using UnityEngine;

namespace CodexColossoFloresta
{
    internal sealed class Plugin
    {
        /// <summary>
        /// A radius of 40 or less counts as a combat search, so players in safe areas are skipped,
        /// while a 135 search still finds them.
        /// </summary>
        internal static Character NearestPlayer(Vector3 p, float r) { return CodexFendaHostil.Plugin.NearestPlayer(p, r, r <= 40f); }
        internal static Character NearestOpponent(Vector3 p, float r) { return CodexFendaHostil.SummonCombat.NearestOpponent(p, r); }
        internal void Message(string s) { CodexFendaHostil.Plugin.Report("Floresta", s); }
        internal static readonly Plugin Instance = new Plugin();
    }

    public static class ForestCombat
    {
        public const float Health = 600f;
        public const float SlamDamage = 36f;
        public const float SlamImpact = 70f;
        public const float RockDamage = 28f;
        public const float RockImpact = 32f;
        public const float StrikeRange = 3.8f;
        /// <summary>
        /// Step 1 gives 22 damage; any other step, including 0, gives 26.
        /// </summary>
        public static float StrikeDamage(int step) { return step == 1 ? 22 : 26; }
        public static float StrikeImpact(int step) { return step == 1 ? 28 : 38; }
        /// <summary>
        /// Caps healing at the 600 maximum: 590 healed by 25 gives 600.
        /// </summary>
        public static float HealedHealth(float health, float amount) { return Mathf.Min(Health, health + amount); }
        /// <summary>
        /// A target passes when its feet are within 2.5 vertically, within 3.8 horizontally and
        /// within 60 degrees of forward, and a line from 1.8 above the origin to its center hits no
        /// environment layer; feet 3 ahead and 1 up pass.
        /// </summary>
        public static bool CanStrike(Vector3 origin, Vector3 forward, Vector3 feet, Vector3 center, int environment)
        {
            Vector3 v = feet - origin;
            if (Mathf.Abs(v.y) > 2.5f) return false;
            v.y = 0f;
            return v.magnitude <= StrikeRange
                && Vector3.Angle(forward, v) <= 60f
                && !Physics.Linecast(origin + Vector3.up * 1.8f, center, environment, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Same height and line-of-sight test as CanStrike, but with a 5 reach and no facing check,
        /// so a target behind still counts.
        /// </summary>
        public static bool CanSlam(Vector3 origin, Vector3 feet, Vector3 center, int environment)
        {
            Vector3 v = feet - origin;
            if (Mathf.Abs(v.y) > 2.5f) return false;
            v.y = 0f;
            return v.magnitude <= 5f && !Physics.Linecast(origin + Vector3.up * 1.8f, center, environment, QueryTriggerInteraction.Ignore);
        }
    }

    internal sealed class InvisibleReceiver : MonoBehaviour
    {
        private readonly List<Renderer> renderers = new List<Renderer>();
        private float started = -1f;
        private float nextScan;
        /// <summary>
        /// Renderers the body adds later are caught by rescanning every 0.15 s for the first 4 s,
        /// then once a second; unscaled time keeps this running while paused, and every frame turns
        /// off each enabled renderer found.
        /// </summary>
        private void LateUpdate()
        {
            if (started < 0f) started = Time.unscaledTime;
            if (Time.unscaledTime >= nextScan)
            {
                GetComponentsInChildren<Renderer>(true, renderers);
                nextScan = Time.unscaledTime + (Time.unscaledTime - started < 4f ? 0.15f : 1f);
            }
            foreach (Renderer renderer in renderers) if (renderer != null && renderer.enabled) renderer.enabled = false;
        }
    }
}
