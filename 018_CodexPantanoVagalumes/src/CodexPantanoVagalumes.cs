/*
 * Draws drifting green fireflies, with point lights, over a fixed set of ground spots in one
 * scene, but only while a local player is in that area and the sky reports night. Plugin polls
 * every quarter second: it scans nearby characters, steps a shared fade level toward night or day,
 * and builds the scene objects once every group's floor patch is found. It tears them down on a
 * scene change, when leaving the scene, or when a floor collider goes away. FireflyVisual owns two
 * particle systems, cores and halos, whose particles never simulate and are rewritten at up to 30
 * Hz from the FireflyDesign formulas.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace CodexPantanoVagalumes
{
    /// <summary>
    /// Pure math and constants shared by the visual and the plugin; nothing here touches Unity
    /// objects, so results depend only on the arguments.
    /// </summary>
    internal static class FireflyDesign
    {
        internal const int PerGroup = 16, LightBudget = 4;
        internal const float ViewRange = 230f, LightViewRange = 85f, LightRange = 34f, LightIntensity = 2.2f, FlyRadius = 8.5f;
        internal const float MinHeight = 0.85f, MaxHeight = 3.45f, FadeSeconds = 4f;
        internal const float RoomX = 1783f, RoomZ = 1796.7f, CenterX = -1500f, CenterZ = -130f;

        /// <summary>
        /// One (x, z) row per group, in the room-relative frame that Floor offsets by RoomX/RoomZ;
        /// the row count sets the group count (10) and, times PerGroup, the particle count (160).
        /// </summary>
        internal static readonly float[,] Locations = { { -1528,-147 }, { -1477,-135 }, { -1512,-177 }, { -1453,-95 }, { -1530,-117 }, { -1484,-70 }, { -1424,-164 }, { -1518,-202 }, { -1492,-47 }, { -1560,-110 } };
        internal struct Sample { internal float X, Y, Z, Brightness, Size; }
        /// <summary>
        /// Deterministic position per firefly from its group, index and time, as an offset from its
        /// group anchor. Radius is 2.5 + (index % 7) * 0.78, so 2.5 to 7.18; pace is 0.18 to 0.28.
        /// For index 9: 9 % 7 = 2 gives radius 4.06, and 9 % 5 = 4 gives pace 0.28. Y stays within
        /// 2.15 ± 1.3, i.e. 0.85 to 3.45 above the anchor. Brightness runs 0.18 to 1, and Size is
        /// 0.065 to 0.101.
        /// </summary>
        internal static Sample Flight(int group, int index, double time)
        {
            double seed = group * 2.399963 + index * 1.618034, radius = 2.5 + (index % 7) * 0.78, pace = 0.18 + (index % 5) * 0.025;
            return new Sample { X=(float)(Math.Sin(time*pace+seed)*radius+Math.Sin(time*.41+seed*2)*.8), Z=(float)(Math.Cos(time*pace+seed)*radius+Math.Sin(time*.33+seed)*.7), Y=(float)(2.15+Math.Sin(time*.47+seed)*.95+Math.Sin(time*.19+seed*3)*.35), Brightness=(float)(.18+.82*Math.Pow(.5+.5*Math.Sin(time*(1.02+(index%3)*.18)+seed),2)), Size=.065f+(index%4)*.012f };
        }
        /// <summary>
        /// Steps a 0..1 level toward 1 at night or 0 by day, taking FadeSeconds for a full swing;
        /// bad input is treated as 0. Example: current 0.5 with 0.25 s at night gives 0.5 + 0.0625
        /// = 0.5625.
        /// </summary>
        internal static float Fade(float current, bool night, float seconds)
        {
            if (float.IsNaN(current) || float.IsInfinity(current)) current=0f;
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds<0f) seconds=0f;
            current=Math.Max(0f,Math.Min(1f,current));
            return night ? Math.Min(1f,current+seconds/FadeSeconds) : Math.Max(0f,current-seconds/FadeSeconds);
        }
        internal static bool Visible(string scene,bool local,float x,float y,float z)
        {
            // Positions are offset by RoomX/RoomZ plus the area centre, so the area centre in
            // world space is (RoomX+CenterX, RoomZ+CenterZ), about (283, 1666.7); the radius is
            // ViewRange.
            double dx=x-RoomX-CenterX, dz=z-RoomZ-CenterZ;
            return scene=="OCK_codexfendacitadel" && local && y>220f && dx*dx+dz*dz<=ViewRange*ViewRange;
        }
        /// <summary>
        /// Radial alpha for a sprite pixel whose coordinates run -1..1; zero on and outside the
        /// unit circle. At the centre both modes give 1. At q = 0.5 the halo gives (0.5)^3 = 0.125,
        /// while the core gives exp(-6) ≈ 0.0025, so the core is a tight dot and the halo a wide
        /// glow.
        /// </summary>
        internal static float SpriteAlpha(float x,float y,bool halo)
        {
            float q=x*x+y*y;
            if (q>=1f) return 0;
            return halo ? (float)Math.Pow(1-q,3) : (float)Math.Exp(-q*12)*Math.Min(1f,(1-q)*5);
        }
    }

    /// <summary>
    /// Holds the two particle systems plus the materials and textures it creates. Build must run
    /// before Show or Draw, because those use the systems and particle arrays it fills.
    /// </summary>
    internal sealed class FireflyVisual : MonoBehaviour
    {
        ParticleSystem core,halo;
        ParticleSystem.Particle[] cores,halos;
        Material coreMaterial,haloMaterial;
        Texture2D coreSprite,haloSprite;
        bool visible;

        internal void Build()
        {
            // Tries alpha-blended particle shaders first and additive ones as a fallback.
            Shader shader=Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Particles/Alpha Blended") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive");
            // Plugin.Build catches this, removes the partly built root and retries later.
            if (shader==null) throw new InvalidOperationException("Shader nativo de particulas indisponivel;vagalumes omitidos,cenario preservado.");
            coreSprite=Sprite(false); haloSprite=Sprite(true);
            coreMaterial=new Material(shader){name="Vagalumes_Nucleo_Verde",mainTexture=coreSprite}; haloMaterial=new Material(shader){name="Vagalumes_Halo_Verde",mainTexture=haloSprite};
            if (coreMaterial.HasProperty("_TintColor")) coreMaterial.SetColor("_TintColor",Color.white);
            if (haloMaterial.HasProperty("_TintColor")) haloMaterial.SetColor("_TintColor",Color.white);
            int n=FireflyDesign.Locations.GetLength(0)*FireflyDesign.PerGroup;
            cores=new ParticleSystem.Particle[n]; halos=new ParticleSystem.Particle[n];
            core=System("Vagalumes_Nucleos",coreMaterial,n); halo=System("Vagalumes_Halos",haloMaterial,n);
        }
        static Texture2D Sprite(bool glow)
        {
            Texture2D t=new Texture2D(64,64,TextureFormat.RGBA32,false){name=glow?"Vagalume_Halo_64":"Vagalume_Nucleo_64",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
            Color[] px=new Color[64*64];
            // Samples each pixel at its centre, mapped to -1..1, so the 64×64 disc is symmetric
            // about the middle.
            for(int y=0;y<64;y++)for(int x=0;x<64;x++)px[y*64+x]=new Color(1,1,1,FireflyDesign.SpriteAlpha((x+.5f)*2/64-1,(y+.5f)*2/64-1,glow));
            // Uploads the pixels without mipmaps and drops the CPU copy, so the pixels cannot be
            // read back or edited afterwards.
            t.SetPixels(px);t.Apply(false,true);return t;
        }
        ParticleSystem System(string name,Material material,int count)
        {
            GameObject o=new GameObject(name);o.transform.SetParent(transform,false);ParticleSystem s=o.AddComponent<ParticleSystem>();s.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            // Simulation speed 0 and a 1000 s lifetime keep particles frozen and alive, so only
            // SetParticles in Draw moves them.
            var m=s.main;m.playOnAwake=false;m.loop=false;m.simulationSpeed=0; m.simulationSpace=ParticleSystemSimulationSpace.World;m.maxParticles=count;
            // Emission and shape are off, so no particles appear other than those Draw writes.
            m.startSpeed=0f;m.startLifetime=1000f;m.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;var emission=s.emission;emission.enabled=false;var shape=s.shape;shape.enabled=false;
            var r=o.GetComponent<ParticleSystemRenderer>();r.sharedMaterial=material;r.renderMode=ParticleSystemRenderMode.Billboard;r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;r.sortMode=ParticleSystemSortMode.Distance;
            return s;
        }
        /// <summary>
        /// Acts only on a change of state. Hiding clears the particles, so a later show stays empty
        /// until the next Draw.
        /// </summary>
        internal void Show(bool show){if(visible==show)return;visible=show;if(show){core.Play();halo.Play();}else{core.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);halo.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);}}
        internal void Draw(Vector3[] anchors,double time,float level)
        {
            // Writes one core and one halo per firefly. This assumes anchors has no more entries
            // than Locations has rows, since the arrays were sized from that count.
            if(!visible)return;int n=0;for(int g=0;g<anchors.Length;g++)for(int i=0;i<FireflyDesign.PerGroup;i++){
                var s=FireflyDesign.Flight(g,i,time);Vector3 p=anchors[g]+new Vector3(s.X,s.Y,s.Z);
                // Core alpha is level * (0.3 + 0.7 * brightness), so at full level a dim firefly
                // keeps about 43% alpha.
                cores[n].position=p;cores[n].startSize=s.Size;cores[n].startColor=new Color(.68f,1f,.28f,level*(.3f+.7f*s.Brightness));cores[n].startLifetime=1000;cores[n].remainingLifetime=1000;
                // Halo size grows with brightness: at size 0.065 and brightness 1 it is 0.065 * 7
                // = 0.455. Its alpha peaks at 0.3 of level.
                halos[n].position=p;halos[n].startSize=s.Size*(5f+s.Brightness*2f);halos[n].startColor=new Color(.22f,1f,.42f,level*s.Brightness*.3f);halos[n].startLifetime=1000;halos[n].remainingLifetime=1000;n++;}
            core.SetParticles(cores,n);halo.SetParticles(halos,n);
        }
        /// <summary>
        /// Materials and textures made in code are not freed with the GameObject, so they are
        /// destroyed here.
        /// </summary>
        void OnDestroy(){if(coreMaterial!=null)Destroy(coreMaterial);if(haloMaterial!=null)Destroy(haloMaterial);if(coreSprite!=null)Destroy(coreSprite);if(haloSprite!=null)Destroy(haloSprite);}
    }

    /// <summary>
    /// Drives the effect from Update. root being non-null marks a built effect, and Cleanup returns
    /// every scene-bound field to null.
    /// </summary>
    [BepInPlugin("codex.outward.pantano.vagalumes","Codex - Vagalumes Noturnos do Pantano","1.0.0")]
    [BepInDependency("codex.outward.sala.preto.teste",BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        GameObject root; FireflyVisual visual; Vector3[] anchors; Collider[] supports; Light[] lights; float[] distances;
        float nextScan, nextBuild, nextDraw, lastScan, level, nextWarning; double clock; bool viewer; bool? lastNight;
        List<Character> players=new List<Character>();

        void Awake(){SceneManager.sceneLoaded+=Loaded;Logger.LogMessage("[Vagalumes]1.0.0;10grupos/160vagalumes verdes;noiteTOD_Sky.IsNight;max4luzes34m semsombras;sem fisica/nav/monstros alterados.");}
        /// <summary>
        /// Additive loads keep the current effect. Any other load discards it and resets lastNight,
        /// so the next sky reading is logged again.
        /// </summary>
        void Loaded(Scene scene,LoadSceneMode mode){if(mode==LoadSceneMode.Additive)return;Cleanup();nextScan=nextBuild=0;lastNight=null;level=0;}
        void Update()
        {
            float now=Time.unscaledTime;
            // Leaving the target scene tears the effect down at once, without waiting for a scan.
            if(SceneManager.GetActiveScene().name!="OCK_codexfendacitadel"){if(root!=null)Cleanup();return;}
            if(now>=nextScan)
            {
                // Elapsed time is capped at 0.5 s, so after a long gap the fade moves at most
                // 0.125 per scan.
                float elapsed=Mathf.Min(.5f,Mathf.Max(0,now-lastScan));lastScan=now;nextScan=now+.25f;ScanPlayers();
                var sky=TOD_Sky.Instance; bool skyReady=sky!=null&&sky.Initialized,night=skyReady&&sky.IsNight;
                level=FireflyDesign.Fade(level,night,elapsed);
                // Logs only when the sky is ready and the night state differs from the last logged
                // one.
                if(skyReady&&lastNight!=night)
                {
                    lastNight=night;Logger.LogMessage("[Vagalumes]"+(night?"NOITE:acendendo":"DIA:apagando")+";fonteTOD_Sky.IsNight;hora="+(sky.Cycle==null?"?":sky.Cycle.Hour.ToString("F2")));
                }
                if(!skyReady&&viewer&&now>=nextWarning){nextWarning=now+30;Logger.LogWarning("[Vagalumes]Aguardando ceu nativo;sem relogio confirmado fica apagado.");}
                // Builds only when a viewer is present at night; after an attempt, the next try
                // waits 10 s whether it failed or not.
                if(viewer&&night&&root==null&&now>=nextBuild)
                {
                    nextBuild=now+10f;
                    try{Build();}
                    catch(Exception ex){Cleanup();Logger.LogError("[Vagalumes]Falha isolada;cenario intacto:"+ex);}
                }
                if(root!=null)
                {
                    // Any destroyed, disabled or inactive floor collider invalidates the anchors,
                    // so the effect is rebuilt no sooner than 2 s later.
                    bool ready=true; foreach(var c in supports) if(c==null||!c.enabled||!c.gameObject.activeInHierarchy)ready=false;
                    if(!ready){Cleanup();nextBuild=now+2;return;}
                    visual.Show(viewer&&level>.001f); SetLights();
                }
            }
            // Drawing runs every frame but is skipped while faded out, without a viewer, or during
            // loading or pause. The animation clock advances only past these checks.
            if(root==null||!viewer||level<=.001f)return;
            var manager=NetworkLevelLoader.Instance; if(manager==null||!manager.IsOverallLoadingDone||manager.IsGameplayPaused)return;
            // Each frame adds at most 0.1 s to the clock, so a hitch cannot make the fireflies
            // jump; redraws are capped at 30 per second.
            clock+=Mathf.Min(Time.deltaTime,.1f); if(now<nextDraw)return;nextDraw=now+1f/30f;visual.Draw(anchors,clock,level);
        }
        void ScanPlayers()
        {
            viewer=false;players.Clear();
            if(CharacterManager.Instance==null)return;
            // Gathers characters within 250 m of the area centre at height 255. viewer becomes
            // true if any of them is a local player that passes Visible.
            CharacterManager.Instance.FindCharactersInRange(new Vector3(FireflyDesign.RoomX+FireflyDesign.CenterX,255,FireflyDesign.RoomZ+FireflyDesign.CenterZ),250,ref players);
            foreach(var c in players)if(c!=null&&FireflyDesign.Visible("OCK_codexfendacitadel",c.IsLocalPlayer,c.transform.position.x,c.transform.position.y,c.transform.position.z))viewer=true;
        }
        static bool Floor(float x,float z,out Vector3 at,out Collider support)
        {
            at=default(Vector3);support=null;
            // Maps a location to a named floor patch on a 125 m grid. For x = -1528, z = -147: col
            // = floor(1278 / 125) = 10 and row = floor(103 / 125) = 0.
            int col=(int)Math.Floor((-x-250)/125),row=(int)Math.Floor((z+250)/125);
            var patch=GameObject.Find("Campo_Oeste_Setor_"+col+"_"+row);if(patch==null)return false;
            support=patch.GetComponent<Collider>();
            RaycastHit hit;
            // Casts 35 m down from height 280 against that patch's collider only, so other
            // geometry cannot supply the anchor.
            if(support==null||!support.enabled||!support.gameObject.activeInHierarchy||!support.Raycast(new Ray(new Vector3(FireflyDesign.RoomX+x,280,FireflyDesign.RoomZ+z),Vector3.down),out hit,35)||hit.point.y<220)return false;
            at=hit.point;return true;
        }
        void Build()
        {
            int groups=FireflyDesign.Locations.GetLength(0);Vector3[] found=new Vector3[groups];Collider[] sources=new Collider[groups];
            // Gives up if any group lacks a floor, so groups are never built partially.
            for(int i=0;i<groups;i++){if(!Floor(FireflyDesign.Locations[i,0],FireflyDesign.Locations[i,1],out found[i],out sources[i])){Logger.LogMessage("[Vagalumes]Aguardando piso real;grupo="+(i+1));return;}}
            anchors=found;supports=sources;
            // Placed in the floor patch's scene, so the effect unloads together with that scene.
            root=new GameObject("Codex_Pantano_Vagalumes_Noturnos");SceneManager.MoveGameObjectToScene(root,sources[0].gameObject.scene);
            visual=root.AddComponent<FireflyVisual>();visual.Build();
            lights=new Light[groups];distances=new float[groups];
            // Lights start disabled at zero intensity, 2.25 m above each anchor; SetLights
            // switches them on.
            for(int i=0;i<groups;i++){GameObject o=new GameObject("Vagalumes_Luz_Grupo_"+(i+1));o.transform.SetParent(root.transform,false);o.transform.position=anchors[i]+Vector3.up*2.25f;Light l=o.AddComponent<Light>();l.type=LightType.Point;l.color=new Color(.34f,1f,.48f);l.range=FireflyDesign.LightRange;l.intensity=0;l.enabled=false;l.shadows=LightShadows.None;l.renderMode=LightRenderMode.ForcePixel;lights[i]=l;}
            Logger.LogMessage("[Vagalumes]PRONTOS:10grupos/160pontos+halos64px;piso real;max4luzes locais34m;semcolisores;testevisualpendente.");
        }
        void SetLights()
        {
            for(int i=0;i<lights.Length;i++){
                // Distance is squared, from each light to the nearest local player above height
                // 220; with none, it stays infinite and the light stays off.
                float best=float.PositiveInfinity;foreach(var p in players)if(p!=null&&p.IsLocalPlayer&&p.transform.position.y>220)best=Mathf.Min(best,(p.transform.position-lights[i].transform.position).sqrMagnitude);
                distances[i]=best;lights[i].enabled=false;}
            if(!viewer||level<=.001f)return;
            // Picks at most four lights, nearest first, within 85 m (7225 squared), marking each
            // pick as infinite. Ties go to the lower index. Intensity flickers between 91% and
            // 100% of 2.2 * level.
            for(int n=0;n<FireflyDesign.LightBudget;n++){int index=-1;float best=FireflyDesign.LightViewRange*FireflyDesign.LightViewRange;for(int i=0;i<distances.Length;i++)if(distances[i]<best){best=distances[i];index=i;}if(index<0)break;distances[index]=float.PositiveInfinity;Light l=lights[index];l.enabled=true;l.intensity=FireflyDesign.LightIntensity*level*(.91f+.09f*Mathf.Sin((float)clock*.8f+index));}
        }
        /// <summary>
        /// Deactivating before Destroy hides the effect at once, because Destroy only takes effect
        /// at the end of the frame.
        /// </summary>
        void Cleanup(){if(lights!=null)foreach(var l in lights)if(l!=null)l.enabled=false;if(root!=null){root.SetActive(false);Destroy(root);}root=null;visual=null;anchors=null;supports=null;lights=null;distances=null;clock=0;}
        void OnDestroy(){SceneManager.sceneLoaded-=Loaded;Cleanup();}
    }
}
