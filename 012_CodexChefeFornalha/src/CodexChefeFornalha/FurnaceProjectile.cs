/*
 * Flies a fireball in a straight line toward an aim point. It tests each sub-step for hits and
 * destroys itself on the first hit or after 36 units. Initialize sets the direction and layer
 * masks and builds the visible sphere and trail, and Update steps the motion. FindCollision is the
 * hit test, which checks overlaps at the start point before sweeping forward. The owner decides
 * which colliders count through Victim and receives accepted hits through Hit.
 */
using System; using UnityEngine;
namespace CodexChefeFornalha
{
    public sealed class FurnaceProjectile : MonoBehaviour
    {
        /// <summary>
        /// Visible only toggles rendering. Paused stops movement, while visibility still updates.
        /// </summary>
        public Func<Collider, bool> Victim; public Action<Collider, Vector3> Hit; public Func<bool> Paused; public Func<bool> Visible;
        private const float Speed = 14f, Range = 36f, Radius = 0.25f;
        private Vector3 _velocity; private float _travel; private int _environment, _targets; private Material _material, _trailMaterial; private Renderer _renderer; private TrailRenderer _trail;
        public bool Finished { get; private set; }
        public void Initialize(Vector3 aim, int environment, int targets)
        {
            // The velocity is fixed at launch, so later movement never re-aims.
            _velocity = (aim - transform.position).normalized * Speed; _environment = environment; _targets = targets;
            // The sphere's collider is disabled and destroyed so the projectile's own overlap and
            // sweep queries cannot find its visual.
            GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Sphere); visual.name = "Bola_Fornalha"; visual.transform.SetParent(transform, false); Collider collider = visual.GetComponent<Collider>(); collider.enabled = false; UnityEngine.Object.Destroy(collider); visual.transform.localScale = Vector3.one * 0.45f;
            // Both materials are created per projectile and destroyed again in OnDestroy.
            _material = new Material(Shader.Find("Standard")) { color = new Color(1f, 0.32f, 0.035f) }; _material.EnableKeyword("_EMISSION"); _material.SetColor("_EmissionColor", new Color(3f, 0.65f, 0.025f)); _renderer = visual.GetComponent<Renderer>(); _renderer.sharedMaterial = _material; _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _trailMaterial = new Material(Shader.Find("Sprites/Default")); _trail = gameObject.AddComponent<TrailRenderer>(); _trail.sharedMaterial = _trailMaterial; _trail.time = 0.3f; _trail.startWidth = 0.4f; _trail.endWidth = 0f; _trail.startColor = new Color(1f, 0.45f, 0.035f, 0.9f); _trail.endColor = new Color(0.7f, 0.1f, 0.02f, 0f); _trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        private void Update()
        {
            if (Finished) return; bool visible = Visible == null || Visible(); _renderer.enabled = visible; _trail.enabled = visible; if (Paused != null && Paused()) return;
            // Frame time is capped at 0.25 s, then sub-stepped at 0.025 s.
            float frame = Mathf.Min(Time.deltaTime, 0.25f); int steps = Mathf.Max(1, Mathf.CeilToInt(frame / 0.025f));
            for (int i = 0; i < steps && !Finished; i++)
            {
                // Each step covers Speed times the sub-step time, trimmed so the total never
                // passes Range. For example, a 0.1 s frame gives 4 steps of 0.35 units.
                float step = Mathf.Min(Speed * frame / steps, Range - _travel);
                if (FindCollision(transform.position, _velocity.normalized, step, _environment, _targets, Victim, out Collider collider, out Vector3 point))
                {
                    // Finished is set because Destroy takes effect only after the frame ends. Hit
                    // fires only when Victim accepts the collider, so environment hits end the
                    // projectile without a callback.
                    Finished = true; if (Victim != null && Victim(collider)) Hit?.Invoke(collider, point); UnityEngine.Object.Destroy(gameObject); return;
                }
                transform.position += _velocity.normalized * step; _travel += step;
                if (_travel >= Range) { Finished = true; UnityEngine.Object.Destroy(gameObject); }
            }
        }
        public static bool FindCollision(Vector3 start, Vector3 direction, float length, int environment, int targets, Func<Collider, bool> victim, out Collider collider, out Vector3 point)
        {
            // nearest starts just beyond length, so a hit exactly at the end of the sweep still
            // counts.
            collider = null; point = start; float nearest = length + 0.001f;
            Collider[] touching = Physics.OverlapSphere(start, Radius, environment | targets, QueryTriggerInteraction.Collide);
            // A solid environment collider already touching the start wins first, then any
            // touching collider Victim accepts. Both report the start point as the hit point.
            foreach (Collider found in touching) if (!found.isTrigger && (environment & (1 << found.gameObject.layer)) != 0) { collider = found; return true; }
            foreach (Collider found in touching) if (victim != null && victim(found)) { collider = found; return true; }
            // Triggers are included so that trigger victims can be accepted. Qualifying hits
            // compete by distance, and the nearest is kept.
            foreach (RaycastHit cast in Physics.SphereCastAll(start, Radius, direction, length, environment | targets, QueryTriggerInteraction.Collide))
            {
                if (((!cast.collider.isTrigger && (environment & (1 << cast.collider.gameObject.layer)) != 0) || (victim != null && victim(cast.collider))) && cast.distance < nearest) { nearest = cast.distance; collider = cast.collider; point = cast.point; }
            }
            return collider != null;
        }
        /// <summary>
        /// Destroying the object does not free the materials created in Initialize, so they are
        /// destroyed here.
        /// </summary>
        private void OnDestroy() { if (_material != null) UnityEngine.Object.Destroy(_material); if (_trailMaterial != null) UnityEngine.Object.Destroy(_trailMaterial); }
    }
}
