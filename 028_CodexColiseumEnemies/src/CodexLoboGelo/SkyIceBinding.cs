/*
 * Flies an ice crystal in a straight line and reports the first thing it strikes. Initialize fixes
 * the direction and builds the mesh, material, trail and mist visuals. Each unpaused frame, Update
 * sweeps the step ahead with FindCollision before moving, and the bolt ends on a hit, at full
 * range or after three seconds of flight. The caller supplies the Victim, Hit, Paused and Visible
 * callbacks. IceVisual generates the soft sprite texture and the mist particles, and OnDestroy
 * frees every runtime asset.
 */
using System;
using UnityEngine;
namespace CodexLoboGelo
{
    public sealed class IceBolt : MonoBehaviour
    {
        /// <summary>
        /// At 10 units per second the 18-unit range takes 1.8 seconds, inside the 3-second age cap.
        /// </summary>
        public const float Speed = 10f, Radius = .18f, Range = 18f;
        /// <summary>
        /// Victim decides which colliders count as targets; Hit is invoked only when the struck
        /// collider passes Victim.
        /// </summary>
        public Func<Collider, bool> Victim;
        public Action<Collider, Vector3> Hit;
        public Func<bool> Paused;
        public Func<bool> Visible;
        int _environment, _targets;
        float _age;
        Material _material;
        Texture2D _texture;
        Material _crystalMaterial;
        Mesh _crystalMesh;
        Renderer[] _renderers;
        public bool Finished { get; private set; }
        public float Travelled { get; private set; }
        public Vector3 Direction { get; private set; }
        public void Initialize(Vector3 direction,
            int environment, int targets)
        {
            // A squared length under 0.001 (length under about 0.03) cannot be normalized
            // reliably, so it is rejected.
            if (direction.sqrMagnitude < .001f)
                throw new ArgumentException("Projectile has no direction");
            Direction = direction.normalized;
            _environment = environment; _targets = targets;
            _texture = IceVisual.Sprite();
            // This sprite material is shared by the mist particles and the trail.
            _material = new Material(Shader.Find("Sprites/Default"))
            { mainTexture = _texture };
            transform.rotation = Quaternion.LookRotation(Direction);

                        _crystalMesh = new Mesh { name = "ClosedIceCrystal" };
            // Two tips, 0.45 ahead and 0.25 behind, plus four points at 0.12 around the local z
            // axis form a closed double pyramid. LookRotation above points that axis along
            // Direction.
            _crystalMesh.vertices = new[] {
                new Vector3(0,0,.45f), new Vector3(0,0,-.25f),
                new Vector3(.12f,0,0), new Vector3(0,.12f,0),
                new Vector3(-.12f,0,0), new Vector3(0,-.12f,0) };
            _crystalMesh.triangles = new[] {
                0,2,3, 0,3,4, 0,4,5, 0,5,2,
                1,3,2, 1,4,3, 1,5,4, 1,2,5 };
            _crystalMesh.RecalculateNormals(); _crystalMesh.RecalculateBounds();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _crystalMesh;
            _crystalMaterial = new Material(Shader.Find("Standard")) {
                color = new Color(.55f, .85f, 1f) };
            _crystalMaterial.SetFloat("_Glossiness", .6f);
            _crystalMaterial.EnableKeyword("_EMISSION");
            _crystalMaterial.SetColor("_EmissionColor", new Color(.08f,.25f,.35f));
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _crystalMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            IceVisual.Particles(transform, _material, 42f, .4f, Radius,
                new Color(.65f, .88f, 1f, .9f));
            var trail = gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = _material; trail.time = .28f;
            trail.startWidth = .24f; trail.endWidth = .01f;
            trail.startColor = new Color(.55f, .8f, 1f, .85f);
            trail.endColor = new Color(.08f, .35f, .9f, 0f);
            trail.minVertexDistance = .04f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Collected after every visual is added, so Update can also toggle the trail and the
            // mist child.
            _renderers = GetComponentsInChildren<Renderer>();
        }
        void Update()
        {
            if (Finished) return;
            // Visibility is applied before the pause check, so paused bolts still hide and show.
            bool visible = Visible == null || Visible();
            foreach (var renderer in _renderers) renderer.enabled = visible;
            if (Paused != null && Paused()) return;
            // Clamping delta to 0.05 caps one step at 0.5 units. The step is also capped by the
            // range left: with 17.8 travelled, min(0.5, 0.2) gives 0.2.
            float remaining, delta = Mathf.Min(Time.deltaTime, .05f);
            _age += delta;
            remaining = Mathf.Min(Speed * delta, Range - Travelled);
            if (FindCollision(transform.position, Direction, remaining,
                _environment, _targets, Victim, out var hit, out var point))
            {
                Finished = true;
                // A wall hit ends the bolt without calling Hit; only colliders accepted by Victim
                // are reported.
                if (hit != null && Victim != null && Victim(hit)) Hit?.Invoke(hit, point);
                Destroy(gameObject);
                return;
            }
            transform.position += Direction * remaining;
            Travelled += remaining;
            // The 0.001 tolerance absorbs float error. Age grows only on unpaused frames, so
            // paused time does not count toward the 3-second cap.
            if (Travelled >= Range - .001f || _age >= 3f)
            { Finished = true; Destroy(gameObject); }
        }
        public static bool FindCollision(Vector3 start, Vector3 direction,
            float length, int environment, int targets,
            Func<Collider, bool> victim, out Collider collider, out Vector3 point)
        {
            // The overlap pass catches colliders already touching the start and reports the start
            // as the contact point.
            collider = null; point = start;
            float nearest = length + .001f;
            foreach (var candidate in Physics.OverlapSphere(start, Radius,
                environment | targets, QueryTriggerInteraction.Collide))
            {
                // A collider counts if it is solid on an environment layer or if Victim accepts
                // it; a trigger on an environment layer counts only through Victim.
                if ((!candidate.isTrigger && (environment &
                    (1 << candidate.gameObject.layer)) != 0) ||
                    (victim != null && victim(candidate)))
                { collider = candidate; point = start; return true; }
            }
            // Cast results come in no set order, so the nearest valid one is kept. Nearest starts
            // just beyond length, so any hit within the sweep qualifies.
            foreach (var candidate in Physics.SphereCastAll(start, Radius,
                direction, length, environment | targets, QueryTriggerInteraction.Collide))
            {
                if (((!candidate.collider.isTrigger && (environment &
                    (1 << candidate.collider.gameObject.layer)) != 0) ||
                    (victim != null && victim(candidate.collider))) &&
                    candidate.distance < nearest)
                {
                    nearest = candidate.distance;
                    collider = candidate.collider;
                    point = candidate.point;
                }
            }
            return collider != null;
        }
        void OnDestroy()
        {
            if (_material != null) Destroy(_material);
            if (_texture != null) Destroy(_texture);
            if (_crystalMaterial != null) Destroy(_crystalMaterial);
            if (_crystalMesh != null) Destroy(_crystalMesh);
        }
    }
    public static class IceVisual
    {
        public static Texture2D Sprite()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color[4096];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Distance is normalized so the centre is 0 and edge midpoints are 1. Alpha is
                    // (1 - d) to the power 1.6, so d = 0.5 gives about 0.33 and the corners are
                    // fully clear.
                    float distance = new Vector2((x - 31.5f) / 31.5f, (y - 31.5f) / 31.5f).magnitude;
                    float alpha = Mathf.Pow(Mathf.Clamp01(1f - distance), 1.6f);
                    pixels[y * 64 + x] = new Color(1, 1, 1, alpha);
                }
            texture.SetPixels(pixels); texture.Apply();
            return texture;
        }
        public static ParticleSystem Particles(Transform parent, Material material,
            float rate, float lifetime, float size, Color color)
        {
            var obj = new GameObject("Nevoa"); obj.transform.SetParent(parent, false);
            // Stopping and clearing first means emission begins only at Play below, with the
            // configured settings.
            var ps = obj.AddComponent<ParticleSystem>(); ps.Stop(true,
                ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.startLifetime = lifetime;
            main.startSize = new ParticleSystem.MinMaxCurve(size * .4f, size);
            main.startSpeed = new ParticleSystem.MinMaxCurve(.3f, 1.2f);
            main.startColor = color; main.maxParticles = 48;
            // World space leaves the emitted mist behind the moving parent as a wake, and the
            // slight negative gravity lifts it gently.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = -.02f;
            var emission = ps.emission; emission.rateOverTime = rate;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = .09f;
            var fade = ps.colorOverLifetime; fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(new Color(.9f,.98f,1f),0),
                new GradientColorKey(new Color(.16f,.5f,1f),1) },
                new[] { new GradientAlphaKey(.95f,0), new GradientAlphaKey(0,1) });
            fade.color = gradient;
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play(); return ps;
        }
    }
}
