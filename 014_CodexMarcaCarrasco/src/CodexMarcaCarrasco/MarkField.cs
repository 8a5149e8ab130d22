/*
 * A delayed three-strike damage zone fixed to a ground point. Bind draws the ring and plays a
 * sound. Update advances age only while gameplay is unpaused and fires strikes at 2.0, 2.3 and 2.6
 * seconds, and each Strike damages every eligible character in a sphere once. The object destroys
 * itself after 3.45 seconds, or at once if the owner is dead or gone or loading is not done.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
namespace CodexMarcaCarrasco
{
    public sealed class MarkField : MonoBehaviour
    {
        private const float Delay = 2f, Interval = .30f, Radius = 1.6f, Damage = 35f, Impact = 12f;
        private Character owner; private Vector3 point; private float age; private int next;
        internal void Bind(Character value, Vector3 ground)
        {
            owner = value; point = ground; transform.position = ground;
            MarkVisual.Ring(transform); MarkVisual.Sound(GlobalAudioManager.Sounds.MagicJudgmentCutGlyph, point);
            Plugin.Log.LogMessage("[MarcaCarrasco] MARCADA;fixed ground point;delay2s;3x35Ethereal/12impact");
        }
        private void Update()
        {
            var loader = NetworkLevelLoader.Instance;
            if (owner == null || !owner.Alive || loader == null || !loader.IsOverallLoadingDone) { Destroy(gameObject); return; }
            if (loader.IsGameplayPaused) return; age += Time.deltaTime;
            // A while loop rather than an if lets one long frame fire every strike that is due. If
            // age jumps from 1.9 to 2.35, strikes 1 and 2 fire in the same frame.
            while (next < 3 && age >= Delay + next * Interval) { Strike(next); next++; }
            if (age > 3.45f) Destroy(gameObject);
        }
        private void Strike(int index)
        {
            MarkVisual.Slash(point, index); MarkVisual.Sound(GlobalAudioManager.Sounds.MagicContagion, point);
            // seen stops a character with several hitbox colliders from being hit more than once
            // per strike.
            var hit = 0; var seen = new HashSet<Character>();
            foreach (var collider in Physics.OverlapSphere(point + Vector3.up * 1.1f, Radius, LayerMask.GetMask("Hitbox"), QueryTriggerInteraction.Collide))
            {
                var target = collider.GetComponentInParent<Hitbox>()?.OwnerChar; if (target == null || !seen.Add(target) || target == owner || !target.Alive || target.Invincible || target.IsLocalPlayer || owner.TargetingSystem == null || !owner.TargetingSystem.IsTargetable(target)) continue;
                // Skips targets more than 2.3 units above or below the mark, or hidden by
                // environment geometry seen from just above the mark.
                if (Mathf.Abs(target.CenterPosition.y - point.y) > 2.3f || Physics.Linecast(point + Vector3.up * .8f, target.CenterPosition, Global.GeneralEnvironmentMask, QueryTriggerInteraction.Ignore)) continue;
                var direction = (target.CenterPosition - owner.CenterPosition).normalized;
                target.ReceiveHit(null, new DamageList(DamageType.Types.Ethereal, Damage), direction, target.CenterPosition, 45f, 1f, owner, Impact, true);
                hit++;
            }
            if (hit > 0) MarkVisual.Sound(GlobalAudioManager.Sounds.MagicDeath, point);
            Plugin.Log.LogMessage("[MarcaCarrasco] CORTE:" + (index + 1) + "/3;hits=" + hit);
        }
    }
}
