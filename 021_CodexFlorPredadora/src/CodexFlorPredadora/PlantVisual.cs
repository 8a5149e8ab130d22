/*
 * Builds and animates the procedural look of a carnivorous plant enemy and lists the fixed lots
 * where plants appear. PlantLot pairs a world position and a unique character UID with a
 * PlantVariant, which holds size, health and colours. PlantVisual.Build must run once before Pose,
 * Face or the other members: it acquires a shared asset set for the variant, then builds the stem,
 * roots, head, petals, teeth and two tendrils from meshes made by PlantGeometry. Pose is called
 * every frame after that. It rewrites the two per-instance tendril meshes only when their reach
 * changes; all other meshes, materials and textures are shared per variant and handed back in
 * OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CodexFlorPredadora
{
    /// <summary>
    /// One fixed spawn lot: its number, the character UID built from that number, the scene name, a
    /// world position and the variant used there.
    /// </summary>
    internal sealed class PlantLot
    {
        internal readonly int Number;
        internal readonly string UID;
        internal readonly string Sector;
        internal readonly Vector3 Position;
        internal readonly PlantVariant Variant;

        /// <summary>
        /// The UID gains a suffix except for lot 1: lot 1 gives "...brejo" and lot 3 gives
        /// "...brejo.3". The AmberQueen variant replaces it with a single fixed UID. The position
        /// adds x and z to the base (1783, 1796.7) and sets the height to 255, so lot 1 (-1465,
        /// -168) lands at (318, 255, 1628.7). A null variant becomes Normal.
        /// </summary>
        internal PlantLot(int number, float x, float y, float z, PlantVariant variant = null)
        {
            this.Number = number;
            this.Variant = (variant ?? PlantVariant.Normal);
            this.UID = "codex.character.flor.predadora.brejo" + ((number == 1) ? "" : ("." + number.ToString()));
            if (this.Variant == PlantVariant.AmberQueen)
            {
                this.UID = "codex.character.flor.predadora.rainha.ambar";
            }
            this.Position = new Vector3(1783f + x, 255f, 1796.7f + z);
            this.Sector = "OCK_codexfendacitadel";
        }

        /// <summary>
        /// Seven lots: six Normal plants and one AmberQueen. Plugin creates one slot per entry, in
        /// this order.
        /// </summary>
        internal static readonly PlantLot[] All = new PlantLot[]
        {
            new PlantLot(1, -1465f, 255f, -168f),
            new PlantLot(2, -1572f, 255f, -86f),
            new PlantLot(3, -1468f, 255f, -58f),
            new PlantLot(4, -1562f, 255f, -184f),
            new PlantLot(5, -1420f, 255f, -112f),
            new PlantLot(6, -1508f, 255f, -206f),
            // Rainha em (1783 - 1582, 255, 1796.7 - 144) = (201, 255, 1652.7)
            new PlantLot(7, -1582f, 255f, -144f, PlantVariant.AmberQueen)
        };
    }
    /// <summary>
    /// Immutable look and stat preset; only the static instances below exist, because the
    /// constructor is private.
    /// </summary>
    internal sealed class PlantVariant
    {
        internal readonly string Name;
        internal readonly float Scale;
        internal readonly float Health;
        internal readonly Color Root;
        internal readonly Color PetalLow;
        internal readonly Color PetalHigh;
        internal readonly Color Vein;
        internal readonly Color Teeth;
        internal readonly Color Maw;
        internal readonly Color Seed;
        internal readonly Color Emission;
        internal readonly Color Glow;

        private PlantVariant(string name, float scale, float health, Color root, Color low, Color high, Color vein, Color teeth, Color maw, Color seed, Color emission, Color glow)
        {
            this.Name = name;
            this.Scale = scale;
            this.Health = health;
            this.Root = root;
            this.PetalLow = low;
            this.PetalHigh = high;
            this.Vein = vein;
            this.Teeth = teeth;
            this.Maw = maw;
            this.Seed = seed;
            this.Emission = emission;
            this.Glow = glow;
        }
        /// <summary>
        /// Blends from PetalLow to PetalHigh by v (clamped to 0..1), darkens by grain, then moves
        /// up to 65% toward Vein. With v = 0.5, grain = 1 and vein = 0 the result is the midpoint
        /// of the two petal colours; with vein = 1 it is 65% of the way to Vein.
        /// </summary>
        internal Color PetalPixel(float v, float grain, float vein)
        {
            return Color.Lerp(Color.Lerp(this.PetalLow, this.PetalHigh, Mathf.Clamp01(v)) * grain, this.Vein, vein * 0.65f);
        }
        /// <summary>
        /// Base plant: scale 1 and 260 health, in green and pink tones.
        /// </summary>
        internal static readonly PlantVariant Normal = new PlantVariant("Flor Predadora do Brejo", 1f, 260f, new Color(0.24f, 0.4f, 0.19f), new Color(0.40f, 0.09f, 0.25f), new Color(0.8f, 0.33f, 0.51f), new Color(0.17f, 0.035f, 0.13f), new Color(0.77f, 0.84f, 0.55f), new Color(0.095f, 0.025f, 0.065f), new Color(0.39f, 0.83f, 0.19f), new Color(0.11f, 0.35f, 0.035f), new Color(0.48f, 0.90f, 0.20f));
        /// <summary>
        /// Queen: 3.2 times larger with 1200 health, in amber tones. Build, TryFloor and the light
        /// range all multiply by this scale.
        /// </summary>
        internal static readonly PlantVariant AmberQueen = new PlantVariant("Rainha Ambar do Brejo", 3.2f, 1200f, new Color(0.12f, 0.3f, 0.15f), new Color(0.45f, 0.13f, 0.025f), new Color(1f, 0.64f, 0.13f), new Color(0.19f, 0.045f, 0.012f), new Color(1f, 0.88f, 0.56f), new Color(0.055f, 0.025f, 0.012f), new Color(1f, 0.52f, 0.08f), new Color(0.42f, 0.13f, 0.015f), new Color(1f, 0.59f, 0.17f));
    }
    /// <summary>
    /// Plant model attached to its own GameObject, separate from the game character that takes
    /// hits; Plugin places it at the floor point and passes it to PlantEnemy.
    /// </summary>
    internal sealed class PlantVisual : MonoBehaviour
    {
        private Material green;
        private Material petal;
        private Material teeth;
        private Material maw;
        private Material seed;
        private Light glow;
        private CapsuleCollider physical;
        /// <summary>
        /// Set by Die; from then on Pose only droops the head, Face stops turning and Visible keeps
        /// the light off.
        /// </summary>
        private bool dead;
        private SharedPlantAssets shared;

        internal Transform Head { get; private set; }
        /// <summary>
        /// World point 0.7 units in front of the head, multiplied by the variant scale, so the
        /// queen's point sits 2.24 units out; used as the launch point in front of the mouth.
        /// </summary>
        internal Vector3 Muzzle
        {
            get
            {
                return this.Head.position + this.Head.forward * (0.7f * this.Scale);
            }
        }
        internal float Scale
        {
            get
            {
                return this.variant.Scale;
            }
        }
        /// <summary>
        /// Registers a created asset with the shared set so it is released with that set rather
        /// than with this plant.
        /// </summary>
        private T Own<T>(T value) where T : UnityEngine.Object
        {
            return this.shared.Own<T>(value);
        }
        /// <summary>
        /// Returns the shared material for this name, building it on first request with the
        /// Standard shader (Diffuse if Standard is not found), the given colour, instancing and the
        /// gloss value where the shader has that property. Because the key uses only the name, all
        /// plants built from the same shared set reuse the first material made.
        /// </summary>
        private Material Finish(string name, Color color, float gloss)
        {
            return shared.Get("material:"+name, ()=>{
                 Material m=Own(new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse"))); m.name=name; m.color=color; m.enableInstancing=true;
                 if(m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness",gloss); return m; });
        }
        
        /// <summary>
        /// Builds the whole model in local space under this transform, then scales it all at once
        /// through localScale. The layer comes from the floor collider the plant stands on.
        /// </summary>
        internal void Build(int layer, PlantVariant appearance = null)
        {
            this.variant = (appearance ?? PlantVariant.Normal);
            base.transform.localScale = Vector3.one * this.Scale;
            // Acquire must come before the first Finish or MakeMesh call, since both go through
            // the shared set; OnDestroy releases it.
            this.shared = SharedPlantAssets.Acquire(this.variant);
            base.gameObject.layer = layer;
            this.green = this.Finish("Raizes_Vivas", this.variant.Root, 0.18f);
            // An optional bark image next to the plugin DLL textures the roots and stem. If the
            // file is missing, those parts keep the plain root colour.
            string bark = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Assets", "bark_diffuse.png");
            if (File.Exists(bark))
            {
                var tex = shared.Get<Texture2D>("texture:bark", ()=>{
                    Texture2D t=Own(new Texture2D(2,2,TextureFormat.RGB24,true));
                    // Images that fail to load or are larger than 1024 pixels on a side throw, and
                    // the exception leaves Build.
                    if(!ImageConversion.LoadImage(t,File.ReadAllBytes(bark))||t.width>1024||t.height>1024) throw new InvalidDataException("Textura bark fora do limite1K");
                    t.wrapMode=TextureWrapMode.Repeat; return t; });
                this.green.mainTexture=tex;
            }
            // White material colour so the generated petal texture shows its own colours without a
            // tint.
            this.petal = this.Finish("Petalas_Rosadas_Veios", Color.white, 0.30f);
            this.petal.mainTexture = this.PetalTexture();
            this.teeth = this.Finish("Espinhos_Marfim", this.variant.Teeth, 0.25f);
            this.maw = this.Finish("Boca_Profunda", this.variant.Maw, 0.4f);
            this.seed = this.Finish("Semente_Venenosa", this.variant.Seed, 0.5f);
            // Seed projectiles glow in the variant's emission colour through the Standard shader's
            // emission keyword.
            this.seed.EnableKeyword("_EMISSION");
            this.seed.SetColor("_EmissionColor", this.variant.Emission);
            // Stem: 12 rings rising to height 2.4 with a slight S-shaped sway, narrowing from
            // radius 0.38 at the base to 0.17 at the top, where the head is placed.
            Vector3[] trunkCenters = new Vector3[12];
            float[] trunkRadius = new float[12];
            for (int i = 0; i < 12; i++)
            {
                float v = (float)i / 11f;
                trunkCenters[i] = new Vector3(Mathf.Sin(v * 3f) * 0.14f, v * 2.4f, Mathf.Sin(v * 4f) * 0.1f);
                trunkRadius[i] = Mathf.Lerp(0.38f, 0.17f, v);
            }
            this.Tube("Caule_Organico", base.transform, trunkCenters, trunkRadius, this.green);
            // Six roots spaced 60 degrees apart, starting at 12 degrees (12, 72, ... 312).
            for (int j = 0; j < 6; j++)
            {
                Vector3[] rootCenters = new Vector3[12];
                float[] rootRadius = new float[12];
                for (int k = 0; k < 12; k++)
                {
                    float v2 = (float)k / 11f;
                    // Each root starts as a thin tip (radius 0.025) 1.75 units out, arches up to
                    // 0.27 above the ground at mid-length, and meets the stem thick (0.27) at the
                    // origin.
                    rootCenters[k] = new Vector3(0f, 0.09f + Mathf.Sin(v2 * 3.1415927f) * 0.18f, (1f - v2) * 1.75f);
                    rootRadius[k] = Mathf.Lerp(0.025f, 0.27f, v2);
                }
                GameObject g = this.Tube("Raiz_" + j.ToString(), base.transform, rootCenters, rootRadius, this.green);
                g.transform.localRotation = Quaternion.Euler(0f, (float)(j * 60 + 12), 0f);
            }
            // Head pivot at the top of the stem. Pose scales and rotates it, and the petals,
            // mouth, teeth and light are all its children.
            this.Head = new GameObject("Corola_Animada").transform;
            this.Head.SetParent(base.transform, false);
            this.Head.localPosition = Vector3.up * 2.4f;
            Mesh petalMesh = this.MakeMesh("Petala_Fechada", PlantGeometry.PetalVertices(), PlantGeometry.PetalTriangles());
            // Eight petals share one mesh, each on a pivot turned 45 degrees further around the
            // head's forward axis. Pose tilts the petals themselves to open the flower.
            for (int m = 0; m < 8; m++)
            {
                Transform pivot = new GameObject("Petala_Pivo_" + m.ToString()).transform;
                pivot.SetParent(this.Head, false);
                pivot.localRotation = Quaternion.Euler(0f, 0f, (float)(m * 45));
                GameObject p = this.Piece("Petala_" + m.ToString(), pivot, petalMesh, this.petal);
                p.transform.localPosition = Vector3.up * 0.35f;
                this.petals.Add(p.transform);
            }
            // Six base leaves reuse the petal mesh with the root material, tipped 65 degrees
            // outward every 60 degrees.
            for (int n = 0; n < 6; n++)
            {
                GameObject leaf = this.Piece("Folha_Base_" + n.ToString(), base.transform, petalMesh, this.green);
                leaf.transform.localPosition = Vector3.up * 0.35f;
                leaf.transform.localRotation = Quaternion.Euler(65f, (float)(n * 60), 0f);
                leaf.transform.localScale = new Vector3(0.8f, 1.15f, 0.8f);
            }
            // A flattened sphere forms the dark mouth disc inside the petals.
            GameObject interior = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            interior.name = "Boca_Interior";
            interior.transform.SetParent(this.Head, false);
            interior.transform.localScale = new Vector3(1.12f, 1.12f, 0.30f);
            // Its default collider is removed so only the capsule added below takes part in
            // physics.
            UnityEngine.Object.Destroy(interior.GetComponent<Collider>());
            Renderer ir = interior.GetComponent<Renderer>();
            ir.sharedMaterial = this.maw;
            ir.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            this.renderers.Add(ir);
            // Twelve fangs, one every 30 degrees around the mouth. Each runs through three rings
            // that move inward (0.60 to 0.37) and forward (0.12 to 0.42) and taper to a 0.009
            // point.
            for (int p2 = 0; p2 < 12; p2++)
            {
                float angle = p2 * 3.1415927f * 2f / 12f;
                Vector3[] teethCenters = new Vector3[]
                {
                    new Vector3(Mathf.Cos(angle) * 0.60f, Mathf.Sin(angle) * 0.60f, 0.12f),
                    new Vector3(Mathf.Cos(angle) * 0.49f, Mathf.Sin(angle) * 0.49f, 0.28f),
                    new Vector3(Mathf.Cos(angle) * 0.37f, Mathf.Sin(angle) * 0.37f, 0.42f)
                };
                this.Tube("Dente_" + p2.ToString(), this.Head, teethCenters, new float[]
                {
                    0.09f,
                    0.07f,
                    0.009f
                }, this.teeth);
            }
            // Two tendrils at x = -0.46 and +0.46. Pose rotates the pivot and rewrites the mesh;
            // because of the Tentaculo_ name prefix, each mesh belongs to this plant alone.
            for (int i2 = 0; i2 < 2; i2++)
            {
                Transform pivot = new GameObject("Tentaculo_Pivo_" + i2.ToString()).transform;
                pivot.SetParent(base.transform, false);
                pivot.localPosition = new Vector3((i2 == 0) ? -0.46f : 0.46f, 0.1f, 0f);
                GameObject a = this.Tube("Tentaculo_" + i2.ToString(), pivot, PlantGeometry.Tendril(2f), this.TendrilRadii(), this.green);
                this.arms.Add(pivot);
                this.armMeshes.Add(a.GetComponent<MeshFilter>().sharedMesh);
            }
            // Body capsule of local radius 0.6 and height 1.6, centred 0.8 up; the transform scale
            // enlarges it for the queen.
            this.physical = base.gameObject.AddComponent<CapsuleCollider>();
            this.physical.radius = 0.6f;
            this.physical.height = 1.6f;
            this.physical.center = Vector3.up * 0.8f;
            // Mouth light whose range grows with size: 3 for Normal, 9.6 for the queen. Pose
            // drives its intensity.
            this.glow = new GameObject("Brilho_Boca").AddComponent<Light>();
            this.glow.transform.SetParent(this.Head, false);
            this.glow.transform.localPosition = Vector3.forward * 0.5f;
            this.glow.type = LightType.Point;
            this.glow.color = this.variant.Glow;
            this.glow.range = 3f * this.Scale;
            this.glow.intensity = 0.45f;
            this.glow.shadows = LightShadows.None;
        }
        /// <summary>
        /// Tendril taper from radius 0.16 at the base to 0.025 at the tip over 12 rings, which
        /// matches the ring count of PlantGeometry.Tendril.
        /// </summary>
        private float[] TendrilRadii()
        {
            float[] radii = new float[12];
            for (int i = 0; i < 12; i++)
            {
                radii[i] = Mathf.Lerp(0.16f, 0.025f, (float)i / 11f);
            }
            return radii;
        }
        /// <summary>
        /// Makes a tube mesh from ring centres and radii and wraps it in a renderer piece; points
        /// and radii must be the same length.
        /// </summary>
        private GameObject Tube(string name, Transform parent, Vector3[] points, float[] radii, Material mat)
        {
            return this.Piece(name, parent, this.MakeMesh(name, PlantGeometry.Tube(points, radii), PlantGeometry.TubeTriangles(points.Length)), mat);
        }
        /// <summary>
        /// Every piece is added to renderers so Visible can switch it, and each piece has shadow
        /// casting turned off.
        /// </summary>
        private GameObject Piece(string name, Transform parent, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            this.renderers.Add(mr);
            return go;
        }
        /// <summary>
        /// Meshes are shared by name, except tendrils. Pose rewrites tendril vertices for each
        /// plant, so a shared tendril mesh would make every plant's arms move together.
        /// </summary>
        private Mesh MakeMesh(string name, Vector3[] points, int[] triangles)
        {
            if(!name.StartsWith("Tentaculo_",StringComparison.Ordinal)) return shared.Get("mesh:"+name,()=>CreateMesh(name,points,triangles,false));
            return CreateMesh(name,points,triangles,true);
        }
        /// <summary>
        /// Dynamic meshes go into this plant's owned list and are destroyed in OnDestroy; static
        /// ones are registered with the shared set.
        /// </summary>
        private Mesh CreateMesh(string name,Vector3[] points,int[] triangles,bool dynamic)
        {
                Mesh mesh = new Mesh();
                mesh.name = name;
                if(dynamic) owned.Add(mesh); else Own(mesh);
                mesh.vertices = points;
                mesh.triangles = triangles;
                Vector2[] uv = new Vector2[points.Length];
                for (int i = 0; i < points.Length; i++)
                {
                    // Flat projection on the local XY plane. A petal tip point at (0.5, 1.65) maps
                    // to uv (0.8, 0.99).
                    uv[i] = new Vector2(points[i].x * 0.6f + 0.5f, points[i].y * 0.6f);
                }
                mesh.uv = uv;
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
        }
        private Texture2D PetalTexture()
        {
            return shared.Get<Texture2D>("texture:petal",CreatePetalTexture);
        }
        /// <summary>
        /// Draws a 512x512 petal texture from the variant colours; it is built once per shared set
        /// under the "texture:petal" key.
        /// </summary>
        private Texture2D CreatePetalTexture()
        {
                Texture2D tex=Own(new Texture2D(512,512,TextureFormat.RGB24,true)); var pixels=new Color[512*512];
                // The pixel index is x*512+y, so x is the row and v = x/512 runs along the
                // texture's height, giving the low-to-high gradient. Perlin grain keeps 75-100%
                // brightness, and raising |sin| to the 14th power leaves only thin, slanted vein
                // lines.
                for(int x=0;x<512;x++)for(int y=0;y<512;y++){float u=y/512f,v=x/512f;float grain=.75f+.25f*Mathf.PerlinNoise(u*85f,v*67f);float vein=Mathf.Pow(Mathf.Abs(Mathf.Sin((u-.5f)*80f+v*15f)),14f);pixels[x*512+y]=variant.PetalPixel(v,grain,vein);}
                // Apply(true, true) builds the mipmaps and then drops the CPU copy of the pixels.
                tex.name="Petalas_Veios_512";tex.SetPixels(pixels);tex.Apply(true,true);tex.wrapMode=TextureWrapMode.Repeat;return tex;
        }
        /// <summary>
        /// Per-frame pose from the enemy's phase. progress is the 0..1 share of the current phase,
        /// and combo chooses which tendril acts: 0 or 1, while any other value leaves both idle.
        /// </summary>
        internal void Pose(PlantPhase phase, float progress, int combo, float time)
        {
            if (this.dead)
            {
                // Dead plants ease the head toward a slumped 70/20 degree tilt at a rate of two
                // times the frame time, and skip all other animation.
                this.Head.localRotation = Quaternion.Slerp(this.Head.localRotation, Quaternion.Euler(70f, 0f, 20f), Time.deltaTime * 2f);
                return;
            }
            // How far the mouth is open: it grows with progress while the seed warning runs, is
            // full during the volley, and is closed otherwise.
            float open = (phase == PlantPhase.SeedWarning) ? progress : ((phase == PlantPhase.Volley) ? 1f : 0f);
            // A 2.5% breathing pulse plus up to 13% swelling when fully open.
            this.Head.localScale = Vector3.one * (1f + 0.025f * Mathf.Sin(time * 2.2f) + open * 0.13f);
            foreach (Transform petal in this.petals)
            {
                petal.localRotation = Quaternion.Euler(-12f - open * 24f, 0f, 0f);
            }
            this.glow.intensity = 0.4f + open * 1.6f;
            // Resting reach is 2. In Whip the active arm extends as a sine arc: 1.6 at both ends
            // and 4.25 at progress 0.5. WhipWarning pulls it back from 2 to 1.6, and Recover
            // returns it from 1.6 to 2.
            for (int i = 0; i < 2; i++)
            {
                float reach = 2f;
                if (i == combo)
                {
                    if (phase == PlantPhase.Whip)
                    {
                        reach = 1.6f + 2.65f * Mathf.Sin(progress * 3.1415927f);
                    }
                    if (phase == PlantPhase.WhipWarning)
                    {
                        reach = 2f - 0.4f * progress;
                    }
                    if (phase == PlantPhase.Recover)
                    {
                        reach = 1.6f + 0.4f * progress;
                    }
                }
                // The mesh is rebuilt only when the reach moves more than 0.02. lastReach starts
                // at -1, so the first Pose always builds it. The triangle list is kept because the
                // ring count does not change.
                if (Mathf.Abs(reach - this.lastReach[i]) > 0.02f)
                {
                    this.armMeshes[i].vertices = PlantGeometry.Tube(PlantGeometry.Tendril(reach), this.TendrilRadii());
                    this.armMeshes[i].RecalculateNormals();
                    this.armMeshes[i].RecalculateBounds();
                    this.lastReach[i] = reach;
                }
                // Idle arms spread 52 degrees to each side with a slow 5-degree sway. The active
                // arm cocks back to 85 degrees on its own side in the warning, then sweeps across
                // to 55 on the other side during Whip.
                float angle = ((i == 0) ? -1f : 1f) * (52f + Mathf.Sin(time * 0.8f + (float)i) * 5f);
                if (phase == PlantPhase.WhipWarning && i == combo)
                {
                    angle = ((combo == 0) ? -85f : 85f);
                }
                if (phase == PlantPhase.Whip && i == combo)
                {
                    angle = Mathf.Lerp((combo == 0) ? -85f : 85f, (float)((combo == 0) ? 55 : -55), progress);
                }
                this.arms[i].localRotation = Quaternion.Euler(0f, angle, 0f);
            }
        }
        /// <summary>
        /// Turns only around the vertical axis, at up to 100 degrees per second of delta. Near-zero
        /// directions are ignored, since LookRotation has no heading for them.
        /// </summary>
        internal void Face(Vector3 direction, float delta)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.01f && !this.dead)
            {
                base.transform.rotation = Quaternion.RotateTowards(base.transform.rotation, Quaternion.LookRotation(direction), 100f * delta);
            }
        }
        /// <summary>
        /// Forward axis of the chosen arm pivot; combo must be 0 or 1.
        /// </summary>
        internal Vector3 TendrilDirection(int combo)
        {
            return this.arms[combo].forward;
        }
        /// <summary>
        /// World-space length of the last built tendril: reach multiplied by scale, so a 4.25 lash
        /// on the queen spans 13.6.
        /// </summary>
        internal float TendrilReach(int combo)
        {
            return this.lastReach[combo] * this.Scale;
        }
        /// <summary>
        /// Creates a projectile with no collider using the shared emissive seed material. The
        /// caller owns the returned object and is responsible for destroying it.
        /// </summary>
        internal GameObject Seed(Vector3 position)
        {
            GameObject seed = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            seed.name = "Flor_Semente_Projetil";
            seed.transform.position = position;
            seed.transform.localScale = new Vector3(0.20f, 0.20f, 0.32f);
            seed.GetComponent<Collider>().enabled = false;
            UnityEngine.Object.Destroy(seed.GetComponent<Collider>());
            Renderer sr = seed.GetComponent<Renderer>();
            sr.sharedMaterial = this.seed;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return seed;
        }
        /// <summary>
        /// Shows or hides every piece renderer; the light is shown only while the plant is alive.
        /// </summary>
        internal void Visible(bool show)
        {
            foreach (Renderer r in this.renderers)
            {
                if (r != null)
                {
                    r.enabled = show;
                }
            }
            if (this.glow != null)
            {
                this.glow.enabled = (show && !this.dead);
            }
        }
        /// <summary>
        /// Turns off the body capsule and the light. The model stays in place, and Pose then plays
        /// only the droop.
        /// </summary>
        internal void Die()
        {
            this.dead = true;
            if (this.physical != null)
            {
                this.physical.enabled = false;
            }
            if (this.glow != null)
            {
                this.glow.enabled = false;
            }
        }
        /// <summary>
        /// Destroys only the per-plant tendril meshes, then returns the shared set once. Setting it
        /// to null keeps a second release from happening.
        /// </summary>
        private void OnDestroy()
        {
            foreach (UnityEngine.Object o in this.owned)
            {
                if (o != null)
                {
                    UnityEngine.Object.Destroy(o);
                }
            }
            this.owned.Clear();
            shared?.Release(); shared=null;
        }
        /// <summary>
        /// Default used until Build sets the chosen variant; Scale reads from it.
        /// </summary>
        private PlantVariant variant = PlantVariant.Normal;
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<Transform> petals = new List<Transform>();
        private readonly List<Transform> arms = new List<Transform>();
        private readonly List<Mesh> armMeshes = new List<Mesh>();
        /// <summary>
        /// Last reach built for each tendril; -1 means not built yet.
        /// </summary>
        private readonly float[] lastReach = new float[]
        {
            -1f,
            -1f
        };
    }
    /// <summary>
    /// Pure mesh math in local space. Tubes have 12 sides, and their vertex and index layouts must
    /// match between Tube and TubeTriangles.
    /// </summary>
    internal static class PlantGeometry
    {
        internal const int Sides = 12;
        /// <summary>
        /// Places 12 vertices on each ring around its centre, then adds two cap centres. Ring r's
        /// vertices are at r*12..r*12+11, the start cap is at rings*12 and the end cap at
        /// rings*12+1.
        /// </summary>
        internal static Vector3[] Tube(Vector3[] centers, float[] radius)
        {
            Vector3[] vertices = new Vector3[centers.Length * Sides + 2];
            for (int ring = 0; ring < centers.Length; ring++)
            {
                // The tangent is the difference between the neighbouring centres, falling back to
                // one neighbour at each end.
                Vector3 tangent = (centers[Mathf.Min(ring + 1, centers.Length - 1)] - centers[Mathf.Max(0, ring - 1)]).normalized;
                // World right is used as the reference for building the ring frame, except when
                // the tangent is close to the x axis, where forward is used so the projection
                // below does not collapse toward zero.
                Vector3 reference = (Mathf.Abs(tangent.x) < 0.85f) ? Vector3.right : Vector3.forward;
                Vector3 normal = (reference - tangent * Vector3.Dot(reference, tangent)).normalized;
                Vector3 binormal = Vector3.Cross(normal, tangent);
                for (int side = 0; side < Sides; side++)
                {
                    float a = (float)side * 3.1415927f * 2f / Sides;
                    vertices[ring * Sides + side] = centers[ring] + radius[ring] * (Mathf.Cos(a) * normal + Mathf.Sin(a) * binormal);
                }
            }
            vertices[vertices.Length - 2] = centers[0];
            vertices[vertices.Length - 1] = centers[centers.Length - 1];
            return vertices;
        }
        /// <summary>
        /// Joins each pair of neighbouring rings with two triangles per side, then fans both ends
        /// to their cap centres. Needs at least 2 rings.
        /// </summary>
        internal static int[] TubeTriangles(int rings)
        {
            int at = 0;
            // Six indices per side per ring gap, plus 72 for the caps (12 sides x 2 caps x 3). For
            // 12 rings this is 11*72 + 72 = 864.
            int[] triangles = new int[(rings - 1) * Sides * 6 + 72];
            for (int ring = 0; ring < rings - 1; ring++)
            {
                for (int side = 0; side < Sides; side++)
                {
                    int a = ring * Sides + side;
                    int b2 = ring * Sides + (side + 1) % Sides;
                    int c = b2 + Sides;
                    int d = a + Sides;
                    triangles[at++] = a;
                    triangles[at++] = d;
                    triangles[at++] = b2;
                    triangles[at++] = b2;
                    triangles[at++] = d;
                    triangles[at++] = c;
                }
            }
            // The start cap uses vertex rings*12 with the first ring; the end cap uses rings*12+1
            // with the last ring, with the winding reversed so it faces the other way.
            for (int side = 0; side < Sides; side++)
            {
                triangles[at++] = rings * Sides;
                triangles[at++] = side;
                triangles[at++] = (side + 1) % Sides;
                triangles[at++] = rings * Sides + 1;
                triangles[at++] = (rings - 1) * Sides + (side + 1) % Sides;
                triangles[at++] = (rings - 1) * Sides + side;
            }
            return triangles;
        }
        /// <summary>
        /// Two layers of an 11 x 7 grid (154 points), one at +0.035 z and one at -0.035, which
        /// gives the petal its thickness. The petal is 1.65 long and cups by sine along its length
        /// and quadratically across its width.
        /// </summary>
        internal static Vector3[] PetalVertices()
        {
            Vector3[] points = new Vector3[154];
            for (int side = 0; side < 2; side++)
            {
                for (int lengthAt = 0; lengthAt < 11; lengthAt++)
                {
                    for (int widthAt = 0; widthAt < 7; widthAt++)
                    {
                        float t = (float)lengthAt / 10f;
                        float span = (float)widthAt / 6f * 2f - 1f;
                        // Half-width goes from 0.025 at both ends to 0.535 at mid-length (t =
                        // 0.5).
                        float width = 0.025f + 0.51f * Mathf.Pow(Mathf.Clamp01(Mathf.Sin(t * 3.1415927f)), 0.7f);
                        points[side * 77 + lengthAt * 7 + widthAt] = new Vector3(span * width, t * 1.65f, 0.24f * Mathf.Sin(t * 3.1415927f) + t * 0.2f + 0.09f * span * span + ((side == 0) ? 0.035f : -0.035f));
                    }
                }
            }
            return points;
        }
        /// <summary>
        /// Builds the front and back faces of the 10 x 6 quad grid, with opposite winding, then
        /// closes the edge between them.
        /// </summary>
        internal static int[] PetalTriangles()
        {
            List<int> triangles = new List<int>();
            for (int lengthAt = 0; lengthAt < 10; lengthAt++)
            {
                for (int widthAt = 0; widthAt < 6; widthAt++)
                {
                    // Back-layer indices are offset by 77, with the vertex order reversed so they
                    // face outward.
                    int a = lengthAt * 7 + widthAt;
                    int b = a + 1;
                    int c = b + 7;
                    int d = a + 7;
                    triangles.AddRange(new int[]
                    {
                        a,
                        b,
                        d,
                        b,
                        c,
                        d,
                        a + 77,
                        d + 77,
                        b + 77,
                        b + 77,
                        d + 77,
                        c + 77
                    });
                }
            }
            // Walks the grid border once around: bottom row (7), right column (10), top row back
            // (6) and left column down (9), for 32 vertices, each listed once.
            List<int> rim = new List<int>();
            for (int i = 0; i < 7; i++)
            {
                rim.Add(i);
            }
            for (int i = 1; i < 11; i++)
            {
                rim.Add(i * 7 + 6);
            }
            for (int i = 5; i >= 0; i--)
            {
                rim.Add(70 + i);
            }
            for (int i = 9; i > 0; i--)
            {
                rim.Add(i * 7);
            }
            // Each pair of neighbouring border vertices is joined across the two layers by two
            // triangles; the modulo closes the loop.
            for (int i = 0; i < rim.Count; i++)
            {
                int a = rim[i];
                int b = rim[(i + 1) % rim.Count];
                triangles.AddRange(new int[]
                {
                    a,
                    a + 77,
                    b,
                    b,
                    a + 77,
                    b + 77
                });
            }
            return triangles.ToArray();
        }
        /// <summary>
        /// Twelve ring centres going forward to z = reach, arching up from 0.5 to 1.25 and bowing
        /// 0.16 to the side at mid-length.
        /// </summary>
        internal static Vector3[] Tendril(float reach)
        {
            Vector3[] centers = new Vector3[12];
            for (int i = 0; i < centers.Length; i++)
            {
                float v = (float)i / (float)(centers.Length - 1);
                centers[i] = new Vector3(0.16f * Mathf.Sin(v * 3.1415927f), 0.5f + 0.75f * Mathf.Sin(v * 3.1415927f), v * reach);
            }
            return centers;
        }
    }
}
