/*
 * Drives short-lived light effects for a ThoughtController: a spinning crystal lance, expanding
 * waves, impacts, a shrinking gather, a departure burst and a lingering invocation. The static
 * helpers all go through Spawn, which creates a GameObject, lets Build choose the lifetime and
 * create the lines, meshes and dust for the style, then draws frame zero. Update ages the effect
 * each unpaused frame, moves and collides the lance, keeps gathers and invocations on the owner,
 * and redraws through Draw with age/life. Draw depends on the exact order in which Build added
 * lines. Generated meshes are tracked so OnDestroy can free them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace CodexMetamorfo
{
    internal sealed class ThoughtLight : MonoBehaviour
    {
        internal enum Style { Lance, Wave, Impact, Gather, Departure, Invocation }
        internal ThoughtController Thought; Style style; Vector3 direction; float age, life;
        /// <summary>
        /// Line order is set by Build and read by index in Draw: for the lance, 0 is the core, 1
        /// the soft glow and 2 to 4 the spirals; for other styles ring j owns 2j (core) and 2j+1
        /// (soft), and any lines after 2×rings are the eight rays.
        /// </summary>
        readonly List<LineRenderer> lines = new List<LineRenderer>(); ParticleSystem dust; Transform spear;
        readonly List<Mesh> meshes = new List<Mesh>(); Mesh petals; Vector3[] petalVertices; Color[] petalColors;
        bool preview;
        internal static ThoughtLight Create(ThoughtController thought, bool isLance, Vector3 position, Vector3 dir) { return Spawn(thought, isLance ? Style.Lance : Style.Wave, position, dir); }
        internal static void Gather(ThoughtController thought, int index) { Spawn(thought, Style.Gather, thought.Owner.CenterPosition, Vector3.forward); }
        internal static void Departure(ThoughtController thought, Vector3 position) { Spawn(thought, Style.Departure, position, Vector3.up); }
        internal static void Invocation(ThoughtController thought) { Spawn(thought, Style.Invocation, thought.Owner.CenterPosition, Vector3.forward); }
        internal static ThoughtLight Spawn(ThoughtController thought, Style type, Vector3 position, Vector3 dir, bool preview = false)
        {
            // Impacts face along the given direction unless it is near zero; gather, invocation
            // and departure take the owner's facing when there is an owner; the lance sets its own
            // rotation in Build.
            var o = new GameObject("PensamentoVivo_" + type); o.transform.position = position; if (type == Style.Impact && dir.sqrMagnitude > .001f) o.transform.rotation = Quaternion.LookRotation(dir); else if (type == Style.Gather || type == Style.Invocation || type == Style.Departure) if (thought?.Owner != null) o.transform.rotation = thought.Owner.transform.rotation;
            var c = o.AddComponent<ThoughtLight>(); c.Thought = thought; c.style = type; c.direction = dir; c.preview = preview; c.Build(); c.Draw(0); return c;
        }
        void Build()
        {
            // Lifetimes in seconds: lance 1.5, gather .55, invocation 4, impact .65, wave and
            // departure 1.
            life = style == Style.Lance ? 1.5f : style == Style.Gather ? .55f : style == Style.Invocation ? 4 : style == Style.Impact ? .65f : 1;
            if (style == Style.Lance)
            {
                transform.rotation = Quaternion.LookRotation(direction); var model = new GameObject("PontaCristalina"); model.transform.SetParent(transform, false); spear = model.transform;
                var spearMesh=Spear(); meshes.Add(spearMesh);
                model.AddComponent<MeshFilter>().sharedMesh = spearMesh; var r = model.AddComponent<MeshRenderer>(); r.sharedMaterial = ThoughtArt.Core; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
                Add(.08f, new Color(1, 1, .9f, .95f)); Add(.32f, new Color(1, .65f, .13f, .24f), true);
                for (int i = 0; i < 3; i++) Add(.018f, new Color(1, .81f, .3f, .85f));
                dust = ThoughtArt.Dust(transform, 36, .07f, .45f, .15f);
                return;
            }
            // Wave gets five rings and every other style three; this count must equal rings in
            // Draw.
            int count = style == Style.Wave ? 5 : style == Style.Gather ? 3 : 3;
            // Each ring adds a core line and a wider soft line, the first ring wider than the
            // rest.
            for (int i = 0; i < count; i++) { Add(i == 0 ? .1f : .035f, new Color(1, .8f, .28f, .75f)); Add(i == 0 ? .35f : .13f, new Color(1, .61f, .12f, .17f), true); }
            // Only waves and impacts get the eight ray lines and the petal mesh, so DrawPetals
            // returns early for the other styles.
            if (style == Style.Wave || style == Style.Impact) { for (int i = 0; i < 8; i++) Add(.035f, new Color(1, .93f, .64f, .7f)); BuildPetals(); }
            // Non-lance styles emit a burst up front (90 for waves, 36 for impacts, 24 otherwise);
            // invocation also sets a steady rate of 12 per second.
            dust = ThoughtArt.Dust(transform, 0, style == Style.Wave ? 1.4f : .3f, .85f, style == Style.Wave ? 2.2f : 1.1f); dust.Emit(style == Style.Wave ? 90 : style == Style.Impact ? 36 : 24);
            if (style == Style.Invocation) { var emission = dust.emission; emission.rateOverTime = 12; }
        }
        void Add(float width, Color color, bool soft = false) { var l = ThoughtArt.Line(transform, "FioDeLuz", new Vector3[2], width, color, soft); lines.Add(l); }
        void BuildPetals()
        {
            // Each of the 8 petals has 21 rows of 2 vertices, giving 336 vertices. The 21 in
            // totalVertices is the row count plus 1 and must match rows here and in DrawPetals.
            const int rows = 20; const int totalVertices=8*21*2; petals=new Mesh{name="PensamentoVivo_LaminasDeClaridade"}; meshes.Add(petals); petalVertices=new Vector3[totalVertices]; petalColors=new Color[totalVertices]; var uv=new Vector2[totalVertices]; var triangles=new List<int>();
            // Vertex v = (p·21 + i)·2 is the left edge of row i in petal p and v+1 the right; each
            // row before the last adds two triangles joining it to the next row, so no triangle
            // links two petals. UVs run 0 to 1 along the petal.
            for(int p=0;p<8;p++)for(int i=0;i<=rows;i++){int v=(p*(rows+1)+i)*2;uv[v]=new Vector2(i/(float)rows,0);uv[v+1]=new Vector2(i/(float)rows,1);if(i<rows)triangles.AddRange(new []{v,v+1,v+2,v+1,v+3,v+2});}
            // Vertices start at the origin and no colors are set; DrawPetals fills both every
            // frame.
            petals.vertices=petalVertices;petals.uv=uv;petals.triangles=triangles.ToArray();var petalObject=new GameObject("PetalasDeLuz");petalObject.transform.SetParent(transform,false);petalObject.AddComponent<MeshFilter>().sharedMesh=petals;var petalRenderer=petalObject.AddComponent<MeshRenderer>();petalRenderer.sharedMaterial=ThoughtArt.Soft;petalRenderer.shadowCastingMode=ShadowCastingMode.Off;petalRenderer.receiveShadows=false;
        }
        void DrawPetals(float t,float eased)
        {
            // Petals reach 3.5 units for waves and 1 for impacts, scaled by the eased progress,
            // and arch up by at most 1.4 or .6 at mid-life, the same curve the ray lines follow in
            // Draw.
            if(petals==null)return; const int rows=20; float reach=(style==Style.Wave?3.5f:1)*eased,lift=(style==Style.Wave?1.4f:.6f)*Mathf.Sin(t*Mathf.PI);
            // Half-width .3·√sin(uπ)·(1−.6u) pinches to zero at both ends; at u = .5 it is .3·1·.7
            // = .21. Color shifts from pale to orange along the petal, and alpha falls from .38 to
            // 0 over the life.
            for(int p=0;p<8;p++){float angle=p*Mathf.PI/4;Vector3 outward=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle)),width=Vector3.Cross(Vector3.up,outward);for(int i=0;i<=rows;i++){float u=i/(float)rows;int v=(p*(rows+1)+i)*2;Vector3 center=outward*u*reach+Vector3.up*Mathf.Sin(u*Mathf.PI)*lift;float halfWidth=.3f*Mathf.Sqrt(Mathf.Max(0,Mathf.Sin(u*Mathf.PI)))*(1-.6f*u);petalVertices[v]=center-width*halfWidth;petalVertices[v+1]=center+width*halfWidth;Color c=Color.Lerp(new Color(1,.99f,.8f),new Color(1,.68f,.15f),u);c.a=.38f*(1-t);petalColors[v]=petalColors[v+1]=c;}}
            petals.vertices=petalVertices;petals.colors=petalColors;petals.RecalculateBounds();
        }
        /// <summary>
        /// Builds eight facets around the z axis, each with four vertices (a tip at z .5, two rim
        /// points of radius .075 at z −.12, a tail at z −1.7) joined into two triangles, giving 32
        /// vertices and 16 triangles. The tail color is nearly transparent, so the shaft fades out
        /// behind the tip.
        /// </summary>
        static Mesh Spear()
        {
            var v=new List<Vector3>();var u=new List<Vector2>();var c=new List<Color>();var t=new List<int>();
            for(int i=0;i<8;i++){float a=i*Mathf.PI/4,b=(i+1)*Mathf.PI/4;int o=v.Count;v.Add(new Vector3(0,0,.5f));v.Add(new Vector3(Mathf.Cos(a)*.075f,Mathf.Sin(a)*.075f,-.12f));v.Add(new Vector3(Mathf.Cos(b)*.075f,Mathf.Sin(b)*.075f,-.12f));v.Add(new Vector3(0,0,-1.7f));u.AddRange(new []{new Vector2(.5f,.5f),Vector2.zero,Vector2.one,new Vector2(.5f,.5f)});c.AddRange(new []{new Color(1,1,.95f),new Color(1,.87f,.4f),new Color(1,.87f,.4f),new Color(1,.7f,.17f,.1f)});t.AddRange(new []{o,o+1,o+2,o+1,o+3,o+2});}
            var mesh=new Mesh{name="PensamentoVivo_LancaFacetada"};mesh.SetVertices(v);mesh.SetUVs(0,u);mesh.SetColors(c);mesh.SetTriangles(t,0);mesh.RecalculateBounds();return mesh;
        }
        void Update()
        {
            // Previews advance only through Preview.
            if (preview) return;
            // The effect is removed once its controller is gone or inactive; an invocation alone
            // outlives an inactive controller while its owner is still casting.
            if (Thought == null || (!Thought.Active && (style != Style.Invocation || Thought.Owner == null || !Thought.Owner.IsCasting))) { VisualDestroy.Remove(gameObject); return; }
            // A missing level loader counts as paused; dust is paused and resumed with gameplay so
            // particles freeze with the rest of the effect.
            bool paused = NetworkLevelLoader.Instance == null || NetworkLevelLoader.Instance.IsGameplayPaused;
            if (dust != null) { if (paused && dust.isPlaying) dust.Pause(); else if (!paused && dust.isPaused) dust.Play(); }
            if (paused) return;
            // Age advances only while unpaused, so pauses lengthen the effect in real time.
            float delta = Time.deltaTime; age += delta; if (age >= life) { VisualDestroy.Remove(gameObject); return; }
            if (style == Style.Lance)
            {
                float distance = 20 * delta;
                // The lance travels 20 units per second and sweeps a .16-radius sphere over just
                // this frame's step, trigger colliders included.
                var hits = Physics.SphereCastAll(transform.position, .16f, direction, distance, Global.GeneralEnvironmentMask | 1 << LayerMask.NameToLayer("Hitbox"), QueryTriggerInteraction.Collide);
                // Hits are sorted nearest first so the first qualifying collider along the path
                // decides the outcome.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var h in hits)
                {
                    // An enemy hitbox takes the hit and spawns an impact facing back along the
                    // flight; other hitboxes are flown through. A distance near zero means the
                    // collider already overlapped at the start, where Unity gives no useful hit
                    // point, so the lance position is used.
                    var box = h.collider.GetComponent<Hitbox>(); if (box != null) { if (ThoughtCombat.Enemy(Thought.Owner, box.OwnerChar)) { ThoughtCombat.Hit(Thought.Owner, box.OwnerChar, 100, 20, transform.position); Spawn(Thought, Style.Impact, h.distance <= .001f ? transform.position : h.point, -direction); VisualDestroy.Remove(gameObject); return; } }
                    else if (!h.collider.isTrigger && h.collider.GetComponentInParent<Character>() == null) { Spawn(Thought, Style.Impact, h.distance <= .001f ? transform.position : h.point, h.normal); VisualDestroy.Remove(gameObject); return; }
                }
                // Reached only when nothing stopped the lance this frame.
                transform.position += direction * distance;
            }
            // Gather and invocation stay on the owner's centre and facing.
            if ((style == Style.Gather || style == Style.Invocation) && Thought.Owner != null) { transform.position = Thought.Owner.CenterPosition; transform.rotation = Thought.Owner.transform.rotation; }
            Draw(age / life);
        }
        /// <summary>
        /// Sets age from a normalized time, draws that frame, and advances the dust by age seconds,
        /// child systems included, without restarting it.
        /// </summary>
        internal void Preview(float normalized) { age = normalized * life; Draw(normalized); if (dust != null) dust.Simulate(age, true, false); }
        void Draw(float t)
        {
            // Both straight lines run from z .35 to −2.3; each of the three spirals has 33 points
            // over 1.5 turns, offset by a third of a turn, with radius bulging to .13 mid-length
            // and spinning with age, while the spear rolls 150° per second. The lance returns
            // before the alpha fade.
            if (style == Style.Lance) { for(int i=0;i<2;i++)Set(lines[i],new[]{new Vector3(0,0,.35f),new Vector3(0,0,-2.3f)}); for (int j = 0; j < 3; j++) { var p=new Vector3[33]; for(int i=0;i<p.Length;i++){float n=i/32f,a=n*Mathf.PI*3+age*9+j*Mathf.PI*2/3,r=Mathf.Sin(n*Mathf.PI)*.13f;p[i]=new Vector3(Mathf.Cos(a)*r,Mathf.Sin(a)*r,.2f-n*1.9f);}Set(lines[j+2],p);} if(spear!=null)spear.localRotation=Quaternion.Euler(0,0,age*150); return; }
            // eased = 1 − (1 − 1.7t)², clamped, reaches 1 at t ≈ .59; at t = .3 it is 1 − .49² ≈
            // .76.
            int rings = style == Style.Wave ? 5 : 3; float eased = 1 - Mathf.Pow(1 - Mathf.Clamp01(t * 1.7f), 2);
            // Waves grow from .15 toward 4 − .15j, gathers shrink from .65 to .08, invocations
            // pulse around .35 + .11j, and impacts and departures grow from .08 toward .75 + .12j.
            // Rings alternate spin direction, ring 0 asks Arc for 360 and the rest 270, and waves
            // lift ring j by up to .12j at mid-life. Core and soft lines share the same points.
            for (int j = 0; j < rings; j++) { float scale = style == Style.Wave ? Mathf.Lerp(.15f, 4 - j * .15f, eased) : style == Style.Gather ? Mathf.Lerp(.65f, .08f, t) : style == Style.Invocation ? .35f + j * .11f + Mathf.Sin(age * 3) * .04f : Mathf.Lerp(.08f, .75f + j * .12f, eased); bool saucer = style == Style.Wave; var p = ThoughtArt.Arc(scale, age * (j % 2 == 0 ? 70 : -55) + j * 40, j == 0 ? 360 : 270, 64, saucer); if (saucer) for (int i = 0; i < p.Length; i++) p[i].y = Mathf.Sin(t * Mathf.PI) * j * .12f; Set(lines[j * 2], p); Set(lines[j * 2 + 1], p); }
            // Rays point out at 45° steps and trace the same arch as the petals.
            for (int j = rings * 2; j < lines.Count; j++) { float a = (j - rings * 2) * Mathf.PI / 4; var outward = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)); var p = new Vector3[25]; for (int i = 0; i < p.Length; i++) { float u = i / 24f; p[i] = outward * u * (style == Style.Wave ? 3.5f : 1) * eased + Vector3.up * Mathf.Sin(u * Mathf.PI) * (style == Style.Wave ? 1.4f : .6f) * Mathf.Sin(t * Mathf.PI); } Set(lines[j], p); }
            float alpha = Mathf.Pow(1 - Mathf.Clamp01(t), .8f);
            // Alpha fades as (1 − t)^0.8, so half life leaves about .57; lines using the soft
            // material peak at .17 and all others at .8, replacing the alphas given in Build.
            foreach (var l in lines) { var c = l.startColor; c.a = (l.sharedMaterial == ThoughtArt.Soft ? .17f : .8f) * alpha; l.startColor = l.endColor = c; }
            DrawPetals(t,eased);
        }
        /// <summary>
        /// positionCount is set first so SetPositions writes every point.
        /// </summary>
        static void Set(LineRenderer line, Vector3[] points) { line.positionCount = points.Length; line.SetPositions(points); }
        /// <summary>
        /// Generated meshes are not freed with the GameObject, so they are destroyed here;
        /// DestroyImmediate is used outside play mode, where Destroy is not allowed.
        /// </summary>
        void OnDestroy() { foreach (var m in meshes) if (m != null) { if (Application.isPlaying) Destroy(m); else DestroyImmediate(m); } meshes.Clear(); }
    }
}
