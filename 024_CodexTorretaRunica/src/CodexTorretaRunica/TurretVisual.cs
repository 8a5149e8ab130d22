/*
 * Builds a turret model procedurally at runtime. Build makes textured materials, lathe-turned
 * meshes for the base, pillar, rings and a rotating head, shape-specific extras, a light, three
 * layered beam line renderers and a capsule collider. The other methods then change the look:
 * SetCharge alters crystal emission and light, ShowBeam and HideBeam move and toggle the beams,
 * SetVisible switches the tracked renderers, and Break permanently darkens the turret and starts
 * smoke. Every mesh, material and texture created here is recorded in _owned and destroyed in
 * OnDestroy. Build must run first, because the other methods rely on the spec, the glow material,
 * Head and the light it creates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CodexTorretaRunica {
    public sealed class TurretVisual : MonoBehaviour {
        TurretSpec _spec;
        Color _tint;
        Material _stone, _metal, _gold, _glow;
        Light _light;
        /// <summary>
        /// Holds the meshes, materials and textures created at runtime so that OnDestroy can free
        /// them. They are assets, not components, so destroying the GameObject alone would not
        /// remove them.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Lists every part made by Lathe or Tube, which SetVisible toggles; the beams and smoke
        /// are handled separately.
        /// </summary>
        readonly List<Renderer> _renderers = new List<Renderer>();
        /// <summary>
        /// Three stacked line renderers of decreasing width form one beam: a wide translucent glow,
        /// a middle layer and a thin bright core.
        /// </summary>
        readonly List<LineRenderer> _beam = new List<LineRenderer>();
        /// <summary>
        /// _muzzleZ is the muzzle's forward offset in head space. _visible and _broken both decide
        /// whether the beams and the light may show.
        /// </summary>
        float _muzzleZ = .77f; ParticleSystem _smoke; bool _broken, _visible = true;
        public Transform Head { get; private set; }
        /// <summary>
        /// World position of the muzzle tip. Head is null until Build runs.
        /// </summary>
        public Vector3 Muzzle { get { return Head.TransformPoint(new Vector3(0f,0f,_muzzleZ)); } }

        public void Build(int groundLayer = -1, TurretSpec spec = null){
            // A null spec falls back to the first catalog entry.
            _spec = spec ?? TurretCatalog.All[0];
            _tint = new Color(_spec.Red,_spec.Green,_spec.Blue);
            bool aurora = _spec.Shape==TurretShape.Aurora;
            bool originalLook = _spec.Shape==TurretShape.Original;
            // The Aurora barrel reaches .15+1.08=1.23 forward, so the muzzle sits at 1.28. The
            // standard barrel ends at .15+.58=.73, with the muzzle at .77.
            _muzzleZ = aurora ? 1.28f : .77f;
            _stone = Finish("Pedra_Runic", new Color(.29f,.34f,.38f), .04f, .2f);
            _metal = Finish("Metal_Runic", new Color(.13f,.18f,.22f), .7f, .62f);
            _gold = Finish("Aros_Gravados", new Color(.47f,.37f,.20f), .68f, .5f);
            // Original keeps a fixed cyan crystal, while other shapes use the spec tint. The
            // runes, eye and shape extras all share this material, so SetCharge recolors all of
            // them at once.
            _glow = Finish("Cristal_"+_spec.Id, originalLook ? new Color(.12f,.56f,.75f) : _tint, .3f, .7f);
            // The Standard shader reads _EmissionColor only when the _EMISSION keyword is enabled.
            // The resting level matches SetCharge(false).
            _glow.EnableKeyword("_EMISSION"); _glow.SetColor("_EmissionColor", originalLook ? new Color(.06f,.25f,.38f) : _tint*.4f);
            // Each profile pairs heights with radii and is revolved around local Y. Here the base
            // flares from radius .76 at the ground to .56 at height .23.
            Lathe("Base_Pedra", transform, new float[]{0f,.07f,.18f,.23f}, new float[]{.76f,.8f,.72f,.56f}, _stone);
            Lathe("Pilar", transform, new float[]{.18f,.27f,.36f,.95f,1.10f,1.20f}, new float[]{.50f,.52f,.39f,.25f,.40f,.40f}, _stone);
            Lathe("Aro_Inferior", transform, new float[]{.25f,.28f,.32f,.35f}, new float[]{.50f,.55f,.55f,.46f}, _gold);
            Lathe("Aro_Superior", transform, new float[]{.98f,1.02f,1.07f,1.10f}, new float[]{.31f,.43f,.43f,.39f}, _gold);
            // Six runes 60° apart (a = i·π/3) sit on a circle of radius .335 at height .51. Each
            // is yawed by i·60° and tilted 12°.
            for(int i=0;i<6;i++){var rune=Lathe("Runa_"+i,transform,new float[]{0,.34f},new float[]{.021f,.015f},_glow);float a=i*Mathf.PI/3f;rune.transform.localPosition=new Vector3(Mathf.Sin(a)*.335f,.51f,Mathf.Cos(a)*.335f);rune.transform.localRotation=Quaternion.Euler(0f,i*60f,12f);}
            var head=new GameObject("Cabeca_Giratoria"); head.transform.SetParent(transform,false); Head=head.transform; Head.localPosition=Vector3.up*1.40f;
            // Lathe revolves around Y, and a 90° turn on X lays the profile along the head's
            // forward axis, which is how every head part points down the barrel.
            Lathe("Cabeca_Metal",Head,new float[]{-.21f,-.12f,.06f,.16f,.23f},new float[]{.28f,.38f,.42f,.36f,.25f},_metal).transform.localRotation=Quaternion.Euler(90f,0f,0f);
            // The rings shrink by .03 in radius and step .16 forward. Ring 0 sits at .19 with
            // radii .23/.26/.23, and ring 2 at .51 with .17/.20/.17.
            for(int i=0;i<3;i++){var r=Lathe("Anel_Canhao_"+i,Head,new float[]{0f,.05f,.10f},new float[]{.23f-i*.03f,.26f-i*.03f,.23f-i*.03f},_gold);r.transform.localRotation=Quaternion.Euler(90f,0f,0f);r.transform.localPosition=Vector3.forward*(.19f+i*.16f);}
            var barrel=Lathe("Canhao",Head,aurora?new float[]{0f,.12f,.90f,1.08f}:new float[]{0f,.12f,.42f,.58f},new float[]{.18f,.18f,.13f,.16f},_metal); barrel.transform.localRotation=Quaternion.Euler(90f,0f,0f); barrel.transform.localPosition=Vector3.forward*.15f;
            // The crystal cone starts .06 behind the muzzle and tapers to a point .07 in front of
            // it.
            var eye=Lathe("Olho_Cristal",Head,new float[]{0,.04f,.13f},new float[]{.13f,.14f,0}, _glow); eye.transform.localRotation=Quaternion.Euler(90f,0f,0f); eye.transform.localPosition=Vector3.forward*(_muzzleZ-.06f);
            AddModelDetails();
            var lightObject=new GameObject("Luz_Aviso"); lightObject.transform.SetParent(Head,false); lightObject.transform.localPosition=Vector3.forward*(_muzzleZ+.05f); _light=lightObject.AddComponent<Light>(); _light.color=_tint; _light.range=3f; _light.intensity=.8f; _light.shadows=LightShadows.None;
            // Layer 0 is .16 wide at alpha .25, layer 1 is .06 wide at .8, and layer 2 is an .018
            // core, white for Original or the tint moved 28% toward white otherwise. The beams use
            // world-space points set by ShowBeam and start disabled. Each beam gets its own
            // material, which is tracked for destruction.
            for(int i=0;i<3;i++){var beamObject=new GameObject("Feixe_"+i); beamObject.transform.SetParent(transform,false); var beam=beamObject.AddComponent<LineRenderer>(); beam.useWorldSpace=true; beam.positionCount=2; beam.widthMultiplier=i==0?.16f:(i==1?.06f:.018f); beam.numCapVertices=6; var mat=new Material(Shader.Find("Sprites/Default")); _owned.Add(mat); if(originalLook){mat.color=i==0?new Color(.06f,.46f,.90f,.25f):(i==1?new Color(.18f,.82f,1f,.80f):Color.white);}else{var color=i==2?Color.Lerp(_tint,Color.white,.28f):_tint; color.a=i==0?.25f:(i==1?.8f:1f); mat.color=color;} beam.sharedMaterial=mat; beam.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; beam.receiveShadows=false; _beam.Add(beam); beam.enabled=false;}
            // The capsule spans heights 0 to 1.32, centered at .66. A negative groundLayer leaves
            // the object on the Default layer.
            var body=gameObject.AddComponent<CapsuleCollider>(); body.radius=.48f; body.height=1.32f; body.center=Vector3.up*.66f; gameObject.layer=groundLayer>=0?groundLayer:LayerMask.NameToLayer("Default");
        }

        /// <summary>
        /// Markers are children of this transform, so dividing the scale by _spec.Scale keeps them
        /// at their modeled size when the turret is scaled by that same factor.
        /// </summary>
        public void AddMarker(Vector3 position,int index){var marker=Lathe("Marco_Campo_"+index,transform,new float[]{0f,.045f,.11f},new float[]{.25f,.32f,.18f},_stone); marker.transform.localPosition=position; marker.transform.localScale=Vector3.one/_spec.Scale;}

        public void SetCharge(bool value){
            // Charged Original emission uses components above 1 for a bright cyan. Other shapes
            // scale the tint by 1.8 when charged and by .4 at rest.
            Color emission=_spec.Shape==TurretShape.Original ? (value ? new Color(.10f,1.10f,1.80f) : new Color(.06f,.25f,.38f)) : _tint*(value ? 1.8f : .4f);
            // After Break the emission stays black whatever value is passed. The light intensity
            // still changes, but Break has already disabled the light.
            _glow.SetColor("_EmissionColor", _broken?Color.black:emission); if(_light!=null){_light.intensity=value?2.2f:.8f;}
        }
        /// <summary>
        /// Positions always update, but the beams are enabled only while the turret is visible and
        /// unbroken.
        /// </summary>
        public void ShowBeam(Vector3 start,Vector3 end){foreach(var beam in _beam){beam.SetPosition(0,start);beam.SetPosition(1,end);beam.enabled=_visible && !_broken;}}
        public void HideBeam(){foreach(var beam in _beam){if(beam!=null)beam.enabled=false;}}
        /// <summary>
        /// Hiding also hides the beams and the smoke. Showing again does not re-enable the beams,
        /// which wait for the next ShowBeam.
        /// </summary>
        public void SetVisible(bool visible){_visible=visible;foreach(var renderer in _renderers){if(renderer!=null)renderer.enabled=visible;}if(_light!=null)_light.enabled=visible && !_broken;if(!visible)HideBeam();if(_smoke!=null)_smoke.GetComponent<ParticleSystemRenderer>().enabled=visible;}
        /// <summary>
        /// Later calls return at once. _broken is set before SetCharge so that the emission goes
        /// black, and the base glow color is darkened as well.
        /// </summary>
        public void Break(){if(_broken)return;_broken=true;HideBeam();SetCharge(false);_light.enabled=false;_glow.color=new Color(.07f,.10f,.12f);Smoke();}
        /// <summary>
        /// Only one branch runs because each returns: Viper, Emerald, Ember and Aurora get extras,
        /// and Original gets none.
        /// </summary>
        void AddModelDetails(){
            if(_spec.Shape==TurretShape.Viper){
                // For each side, a 16-point serpent path makes one full sin/cos loop in X and Z
                // while rising from .38 to 1.28. It is mirrored by side = −1 and +1, with a fang
                // and an eye added on the head.
                for(int side=-1;side<=1;side+=2){var points=new Vector3[16];for(int i=0;i<points.Length;i++){float t=(float)i/(points.Length-1),a=t*Mathf.PI*2f;points[i]=new Vector3(side*(.34f+.10f*Mathf.Sin(a)),.38f+t*.9f,.12f*Mathf.Cos(a));}Tube("Serpente_"+side,transform,points,.065f,_gold);var jaw=Lathe("Presa_"+side,Head,new float[]{0f,.18f,.25f},new float[]{.055f,.035f,0f},_gold);jaw.transform.localPosition=new Vector3(side*.22f,-.05f,.62f);jaw.transform.localRotation=Quaternion.Euler(180f,0f,-side*14f);var eye=Lathe("Olho_Serpente_"+side,Head,new float[]{0f,.04f,.08f},new float[]{.06f,.07f,0f},_glow);eye.transform.localPosition=new Vector3(side*.25f,.13f,.24f);eye.transform.localRotation=Quaternion.Euler(90f,0f,0f);}return;}
            if(_spec.Shape==TurretShape.Emerald){
                // Three vials sit 120° apart on a circle of radius .43. The caps and stands are
                // children of each vial, so they follow its position.
                for(int i=0;i<3;i++){float a=i*Mathf.PI*2f/3f;var bottle=Lathe("Reservatorio_Veneno_"+i,transform,new float[]{0f,.06f,.12f,.52f,.58f,.64f},new float[]{.08f,.12f,.13f,.13f,.08f,.06f},_glow);bottle.transform.localPosition=new Vector3(Mathf.Sin(a)*.43f,.40f,Mathf.Cos(a)*.43f);Lathe("Tampa_Frasco_"+i,bottle.transform,new float[]{.58f,.62f,.67f},new float[]{.10f,.10f,.08f},_gold);Lathe("Suporte_Frasco_"+i,bottle.transform,new float[]{0f,.04f,.10f},new float[]{.16f,.16f,.10f},_metal);}return;}
            if(_spec.Shape==TurretShape.Ember){
                Lathe("Camara_Fornalha",transform,new float[]{.36f,.42f,.87f,.93f},new float[]{.36f,.37f,.37f,.32f},_glow);
                // Eight grate bars at 45° steps sit on radius .38, just outside the chamber's .37
                // wall.
                for(int i=0;i<8;i++){float a=i*Mathf.PI/4f;var lamella=Lathe("Grade_Fornalha_"+i,transform,new float[]{0f,.57f},new float[]{.035f,.035f},_metal);lamella.transform.localPosition=new Vector3(Mathf.Sin(a)*.38f,.36f,Mathf.Cos(a)*.38f);}
                for(int side=-1;side<=1;side+=2){var pipe=Lathe("Chamine_"+side,Head,new float[]{0f,.16f,.28f},new float[]{.10f,.09f,.12f},_metal);pipe.transform.localPosition=new Vector3(side*.28f,.12f,-.10f);Lathe("Brasa_Chamine_"+side,pipe.transform,new float[]{.26f,.28f},new float[]{.09f,.07f},_glow);}return;}
            if(_spec.Shape==TurretShape.Aurora){
                // Two ice crystals flank the head, each tilted 25° away from the center.
                for(int side=-1;side<=1;side+=2){var crystal=Lathe("Cristal_Gelo_"+side,Head,new float[]{0f,.09f,.46f},new float[]{.11f,.13f,0f},_glow);crystal.transform.localPosition=new Vector3(side*.35f,.05f,-.04f);crystal.transform.localRotation=Quaternion.Euler(0f,0f,-side*25f);}
                for(int i=0;i<2;i++){var ring=Lathe("Anel_Longo_"+i,Head,new float[]{0f,.04f,.08f},new float[]{.17f,.22f,.17f},_gold);ring.transform.localPosition=Vector3.forward*(.8f+i*.25f);ring.transform.localRotation=Quaternion.Euler(90f,0f,0f);}}
        }
        /// <summary>
        /// Sweeps a 12-sided circle of the given radius along a point path to make a capped tube,
        /// registered like Lathe parts. The path needs at least two points.
        /// </summary>
        void Tube(string name,Transform parent,Vector3[] path,float radius,Material material){
            var vertices=new List<Vector3>();var uv=new List<Vector2>();var indices=new List<int>();
            // Each ring gets 13 vertices, 12 sides plus a duplicate seam vertex so U can run from
            // 0 to 1. Ring orientation comes from a central-difference tangent, with one-sided
            // differences at the two ends.
            for(int ring=0;ring<path.Length;ring++){Vector3 tangent=(path[Mathf.Min(ring+1,path.Length-1)]-path[Mathf.Max(0,ring-1)]).normalized;Vector3 normal=Vector3.Cross(tangent,Vector3.forward).normalized;Vector3 binormal=Vector3.Cross(normal,tangent).normalized;for(int side=0;side<=12;side++){float angle=side*Mathf.PI*2f/12f;vertices.Add(path[ring]+(normal*Mathf.Cos(angle)+binormal*Mathf.Sin(angle))*radius);uv.Add(new Vector2(side/12f,(float)ring/(path.Length-1)));}}
            // With a ring stride of 13, each quad joins a and a+1 to the matching vertices c and d
            // on the next ring.
            for(int ring=0;ring<path.Length-1;ring++)for(int side=0;side<12;side++){int a=ring*13+side,b=a+1,c=a+12+1,d=c+1;indices.AddRange(new[]{a,c,b,b,c,d});}
            // Each end cap fans from a new center vertex, and the winding is reversed between the
            // two ends.
            for(int end=0;end<2;end++){int ring=end==0?0:path.Length-1,start=vertices.Count;vertices.Add(path[ring]);uv.Add(new Vector2(.5f,.5f));for(int side=0;side<12;side++){int a=ring*13+side,b=a+1;indices.AddRange(end==0?new[]{start,a,b}:new[]{start,b,a});}}
            var mesh=new Mesh{name=name};mesh.SetVertices(vertices);mesh.SetUVs(0,uv);mesh.SetTriangles(indices,0);mesh.RecalculateNormals();mesh.RecalculateBounds();_owned.Add(mesh);var tube=new GameObject(name);tube.transform.SetParent(parent,false);tube.AddComponent<MeshFilter>().sharedMesh=mesh;var meshRenderer=tube.AddComponent<MeshRenderer>();meshRenderer.sharedMaterial=material;meshRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;meshRenderer.receiveShadows=false;_renderers.Add(meshRenderer);
        }

        /// <summary>
        /// Creates a Standard material with a generated 128×128 grayscale texture. Two Perlin
        /// layers add up to about .42 on a .66 base, so pixels range roughly .66–1.08 of white and
        /// mottle the material color.
        /// </summary>
        Material Finish(string name, Color color, float metallic, float smoothness){
            var mat=new Material(Shader.Find("Standard")); mat.name=name; mat.color=color; mat.SetFloat("_Metallic",metallic); mat.SetFloat("_Glossiness",smoothness);
            var tex=new Texture2D(128,128,TextureFormat.RGB24,true); tex.name=name+"_Textura";
            var pixels=new Color[128*128];
            for(int y=0;y<128;y++)for(int x=0;x<128;x++){float n=Mathf.PerlinNoise(x*.17f,y*.17f)*.22f+Mathf.PerlinNoise(x*.045f,y*.045f)*.2f;pixels[y*128+x]=Color.white*(.66f+n);}
            // Apply(true,true) builds mipmaps and makes the texture non-readable, which drops its
            // CPU-side copy.
            tex.SetPixels(pixels);tex.Apply(true,true);mat.mainTexture=tex;_owned.Add(tex);_owned.Add(mat);
            return mat;
        }

        /// <summary>
        /// Revolves a profile around local Y into a closed mesh. Each heights/radii row becomes a
        /// ring of 25 vertices (24 segments plus a seam duplicate), neighboring rings are joined by
        /// quads, and both ends are fan-capped. The two arrays must be the same length with at
        /// least two entries; U wraps around the ring and V is height × 2.
        /// </summary>
        GameObject Lathe(string name,Transform parent,float[] heights,float[] radii,Material material){
            int segments=24;
            var vertices=new List<Vector3>();var uv=new List<Vector2>();var indices=new List<int>();
            for(int row=0;row<heights.Length;row++)for(int i=0;i<=segments;i++){float a=i*Mathf.PI*2f/segments;vertices.Add(new Vector3(Mathf.Sin(a)*radii[row],heights[row],Mathf.Cos(a)*radii[row]));uv.Add(new Vector2(i/(float)segments,heights[row]*2f));}
            for(int row=0;row<heights.Length-1;row++)for(int i=0;i<segments;i++){int a=row*(segments+1)+i,b=a+1,c=a+segments+1,d=c+1;indices.AddRange(new[]{a,b,c,b,d,c});}
            // The bottom and top caps use opposite winding.
            for(int cap=0;cap<2;cap++){int row=cap==0?0:heights.Length-1,center=vertices.Count;vertices.Add(Vector3.up*heights[row]);uv.Add(new Vector2(.5f,.5f));for(int i=0;i<segments;i++){int a=row*(segments+1)+i,b=a+1;indices.AddRange(cap==0?new[]{center,b,a}:new[]{center,a,b});}}
            var mesh=new Mesh{name=name};mesh.SetVertices(vertices);mesh.SetUVs(0,uv);mesh.SetTriangles(indices,0);mesh.RecalculateNormals();mesh.RecalculateBounds();_owned.Add(mesh);
            var part=new GameObject(name);part.transform.SetParent(parent,false);part.AddComponent<MeshFilter>().sharedMesh=mesh;var renderer=part.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;_renderers.Add(renderer);return part;
        }

        /// <summary>
        /// Emits once over 8 seconds at 5 particles per second, capped at 32, drifting upward in
        /// world space so the smoke stays behind as the head turns. The system is stopped first
        /// because the duration can only be set while it is not playing. Particles fade to .4 alpha
        /// by 20% of their life and back out, and they use a 32×32 radial texture with alpha
        /// (1−d)².
        /// </summary>
        void Smoke(){var go=new GameObject("Fumaca_Carcaca"); go.transform.SetParent(Head,false); go.transform.localPosition=Vector3.up*.18f; _smoke=go.AddComponent<ParticleSystem>(); _smoke.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); var main=_smoke.main; main.loop=false; main.duration=8f; main.startLifetime=2f; main.startSpeed=.2f; main.startSize=new ParticleSystem.MinMaxCurve(.18f,.42f); main.maxParticles=32; main.simulationSpace=ParticleSystemSimulationSpace.World; var emission=_smoke.emission; emission.rateOverTime=5f; var shape=_smoke.shape; shape.shapeType=ParticleSystemShapeType.Sphere; shape.radius=.08f; var velocity=_smoke.velocityOverLifetime; velocity.enabled=true; velocity.space=ParticleSystemSimulationSpace.World; velocity.y=.35f; var gradient=new Gradient(); gradient.SetKeys(new[]{new GradientColorKey(new Color(.20f,.23f,.25f),0f),new GradientColorKey(new Color(.45f,.48f,.50f),1f)},new[]{new GradientAlphaKey(0f,0f),new GradientAlphaKey(.4f,.2f),new GradientAlphaKey(0f,1f)}); var color=_smoke.colorOverLifetime; color.enabled=true; color.color=gradient; var texture=new Texture2D(32,32,TextureFormat.RGBA32,false); var pixels=new Color[1024]; for(int y=0;y<32;y++)for(int x=0;x<32;x++){float d=Vector2.Distance(new Vector2(x,y),new Vector2(15.5f,15.5f))/15.5f; pixels[y*32+x]=new Color(1,1,1,Mathf.Pow(Mathf.Clamp01(1-d),2));} texture.SetPixels(pixels); texture.Apply(false,true); _owned.Add(texture); var mat=new Material(Shader.Find("Sprites/Default")); mat.mainTexture=texture; _owned.Add(mat); var renderer=go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=mat; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; _smoke.Play(true);}
        /// <summary>
        /// Frees the runtime assets in _owned; the child GameObjects are destroyed along with this
        /// one.
        /// </summary>
        void OnDestroy(){foreach(var o in _owned) if(o!=null) UnityEngine.Object.Destroy(o);}
    }
}
