/*
 * Builds lamp posts with warm point lights in three districts of one scene and fades the lights in
 * at night. Plugin polls every quarter second. For each district it finds nearby characters,
 * builds any missing posts once a local player is close, and shows or hides that district. It then
 * derives one shared 0..1 night level from TOD_Sky or the config and applies it to every light's
 * intensity and to the lamp emission. StreetResources loads and owns the meshes, textures and
 * materials, which are created with the first post. Cleanup destroys all of it on a scene change,
 * a lost support or an error, and later ticks rebuild from scratch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace CodexCidadePostes
{
    /// <summary>
    /// The hard dependency means BepInEx loads this plugin only when the named plugin is also
    /// present.
    /// </summary>
    [BepInPlugin("codex.outward.cidade.postes", "Codex - Postes Noturnos da Cidade", "1.3.0")]
    [BepInDependency("codex.outward.sala.preto.teste", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The two districts flagged true use the smaller range and intensity and the
        /// "Campo_Oeste_Setor_" floor rule; Central uses its offset of zero and the other floor
        /// name.
        /// </summary>
        private readonly District[] _districts = new District[] {
            new District("Central", false, 0f, 0f, StreetDesign.Locations),
            new District("Fenda", true, StreetDesign.FendaX, StreetDesign.FendaZ, StreetDesign.FendaLocations),
            new District("ValeManso", true, StreetDesign.VillageX, StreetDesign.VillageZ, StreetDesign.VillageLocations) };
        /// <summary>
        /// Shared parent of every district root, created lazily by EnsureRoot; destroying it
        /// removes all posts at once.
        /// </summary>
        private GameObject _root;
        private StreetResources _resources;
        private ConfigEntry<bool> _always;
        /// <summary>
        /// Throttles Update to one pass per 0.25 s of unscaled time.
        /// </summary>
        private float _nextTick;
        /// <summary>
        /// Time of the previous pass, used to derive the fade step.
        /// </summary>
        private float _lastTick;
        /// <summary>
        /// Night level from 0 (day) to 1 (night), shared by all districts and the lamp material.
        /// </summary>
        private float _level;
        private float _nextClockWarning;
        /// <summary>
        /// False until the first valid clock reading, which then sets the level directly instead of
        /// fading.
        /// </summary>
        private bool _clockKnown;
        /// <summary>
        /// Nullable so the first reading after a scene load is always logged; later ones are logged
        /// only when day/night flips.
        /// </summary>
        private bool? _lastNight;
        private void Awake()
        {
            _always = Config.Bind("Luzes", "SempreAcesas", false, "Se true, ignora horario apenas nos postes; o sol da arena continua independente.");
            SceneManager.sceneLoaded += SceneLoaded;
            Logger.LogMessage("[CidadePostes] 1.3.0;8centrais range46m/int4.4;8Fenda+6ValeManso range30m/int2.8;noite nativa TOD_Sky.IsNight;sol intacto.");
        }
        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads keep the existing posts; any other load clears everything and resets
            // the clock state.
            if (mode == LoadSceneMode.Additive) return;
            Cleanup(); _nextTick = 0f; _clockKnown = false; _lastNight = null;
        }
        private void Update()
        {
            float now = Time.unscaledTime;
            if (now < _nextTick) return;
            // The step is clamped to 0..0.5 s, so a pause or the first pass after startup moves
            // the fade by at most a quarter of its 2 s length.
            float dt = Mathf.Min(.5f, Mathf.Max(0f, now - _lastTick));
            _lastTick = now;
            _nextTick = now + .25f;
            string scene = SceneManager.GetActiveScene().name;
            // Leaving the target scene tears down any built posts.
            if (scene != "OCK_codexfendacitadel") { if (_root != null) Cleanup(); return; }
            bool userPresent = false;
            foreach (District district in _districts)
            {
                bool visible = HasViewer(district, scene); userPresent |= visible;
                // Building is attempted only while a viewer is present, at most once every 10 s
                // per district; a slot that finds no valid floor stays empty until the next
                // attempt.
                if (visible && now >= district.NextAttempt)
                {
                    district.NextAttempt = now + 10f;
                    // Any exception tears down every district. Cleanup zeroes NextAttempt, so the
                    // catch sets this district's delay again.
                    try {
                        for (int index=0;index<district.Lights.Length;index++)
                        {
                            // A built light whose floor collider has been destroyed forces a full
                            // teardown and rebuild; the return also skips the light update for
                            // this tick.
                            if (district.Lights[index] != null && district.Supports[index] == null) { Cleanup(); return; }
                            if (district.Lights[index] == null) TryPost(district,index);
                        }
                    }
                    catch (Exception ex) { Cleanup(); district.NextAttempt = now + 10f; Logger.LogError("[CidadePostes] Erro isolado,cenario preservado: " + ex); return; }
                }
                // A district's root is active only while one of its players passes Visible.
                if (district.Root != null && district.Root.activeSelf != visible) district.Root.SetActive(visible);
            }
            TOD_Sky sky = TOD_Sky.Instance;
            // With the config flag on, sky may be null; the short-circuit below then never reads
            // sky.IsNight.
            if (_always.Value || (sky!=null && sky.Initialized))
            {
                bool isNight = _always.Value || sky.IsNight;
                // The first reading snaps to fully on or off, so entering the scene at night does
                // not start with a visible fade-in.
                if (!_clockKnown) { _level = isNight ? 1f : 0f; _clockKnown = true; }
                else _level = StreetDesign.Fade(_level,isNight,dt);
                if (_lastNight!=isNight){ _lastNight=isNight; Logger.LogMessage("[CidadePostes] "+(isNight?"Acendendo":"Apagando")+";fonte="+(_always.Value?"configSempre":"TOD_Sky.IsNight")+";hora="+(sky!=null&&sky.Cycle!=null?sky.Cycle.Hour.ToString("F2"):"indisponivel") ); }
            }
            else if (userPresent && now>=_nextClockWarning)
            { _nextClockWarning=now+30f; Logger.LogWarning("[CidadePostes] Aguardando ceu/relogio nativo;estado anterior preservado."); }
            // Resources exist only after the first post is built, so the loop below runs only once
            // something has been placed.
            if (_resources==null) return;
            _resources.SetNight(_level);
            foreach (District district in _districts)
            {
                bool districtVisible=district.Root!=null&&district.Root.activeSelf;
                foreach (Light light in district.Lights)
                    if(light!=null)
                    {
                        // The target is the district's full intensity scaled by the level, e.g.
                        // Central at level 0.5 gives 4.4 × 0.5 = 2.2.
                        float target=district.Intensity*_level;
                        if(Mathf.Abs(light.intensity-target)>.0001f) light.intensity=target;
                        // A light renders only when its district is shown, the level is above
                        // 0.001, and a local player from the cached scan is within 110 m.
                        bool lit=districtVisible&&_level>.001f&&NearViewer(district,light.transform.position,StreetDesign.LightViewRange);
                        if(light.enabled!=lit) light.enabled=lit;
                    }
            }
        }
        /// <summary>
        /// Rescans characters at most once per second, within 260 m of a point at y 255 over the
        /// district centre. It is true if any found player passes Visible.
        /// </summary>
        private bool HasViewer(District district,string scene)
        {
            CharacterManager manager=CharacterManager.Instance; if(manager==null)return false;
            if(Time.unscaledTime>=district.NextPlayerScan){ district.NextPlayerScan=Time.unscaledTime+1f; district.Players.Clear(); manager.FindCharactersInRange(new Vector3(StreetDesign.RoomX+district.X,255f,StreetDesign.RoomZ+district.Z),260f,ref district.Players); }
            foreach(Character player in district.Players) if(player!=null && StreetDesign.Visible(scene,player.IsLocalPlayer,player.transform.position.x,player.transform.position.y,player.transform.position.z,district.X,district.Z)) return true;
            return false;
        }
        /// <summary>
        /// Uses only the list HasViewer last filled and compares squared 3D distance with range
        /// squared.
        /// </summary>
        private static bool NearViewer(District district,Vector3 point,float range)
        {
            foreach(Character player in district.Players)
                if(player!=null&&player.IsLocalPlayer&&player.transform.position.y>StreetDesign.MinimumY&&(player.transform.position-point).sqrMagnitude<=range*range)return true;
            return false;
        }
        /// <summary>
        /// Casts down 60 m from y 280, which reaches y 220. It keeps the highest hit on a collider
        /// that is enabled, not a trigger and allowed by IsSupport, lies above MinimumY, and has
        /// normal.y of at least 0.8 (at most about 37° of slope).
        /// </summary>
        private static bool Floor(District district,Vector3 point,out RaycastHit hit)
        {
            hit=new RaycastHit();bool found=false;point.y=280f;
            foreach(RaycastHit candidate in Physics.RaycastAll(new Ray(point,Vector3.down),60f,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore))
            {
                Collider collider=candidate.collider;
                if(collider==null||!collider.enabled||collider.isTrigger||!StreetDesign.IsSupport(collider.name,district.Fenda)||candidate.point.y<=StreetDesign.MinimumY||candidate.normal.y<.8f)continue;
                if(!found||candidate.point.y>hit.point.y){hit=candidate;found=true;}
            }
            return found;
        }
        private void EnsureRoot(District district,Collider floor)
        {
            // If Load throws, the exception reaches Update's catch, and Cleanup destroys the root
            // created here.
            if(_root==null){_root=new GameObject("Codex_Cidade_Postes_Noturnos");SceneManager.MoveGameObjectToScene(_root,floor.gameObject.scene);_resources=_root.AddComponent<StreetResources>();_resources.Load();}
            if(district.Root!=null)return;
            district.Root=new GameObject("Postes_"+district.Name);district.Root.transform.SetParent(_root.transform,false);district.Root.SetActive(false);
        }
        /// <summary>
        /// The world position is room centre + district offset + slot offset; e.g. Fenda slot 0
        /// gives x = 1783 − 850 − 5 = 928 and z = 1796.7 − 76 − 9 = 1711.7.
        /// </summary>
        private void TryPost(District district,int index)
        {
            float x=district.Locations[index,0],z=district.Locations[index,1];
            Vector3 point=new Vector3(StreetDesign.RoomX+district.X+x,280f,StreetDesign.RoomZ+district.Z+z);string id=district.Name+":"+index;
            if(!Floor(district,point,out RaycastHit hit)){Logger.LogMessage("[CidadePostes:"+id+"] Aguardando piso autorizado.");return;}
            // Four probes 0.35 m to each side must also hit allowed floor within 0.2 m of the
            // centre height; otherwise the slot is skipped.
            foreach(Vector3 direction in new Vector3[]{Vector3.forward,Vector3.back,Vector3.left,Vector3.right})
                if(!Floor(district,hit.point+direction*0.35f,out RaycastHit surround)||Mathf.Abs(surround.point.y-hit.point.y)>.2f){Logger.LogMessage("[CidadePostes:"+id+"] Apoio irregular;omitido.");return;}
            // The box spans 0.05 m to 4.25 m above the floor and 1.2 m to each side. Any
            // non-support collider inside it cancels the post.
            foreach(Collider blocker in Physics.OverlapBox(hit.point+Vector3.up*2.15f,new Vector3(1.2f,2.1f,1.2f),Quaternion.identity,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore))
                if(blocker!=null&&!StreetDesign.IsSupport(blocker.name,district.Fenda)){Logger.LogMessage("[CidadePostes:"+id+"] Lote ocupado por "+blocker.name+",cenario preservado.");return;}
            EnsureRoot(district,hit.collider);
            // Yaw is atan2(x, z) of the slot offset, so posts face away from the district centre;
            // e.g. offset (0, 48) gives 0°. The post takes the floor's layer.
            GameObject post=new GameObject("CidadePoste_"+id);post.transform.SetParent(district.Root.transform,false);post.transform.position=hit.point;post.transform.rotation=Quaternion.Euler(0,Mathf.Atan2(x,z)*Mathf.Rad2Deg,0);post.layer=hit.collider.gameObject.layer;
            // If any step below throws, the half-built post is disabled and destroyed, and the
            // exception is rethrown to Update.
            try{
                _resources.Part(post,"Ferro_Torneado",_resources.Stand,_resources.Iron,false);_resources.Part(post,"Lanterna_CodeInferno_CC0",_resources.Lantern,_resources.Lamp,true);
                // The capsule spans about y −0.08 to 3.72 at z 0.08, matching the turned column's
                // profile and its offset.
                CapsuleCollider col=post.AddComponent<CapsuleCollider>();col.radius=.3f;col.height=3.8f;col.center=new Vector3(0,1.82f,.08f);
                // Carving cuts the post out of the navmesh, but only while the obstacle is
                // stationary.
                NavMeshObstacle obstacle=post.AddComponent<NavMeshObstacle>();obstacle.shape=NavMeshObstacleShape.Capsule;obstacle.radius=.35f;obstacle.height=4.1f;obstacle.center=new Vector3(0,2f,.08f);obstacle.carving=true;obstacle.carveOnlyStationary=true;
                GameObject lightObject=new GameObject("Luz_Quente");lightObject.transform.SetParent(post.transform,false);lightObject.transform.localPosition=new Vector3(0,3.35f,-.65f);
                // The light starts off at zero intensity; Update sets both values on its next
                // pass.
                Light native=lightObject.AddComponent<Light>();native.type=LightType.Point;native.color=new Color(1f,.76f,.43f);native.range=district.Range;native.intensity=0f;native.enabled=false;native.shadows=LightShadows.None;native.renderMode=LightRenderMode.ForcePixel;
                // Storing both entries marks the slot as built; Update later checks the stored
                // collider to detect a lost floor.
                district.Lights[index]=native;district.Supports[index]=hit.collider;
                Logger.LogMessage("[CidadePostes:"+id+"] PRONTO;local="+(district.X+x)+","+(district.Z+z)+";pisoY="+hit.point.y+";solid/navCarve;range"+district.Range+"m/int"+district.Intensity+".");
            }catch{post.SetActive(false);Destroy(post);throw;}
        }
        /// <summary>
        /// Deactivates the root, destroys the owned assets, then destroys the root. It also resets
        /// every district's root, timers, player cache and slots, so any later pass rebuilds from
        /// nothing.
        /// </summary>
        private void Cleanup()
        {
            if(_root!=null) {_root.SetActive(false);if(_resources!=null)_resources.ReleaseAssets();Destroy(_root);}
            _root=null;_resources=null;
            foreach(District district in _districts){district.Root=null;district.NextAttempt=0;district.NextPlayerScan=0;district.Players.Clear();Array.Clear(district.Lights,0,district.Lights.Length);Array.Clear(district.Supports,0,district.Supports.Length);}
        }
        /// <summary>
        /// Unsubscribes first so a scene load after destruction cannot call back into this object.
        /// </summary>
        private void OnDestroy(){SceneManager.sceneLoaded-=SceneLoaded;Cleanup();}
        /// <summary>
        /// Per-district layout, settings and runtime state; Lights and Supports are parallel
        /// arrays, one slot per row of Locations.
        /// </summary>
        private sealed class District
        {
            internal readonly bool Fenda;
            internal readonly string Name;
            internal readonly float X,Z,Range,Intensity;
            internal readonly float[,] Locations;
            internal readonly Light[] Lights;internal readonly Collider[] Supports;
            internal GameObject Root;internal float NextAttempt,NextPlayerScan;internal List<Character> Players=new List<Character>();
            internal District(string name,bool fenda,float x,float z,float[,] locations)
            {Name=name;Fenda=fenda;X=x;Z=z;Range=fenda?StreetDesign.LightRange:StreetDesign.CentralLightRange;Intensity=fenda?StreetDesign.Intensity:StreetDesign.CentralIntensity;Locations=locations;Lights=new Light[locations.GetLength(0)];Supports=new Collider[Lights.Length];}
        }
    }

    internal static class StreetDesign
    {
        /// <summary>
        /// Centre of the area, on the x and z axes, that every district offset and slot is measured
        /// from.
        /// </summary>
        internal const float RoomX=1783f,RoomZ=1796.7f;
        internal const float MinimumY=220f,ViewRange=230f,EnvelopeRadius=1.2f,Height=4.1f,LightRange=30f;
        internal const float Intensity=2.8f,FadeSeconds=2f,FendaX=-850f,FendaZ=-76f,LightViewRange=110f,VillageX=-450f,VillageZ=45f;
        internal const float CentralLightRange=46f,CentralIntensity=4.4f;
        internal static readonly float[,] Locations={{-42,-47},{10,-44},{43,-47},{-50,8},{50,8},{-40,47},{0,48},{40,47}};
        internal static readonly float[,] FendaLocations={{-5,-9},{-12,5},{24,-26},{17,37},{-19,33},{-28,1},{41,-17},{-8,55}};
        internal static readonly float[,] VillageLocations={{-5,-20},{5,-11},{-29,-1},{-15,26},{29,8},{5,27}};
        /// <summary>
        /// Central accepts only one exact collider name; flagged districts accept any name with the
        /// given ordinal prefix. A null name is rejected in that case.
        /// </summary>
        internal static bool IsSupport(string name,bool fenda)
        {
            if(!fenda)return name=="Piso_Principal_Colisor";
            return name!=null&&name.StartsWith("Campo_Oeste_Setor_",StringComparison.Ordinal);
        }
        /// <summary>
        /// Needs the target scene, a local player and a height above MinimumY. Distance is
        /// horizontal only: within 230 m of the district centre.
        /// </summary>
        internal static bool Visible(string scene,bool local,float x,float y,float z,float offsetX=0f,float offsetZ=0f)
        {double dx=x-RoomX-offsetX,dz=z-RoomZ-offsetZ;return scene=="OCK_codexfendacitadel"&&local&&y>MinimumY&&dx*dx+dz*dz<=ViewRange*ViewRange;}
        /// <summary>
        /// A linear step of seconds/2 toward 0 or 1. Invalid inputs become 0 and the result is
        /// clamped; e.g. 0.9 at night with 0.25 s gives min(1, 1.025) = 1.
        /// </summary>
        internal static float Fade(float current,bool night,float seconds)
        {
            if(float.IsNaN(seconds)||float.IsInfinity(seconds)||seconds<0)seconds=0;
            if(float.IsNaN(current)||float.IsInfinity(current))current=0;
            current=Math.Max(0,Math.Min(1,current));float step=seconds/FadeSeconds;
            return night?Math.Min(1,current+step):Math.Max(0,current-step);
        }
        /// <summary>
        /// Picks warm, bright pixels: e.g. (0.9, 0.7, 0.3) passes, since 0.3 &lt; 0.595 and 0.9
        /// &gt; 0.665.
        /// </summary>
        internal static bool Window(float r,float g,float b){return r>.5f&&g>.35f&&b<g*.85f&&r>g*.95f;}
    }

    internal sealed class StreetResources : MonoBehaviour
    {
        internal Mesh Lantern,Stand;
        internal Material Lamp,Iron;
        /// <summary>
        /// Reads the lantern mesh and texture from an "Assets" folder beside the plugin assembly.
        /// Each texture and material is registered with Own so ReleaseAssets can destroy it; a
        /// missing shader, invalid image or size above 1024 throws.
        /// </summary>
        internal void Load()
        {
            string folder=Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),"Assets");
            Lantern=ReadMesh(Path.Combine(folder,"lantern.mesh"));Stand=Lathe();
            Shader shader=Shader.Find("Standard");if(shader==null)throw new InvalidOperationException("Shader Standard ausente.");
            Texture2D atlas=Own(new Texture2D(2,2,TextureFormat.RGBA32,true));
            if(!atlas.LoadImage(File.ReadAllBytes(Path.Combine(folder,"lanterntex.png")),false)||atlas.width>1024||atlas.height>1024)throw new InvalidDataException("Atlas da lanterna invalido/maior que1K.");
            Color[] pixels=atlas.GetPixels();Color[] emissive=new Color[pixels.Length];
            // Pixels passing Window move to the emission map and are replaced in the base texture
            // by a dark grey; all other pixels emit black.
            for(int i=0;i<pixels.Length;i++){Color c=pixels[i];if(StreetDesign.Window(c.r,c.g,c.b)){emissive[i]=c;pixels[i]=new Color(.18f,.19f,.17f,1);}else emissive[i]=Color.black;}
            Texture2D emission=Own(new Texture2D(atlas.width,atlas.height,TextureFormat.RGBA32,true));emission.SetPixels(emissive);emission.Apply(true,true);
            atlas.SetPixels(pixels);atlas.Apply(true,true);atlas.filterMode=FilterMode.Trilinear;atlas.anisoLevel=2;emission.filterMode=FilterMode.Trilinear;
            Lamp=Own(new Material(shader));Lamp.name="CidadePostes_Ferro_Vidro_Noite";Lamp.color=Color.white;Lamp.mainTexture=atlas;Lamp.SetFloat("_Metallic",.25f);Lamp.SetFloat("_Glossiness",.28f);Lamp.SetTexture("_EmissionMap",emission);Lamp.EnableKeyword("_EMISSION");
            Iron=Own(new Material(shader));Iron.name="CidadePostes_Ferro_Torneado";Iron.color=new Color(.23f,.25f,.24f);Iron.SetFloat("_Metallic",.6f);Iron.SetFloat("_Glossiness",.28f);SetNight(0f);
        }
        /// <summary>
        /// Skips updates smaller than 0.0001. The cached level starts at −1, so the first call
        /// always writes; at level 1 the emission is (2.5, 2.1, 1.45).
        /// </summary>
        internal void SetNight(float level)
        {if(Mathf.Abs(_lastLevel-level)<.0001f)return;_lastLevel=level;Lamp.SetColor("_EmissionColor",new Color(2.5f*level,2.1f*level,1.45f*level));}
        /// <summary>
        /// Every generated asset, destroyed together by ReleaseAssets.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned=new List<UnityEngine.Object>();
        private float _lastLevel=-1;
        /// <summary>
        /// The layout is an 8-byte header, vertex and index counts, 32 bytes per vertex (position,
        /// normal, UV) and 4 bytes per index. The exact-length check means 100 vertices and 432
        /// indices need 16 + 3200 + 1728 = 4944 bytes.
        /// </summary>
        private Mesh ReadMesh(string path)
        {
            using(BinaryReader reader=new BinaryReader(File.OpenRead(path)))
            {
                if(Encoding.ASCII.GetString(reader.ReadBytes(8))!="CLAMP001")throw new InvalidDataException("Header da malha invalido.");
                int vertices=reader.ReadInt32(),indices=reader.ReadInt32();
                if(vertices<3||vertices>30000||indices<3||indices>60000||indices%3!=0||reader.BaseStream.Length!=16+vertices*32+indices*4)throw new InvalidDataException("Dimensoes da malha invalidas.");
                Vector3[] v=new Vector3[vertices],n=new Vector3[vertices];Vector2[] uv=new Vector2[vertices];int[] tri=new int[indices];
                for(int i=0;i<vertices;i++){v[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());n[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());uv[i]=new Vector2(reader.ReadSingle(),reader.ReadSingle());if(!Finite(v[i].x)||!Finite(v[i].y)||!Finite(v[i].z)||!Finite(n[i].x)||!Finite(n[i].y)||!Finite(n[i].z)||!Finite(uv[i].x)||!Finite(uv[i].y))throw new InvalidDataException("Vertice nao finito.");}
                for(int i=0;i<indices;i++){tri[i]=reader.ReadInt32();if(tri[i]<0||tri[i]>=vertices)throw new InvalidDataException("Indice invalido.");}
                Mesh mesh=Own(new Mesh());mesh.name="CodeInferno_Lanterna144tri";mesh.vertices=v;mesh.normals=n;mesh.uv=uv;mesh.triangles=tri;mesh.RecalculateTangents();mesh.RecalculateBounds();return mesh;
            }
        }
        private static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
        /// <summary>
        /// Turns a profile of (height, radius) pairs into rings of 21 vertices; the repeated seam
        /// vertex lets U run 0..1. Adjacent rings are joined by quads, and the second triangle is
        /// skipped where the radius is zero. A fan at height −0.08 caps the bottom, and every
        /// vertex is shifted 0.08 on z.
        /// </summary>
        private Mesh Lathe()
        {
            float[,] p={{-.08f,.25f},{0,.25f},{.1f,.3f},{.2f,.3f},{.3f,.17f},{.4f,.13f},{.5f,.15f},{.56f,.11f},{2.5f,.1f},{2.55f,.15f},{2.65f,.15f},{2.7f,.1f},{3.5f,.1f},{3.65f,.15f},{3.72f,.13f},{3.77f,.0f}};
            int count=p.GetLength(0);List<Vector3> v=new List<Vector3>();List<Vector2> uv=new List<Vector2>();List<int> t=new List<int>();
            for(int y=0;y<count;y++)for(int side=0;side<=20;side++){float a=side*Mathf.PI*2/20;v.Add(new Vector3(Mathf.Sin(a)*p[y,1],p[y,0],Mathf.Cos(a)*p[y,1]+.08f));uv.Add(new Vector2(side/20f,p[y,0]));if(y==0||side==20)continue;int a0=(y-1)*21+side,b=a0+1,c=y*21+side,d=c+1;t.Add(a0);t.Add(b);t.Add(c);if(p[y,1]>0){t.Add(b);t.Add(d);t.Add(c);}}
            int bottom=v.Count;v.Add(new Vector3(0,p[0,0],.08f));uv.Add(Vector2.zero);for(int i=0;i<20;i++){t.Add(bottom);t.Add(i+1);t.Add(i);}
            Mesh mesh=Own(new Mesh());mesh.name="CidadePoste_Ferro20Lados";mesh.SetVertices(v);mesh.SetUVs(0,uv);mesh.SetTriangles(t,0);mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
        }
        /// <summary>
        /// Adds a child with its own renderer that casts no shadows; the mesh and material are
        /// shared, not copied. A collider is added only when solid is true.
        /// </summary>
        internal void Part(GameObject parent,string name,Mesh mesh,Material material,bool solid=false)
        {
            GameObject part=new GameObject(name);part.transform.SetParent(parent.transform,false);part.layer=parent.layer;part.AddComponent<MeshFilter>().sharedMesh=mesh;MeshRenderer renderer=part.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            if(solid)part.AddComponent<MeshCollider>().sharedMesh=mesh;
        }
        /// <summary>
        /// Records the asset for later destruction and returns it, so creation and registration fit
        /// in one expression.
        /// </summary>
        private T Own<T>(T asset)where T:UnityEngine.Object{_owned.Add(asset);return asset;}
        /// <summary>
        /// Clearing the list makes a second call, such as from OnDestroy after Cleanup, do nothing.
        /// </summary>
        internal void ReleaseAssets(){foreach(UnityEngine.Object asset in _owned)if(asset!=null)Destroy(asset);_owned.Clear();}
        private void OnDestroy(){ReleaseAssets();}
    }
}
