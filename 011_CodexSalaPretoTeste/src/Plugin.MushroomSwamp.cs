/*
 * Builds a mushroom swamp under _roomRoot: stilt houses, boardwalks, ramps, scaled trees, coloured
 * mushrooms with a few lights, shallow transparent puddles, spores and an atmosphere component.
 * Every item is grounded through SwampFeet, which takes offsets from RoomCenter and returns a
 * floor point, so a missing floor throws and aborts the build. Generated meshes are built in world
 * space, shifted back by RoomCenter and placed by SwampMesh at RoomCenter. PaintSwampAfterBuild
 * runs later as a coroutine. It bakes floor textures on worker threads and rebuilds each field
 * sector's visual mesh into normal and swamp submeshes without touching collision.
 */
using BepInEx;
using BepInEx.Configuration;
using SideLoader;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Callers pass x and z as offsets from RoomCenter and use the result as a world position.
        /// When TryNewAreaFieldFloor finds no floor, this throws rather than guessing, which stops
        /// the calling build step.
        /// </summary>
        Vector3 SwampFeet(List<Collider> grounds, float x, float z)
        {
            Vector3 point;
            if (TryNewAreaFieldFloor(grounds, new Vector3(x, 0, z), out point)) return point;
            throw new InvalidOperationException("Pantano sem apoio real:"+x+","+z);
        }
        void CreateMushroomSwamp()
        {
            // Pushes pending transform changes into physics before any floor query, so colliders
            // moved earlier in the frame are found at their current place.
            Physics.SyncTransforms();
            var grounds=SwampGrounds();
            Material wood, iron; GetSupplyMaterials(out wood,out iron);
            // House models are loaded on first need. If loading fails, the biome is skipped by
            // throwing before anything is created.
            if (_centralModels==null && !TryLoadCentralResidenceAssets()) throw new InvalidOperationException("Casas indisponiveis;bioma opcional omitido");
            CreateSwampBoardwalk(grounds,-1505,-124,-1505,-94,wood);
            CreateSwampBoardwalk(grounds,-1545,-94,-1475,-94,wood);
            CreateSwampBoardwalk(grounds,-1510,-94,-1510,-74,wood);
            // Three houses at x = -1540, -1510 and -1480; house 1 sits further north at z = -65,
            // the others at z = -85.
            for(int house=0;house<3;house++) CreateSwampHouse(grounds,house,-1540+house*30,house==1?-65:-85,wood,iron);

            string organic=Path.Combine(Path.GetDirectoryName(Info.Location),"Assets","OrganicWinter");
            Mesh tree=LoadCottageObj(Path.Combine(organic,"gnarled_tree.obj"),false); tree.RecalculateTangents();
            Material bark=CreateMaterial(new Color(.7f,.8f,.63f),Color.black);
            bark.DisableKeyword("_EMISSION");bark.mainTexture=LoadOrganicTexture(organic,"bark_diffuse",false);
            bark.SetTexture("_BumpMap",LoadOrganicTexture(organic,"bark_normal",true));bark.EnableKeyword("_NORMALMAP");
            bark.SetFloat("_Glossiness",.12f);
            float[,] trees=MushroomSwampProfile.Trees;
            var treePoints=new List<Vector2>();
            for(int i=0;i<trees.GetLength(0);i++)
            {
                float x=trees[i,0],z=trees[i,1];
                // Trees whose spot fails PropClear with a 3.2 radius are skipped, so treePoints
                // counts only planted trees.
                if (!MushroomSwampProfile.PropClear(x,z,3.2f)) continue;
                // Heights cycle every four trees: 7.5, 8.7, 9.9, 11.1.
                float height=7.5f+(i%4)*1.2f;
                var obj=SwampMesh("Pantano_Arvore_"+i,tree,bark,SwampFeet(grounds,x,z)-Vector3.up*0.12f,true);
                obj.transform.rotation=Quaternion.Euler(0,i*137,0);
                // A uniform scale makes the mesh's bounding height equal the chosen height; bounds
                // 5 tall and height 8.7 give a scale of 1.74.
                float scale=height/tree.bounds.size.y;obj.transform.localScale=Vector3.one*scale;
                // Shifts by the rotated, scaled bounds so the mesh's bottom centre, not its pivot,
                // lands on the feet point sunk 0.12 into the ground.
                obj.transform.position+=obj.transform.rotation*new Vector3(-tree.bounds.center.x,-tree.bounds.min.y,-tree.bounds.center.z)*scale;
                treePoints.Add(new Vector2(x,z));
            }
            // One colour per variant drives the cap material, its emission at 30 percent, and the
            // light of bright mushrooms.
            var colors=new[]{new Color(.15f,.68f,.6f),new Color(.54f,.29f,.68f),new Color(.8f,.48f,.17f)};
            Mesh[] caps=new Mesh[3];Material[] palette=new Material[3];
            Material shared=CreateMaterial(new Color(.52f,.57f,.4f),Color.black);shared.DisableKeyword("_EMISSION");
            shared.mainTexture=bark.mainTexture;shared.SetFloat("_Glossiness",.13f);
            // One stem mesh, three cap meshes and their materials are built once and shared by all
            // mushrooms.
            Mesh stem=MushroomMesh(false,0);
            for(int variant=0;variant<3;variant++)
            {
                caps[variant]=MushroomMesh(true,variant);
                palette[variant]=CreateMaterial(colors[variant],colors[variant]*0.3f);
                palette[variant].mainTexture=SwampCapTexture(variant);palette[variant].SetFloat("_Glossiness",.28f);
            }
            int count=0,bright=0;
            foreach(var m in MushroomSwampProfile.Mushrooms())
            {
                float x=m.X,z=m.Z,size=m.Size;
                Vector3 feet=SwampFeet(grounds,x,z)-Vector3.up*0.05f;
                // Variant cycles 0, 1, 2 but shifts by one every six mushrooms. Counts 0 to 5 give
                // 0,1,2,0,1,2; counts 6 to 11 give 1,2,0,1,2,0.
                int variant=(count+count/6)%3;
                var root=new GameObject("Pantano_Cogumelo_"+count);root.transform.SetParent(_roomRoot.transform,true);
                // Scale and yaw go on the root: size in x and z, size*Stretch in height.
                root.transform.position=feet;root.transform.localScale=new Vector3(size,size*m.Stretch,size);root.transform.rotation=Quaternion.Euler(0,m.Yaw,0);
                // Parts are attached with worldPositionStays false and zero local position, so
                // they sit at the feet and inherit the root's scale and yaw. Each part keeps its
                // own MeshCollider.
                foreach(var part in new[]{SwampMesh("Pantano_Chapeu",caps[variant],palette[variant],Vector3.zero,true),SwampMesh("Pantano_Caule",stem,shared,Vector3.zero,true)})
                {part.transform.SetParent(root.transform,false);part.transform.localPosition=Vector3.zero;}
                // Only mushrooms larger than 2 get a light, and only the first three of them. The
                // light sits size units above the feet, in world units.
                if(size>2.0f && bright<3){CreateLight("Pantano_Luz_Cogumelo_"+bright,feet+Vector3.up*size,colors[variant],11f,0.85f);bright++;}
                count++;
            }

            var water=SwampWater();
            CreateSwampPuddle(grounds,-1548,-140,14,10,water,0);
            CreateSwampPuddle(grounds,-1462,-131,17,11,water,1);
            CreateSwampPuddle(grounds,-1510,-176,19,10,water,2);
            CreateSwampPuddle(grounds,-1457,-93,10,8,water,3);

            CreateSwampSpores(grounds);
            var atmosphere=_roomRoot.AddComponent<SwampAtmosphere>();atmosphere.Initialize(_roomRoot,RoomCenter+new Vector3(-1500,0,-130));
            // SwampMesh already turns shadows off; this pass also covers Pantano_ objects made by
            // CreateCube, CreateCylinder and other helpers.
            foreach(var renderer in _roomRoot.GetComponentsInChildren<Renderer>())if(renderer.name.StartsWith("Pantano_",StringComparison.Ordinal))renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            Logger.LogMessage("[Pantano] CENARIO PRONTO:3casas CC0 em palafitas,3passarelas,"+treePoints.Count+"arvores organicas,"+count+"cogumelos/3cores,4pocas rasas;portal dourado/chegada livres;sem NPC/mob novo.");
        }
        /// <summary>
        /// Parents under _roomRoot before setting the world position. Mesh and material are
        /// assigned as shared, and solid objects get a MeshCollider over the same mesh. Puddles
        /// pass false so they can be walked through.
        /// </summary>
        GameObject SwampMesh(string name,Mesh mesh,Material mat,Vector3 position,bool solid)
        {
            var obj=new GameObject(name);obj.transform.SetParent(_roomRoot.transform,true);obj.transform.position=position;
            obj.AddComponent<MeshFilter>().sharedMesh=mesh;var r=obj.AddComponent<MeshRenderer>();r.sharedMaterial=mat;
            r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            if(solid)obj.AddComponent<MeshCollider>().sharedMesh=mesh;return obj;
        }
        Mesh MushroomMesh(bool cap,int variant)
        {
            var mesh=Own(new Mesh{name="Pantano_"+(cap?"Chapeu":"Caule")+variant});
            var vertices=MushroomGeometry.Vertices(cap,variant);var uv=new Vector2[vertices.Length];
            // Assumes the first rings*24 vertices form rings of 24: U steps 1/24 around a ring and
            // V runs 0 to 1 from the first ring to the last. Cap vertex 30 is ring 1, slot 6,
            // giving UV (0.25, 0.125). Any later vertices keep a zero UV.
            int rings=cap?9:6;for(int i=0;i<rings*24;i++)uv[i]=new Vector2((i%24)/24f,(i/24)/(float)(rings-1));
            mesh.vertices=vertices;mesh.uv=uv;mesh.triangles=MushroomGeometry.Triangles(cap);
            mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();return mesh;
        }
        Texture2D SwampCapTexture(int variant)
        {
            var tex=Own(new Texture2D(256,256,TextureFormat.RGB24,true));const int size=256;var pixels=new Color[size*size];
            for(int y=0;y<size;y++)for(int x=0;x<size;x++)
            {
                float u=x/256f,v=y/256f;
                // Base brightness varies from 0.76 to 1.0. The variant offsets the noise sample so
                // each cap texture differs.
                float cap=Mathf.PerlinNoise(u*32f+variant*11,v*19f)*.24f+.76f;
                // Spots start where a second noise passes 0.7 and are full by 0.8. They blend up
                // to 90 percent toward the pale spot colour.
                float spots=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.7f,.8f,Mathf.PerlinNoise(u*22f+variant*7,v*17f)));
                // Rows with v below 0.4 get 36 cosine stripes across U, scaling brightness between
                // 0.46 and 0.90; above that the factor is 1.
                float gill=v<.4f?.68f+.22f*Mathf.Cos(u*Mathf.PI*2f*36f):1f;
                pixels[y*size+x]=Color.Lerp(new Color(.54f,.67f,.59f)*cap*gill,new Color(.91f,.97f,.76f),spots*.9f);
            }
            // Apply(true,true) builds the mipmaps and drops the CPU-side copy, so the pixels can't
            // be read or edited afterwards.
            tex.name="Pantano_Cogumelo_256_"+variant;tex.SetPixels(pixels);tex.Apply(true,true);tex.wrapMode=TextureWrapMode.Repeat;return tex;
        }
        /// <summary>
        /// Each step checks that root is still the current _roomRoot and stops otherwise, so a
        /// destroyed or replaced room is never painted.
        /// </summary>
        IEnumerator PaintSwampAfterBuild(GameObject root)
        {
            // Waits one frame so the sectors built this frame exist.
            yield return null;
            if(root==null||root!=_roomRoot)yield break;
            // Setup failures are logged and end the coroutine with the floor left as built.
            MushroomSwampSurface surface=null;try
            {
                ValidateFendaPaintGround(root);
                surface=new MushroomSwampSurface(SnapshotFendaTexture("Grass/sparse_grass_diff_1k.jpg"),SnapshotFendaTexture("Fenda/brown_mud_diff_1k.jpg"),SnapshotFendaTexture("Grass/sparse_grass_nor_gl_1k.jpg"),SnapshotFendaTexture("Fenda/brown_mud_nor_gl_1k.jpg"));
            }catch(Exception error){Logger.LogWarning("[Pantano] Pintura opcional omitida;chao intacto: "+error);}
            if(surface==null)yield break;
            // Visits columns 9 through CanyonBands inclusive, rows 0 and 1, one sector at a time.
            for(int column=9;column<=CanyonBands;column++)for(int row=0;row<=1;row++)
            {
                // local and band copy the loop counters so the worker lambda keeps this sector's
                // values. Bake runs on the thread pool while frames continue.
                var local=column;var band=row;var task=Task.Run(()=>surface.Bake(local,band));
                // Polls once per frame and abandons the work if the room changes meanwhile.
                while(!task.IsCompleted){yield return null;if(root==null||root!=_roomRoot)yield break;}
                if(root==null||root!=_roomRoot)yield break;bool painted=false;Mesh original=null;Material originalMaterial=null;Transform sector=null;
                try
                {
                    // A missing sector or component throws here and lands in the catch.
                    sector=root.transform.Find("Campo_Oeste_Setor_"+local+"_"+band);
                    original=sector.GetComponent<MeshFilter>().sharedMesh;
                    originalMaterial=sector.GetComponent<MeshRenderer>().sharedMaterial;
                    // GetResult rethrows a Bake exception unwrapped, so bake errors take the same
                    // path as painting errors.
                    PaintFendaSector(root,local,band,task.GetAwaiter().GetResult());
                    IsolateSwampVisual(sector,original,originalMaterial,local,band);
                    painted=true;
                }catch(Exception error)
                {
                    // Rolls back to the captured mesh and material. Only the MeshFilter and
                    // MeshRenderer change, so the sector's collider stays as it was.
                    if(sector!=null && original!=null && originalMaterial!=null)
                    {sector.GetComponent<MeshFilter>().sharedMesh=original;sector.GetComponent<MeshRenderer>().sharedMaterial=originalMaterial;}
                    Logger.LogWarning("[Pantano] Setor visual omitido;fisica preservada: "+error);
                }
                // The first failed sector ends the whole pass; each success waits a frame before
                // the next bake.
                if(!painted)yield break;yield return null;
            }
            Logger.LogMessage("[Pantano] TEXTURAS PRONTAS:4albedos1K/normal512;fora do lote material/UV original;64colisores intocados.");
        }
        /// <summary>
        /// Expects the painted mesh to keep the original's vertex order, since painted UVs are read
        /// by original indices.
        /// </summary>
        void IsolateSwampVisual(Transform sector,Mesh original,Material originalMaterial,int column,int row)
        {
            var filter=sector.GetComponent<MeshFilter>();var renderer=sector.GetComponent<MeshRenderer>();
            var painted=filter.sharedMesh;var mat=renderer.sharedMaterial;
            // Gives the painted material the original detail map, read through the second UV set
            // (_UVSec 1), so both submeshes share the detail layer.
            if(originalMaterial.HasProperty("_DetailAlbedoMap")){mat.SetTexture("_DetailAlbedoMap",originalMaterial.GetTexture("_DetailAlbedoMap"));mat.SetFloat("_UVSec",1);mat.EnableKeyword("_DETAIL_MULX2");}
            var isolatedVertices=new List<Vector3>();var isolatedNormals=new List<Vector3>();
            var isolatedUVs=new List<Vector2>();var isolatedDetailUVs=new List<Vector2>();
            var normalTriangles=new List<int>();var swampTriangles=new List<int>();
            var originalVertices=original.vertices;var originalNormals=original.normals;
            var originalUVs=original.uv;var originalDetailUVs=original.uv2;var paintedUVs=painted.uv;
            var originalTriangles=original.triangles;
            // A triangle goes to the swamp submesh if any corner has Mask above zero at its
            // mesh-local x,z; one masked corner is enough.
            for(int i=0;i+2<originalTriangles.Length;i+=3)
            {
                bool swampTriangle=false;
                for(int corner=0;corner<3;corner++){var p=originalVertices[originalTriangles[i+corner]];swampTriangle|=MushroomSwampProfile.Mask(p.x,p.z)>0f;}
                var target=swampTriangle?swampTriangles:normalTriangles;
                for(int corner=0;corner<3;corner++)
                {
                    // Corners are copied, not shared, so a border vertex can carry painted UVs in
                    // one triangle and original UVs in the next. This yields three vertices per
                    // triangle.
                    int index=originalTriangles[i+corner];target.Add(isolatedVertices.Count);
                    isolatedVertices.Add(originalVertices[index]);isolatedNormals.Add(originalNormals[index]);
                    isolatedUVs.Add(swampTriangle?paintedUVs[index]:originalUVs[index]);isolatedDetailUVs.Add(originalDetailUVs[index]);
                }
            }
            var mesh=Own(new Mesh{name="Pantano_Visual_"+column+"_"+row});
            mesh.SetVertices(isolatedVertices);mesh.SetNormals(isolatedNormals);mesh.SetUVs(0,isolatedUVs);mesh.SetUVs(1,isolatedDetailUVs);
            // Submesh 0 takes the original material and submesh 1 the painted one, matching the
            // sharedMaterials order below.
            mesh.subMeshCount=2;mesh.SetTriangles(normalTriangles,0);mesh.SetTriangles(swampTriangles,1);
            // Normals are copied from the original, so only tangents are recomputed.
            mesh.RecalculateTangents();mesh.RecalculateBounds();
            filter.sharedMesh=mesh;renderer.sharedMaterials=new[]{originalMaterial,mat};
        }
        void CreateSwampHouse(List<Collider> ground,int index,float x,float z,Material wood,Material iron)
        {
            // Deck height is the highest ground in a 3x3 grid at ±6 in x and ±5 in z, covering the
            // 12x10 deck, raised by 0.8.
            float deck=float.MinValue;for(int ex=-1;ex<=1;ex++)for(int ez=-1;ez<=1;ez++)deck=Mathf.Max(deck,SwampFeet(ground,x+ex*6,z+ez*5).y);
            deck+=0.8f;Vector3 center=new Vector3(RoomCenter.x+x,deck,RoomCenter.z+z);
            // The 0.24-thick deck is centred 0.12 below deck, so its top surface is at deck
            // height.
            CreateCube("Pantano_Deck_"+index,center-Vector3.up*0.12f,new Vector3(12,0.24f,10),wood,true);
            foreach(float px in new[]{-5.2f,5.2f})foreach(float pz in new[]{-4.2f,4.2f})
            {Vector3 foot=SwampFeet(ground,x+px,z+pz);float height=deck-foot.y+0.2f;CreateCylinder("Pantano_Palafita_"+index,foot+Vector3.up*(height*0.5f-0.2f),new Vector3(.35f,height*.5f,.35f),wood,true);}
            var model=Array.Find(_centralModels.models,value=>value.name=="timber");
            var house=new GameObject("Pantano_Casa_"+index);house.transform.SetParent(_roomRoot.transform,true);
            house.transform.position=center;house.transform.localScale=Vector3.one*1.3f;
            foreach(var part in model.parts)
            {var obj=SwampMesh("Pantano_Modelo_"+index+"_"+part.mesh,_centralHouseMeshes[part.mesh],_centralHouseMaterials[part.mesh],Vector3.zero,true);obj.transform.SetParent(house.transform,false);obj.transform.localPosition=Vector3.zero;}
            // Box collider spans 88 percent of width and depth and the lower 60 percent of height
            // in local space, so it also scales by 1.3.
            var col=house.AddComponent<BoxCollider>();col.center=new Vector3(0,model.height*.3f,0);col.size=new Vector3(model.width*.88f,model.height*.6f,model.depth*.88f);
            // The ramp runs from ground 15 units south of the centre to the deck's south edge, 5
            // units from centre.
            Vector3 rampFoot=SwampFeet(ground,x,z-15)+Vector3.up*0.015f;Vector3 threshold=center+Vector3.back*5f;
            CreateSwampRamp(rampFoot,threshold,2.4f,wood,"Pantano_Rampa_Casa_"+index);
            foreach(int side in new[]{-1,1}){Vector3 p=center+new Vector3(side*5.3f,0,-4.2f);CreateCylinder("Pantano_Corrimao_Poste",p+Vector3.up*.5f,new Vector3(.12f,.5f,.12f),wood,true);CreateCube("Pantano_Corrimao",center+new Vector3(side*5.3f,.85f,0),new Vector3(.12f,.12f,8),wood,true);}
            Vector3 lamp=center+new Vector3(-4.6f,1.45f,-3.7f);CreateCylinder("Pantano_Lanterna",lamp,new Vector3(.28f,.30f,.28f),iron,true);CreateLight("Pantano_Luz_Casa_"+index,lamp+Vector3.up*.35f,new Color(1,.7f,.34f),14f,1.1f);
        }
        void CreateSwampBoardwalk(List<Collider> ground,float ax,float az,float bx,float bz,Material wood)
        {
            // Height is dropped from d so distance is horizontal. side is a 1.5 half-width
            // perpendicular to the walk, giving a strip 3 wide.
            Vector3 a=SwampFeet(ground,ax,az),b=SwampFeet(ground,bx,bz);Vector3 d=b-a;d.y=0;float distance=d.magnitude;
            d.Normalize();Vector3 side=Vector3.Cross(d,Vector3.up)*1.5f;
            // About one segment per 2 units, rounded up. The -124 to -94 walk is 30 long and gets
            // 15 segments.
            int segs=Mathf.CeilToInt(distance/2f);var vertices=new List<Vector3>();var triangles=new List<int>();var uvs=new List<Vector2>();
            for(int i=0;i<=segs;i++)
            {
                Vector3 p=Vector3.Lerp(a,b,i/(float)segs);
                // Samples ground under both edges, converted back to RoomCenter offsets, and keeps
                // the higher so neither edge sinks into a slope.
                float slope=Mathf.Max(SwampFeet(ground,p.x-RoomCenter.x-side.x,p.z-RoomCenter.z-side.z).y,SwampFeet(ground,p.x-RoomCenter.x+side.x,p.z-RoomCenter.z+side.z).y);
                // The lift reaches 0.3 at 4 units from either end. At 2 units in, bend is 0.5 and
                // the lift is 0.15, so the ends stay low.
                float bend=Mathf.Min(1,Mathf.Min(i/(float)segs*distance,(1-i/(float)segs)*distance)/4f);p.y=slope+0.015f+bend*0.3f;
                vertices.Add(p-side);vertices.Add(p+side);uvs.Add(new Vector2(0,i*0.6f));uvs.Add(new Vector2(1,i*.6f));
                if(i>0){int v=i*2;triangles.AddRange(new[]{v-2,v-1,v,v-1,v+1,v});}
            }
            // Vertices become RoomCenter-relative and the object sits at RoomCenter, which
            // restores their world positions.
            for(int i=0;i<vertices.Count;i++)vertices[i]-=RoomCenter;
            var mesh=Own(new Mesh{name="Pantano_Passarela_Mesh"});mesh.SetVertices(vertices);mesh.SetUVs(0,uvs);mesh.SetTriangles(triangles,0);
            mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();SwampMesh("Pantano_Passarela",mesh,wood,RoomCenter,true);
        }
        void CreateSwampRamp(Vector3 a,Vector3 b,float width,Material mat,string name)
        {
            Vector3 d=b-a;d.y=0;d.Normalize();Vector3 side=Vector3.Cross(d,Vector3.up)*width*.5f;
            // The top quad is at the given points and the bottom quad 0.16 lower, forming a thin
            // slab.
            Vector3[] v={a-side,a+side,b-side,b+side,a-side-Vector3.up*.16f,a+side-Vector3.up*.16f,b-side-Vector3.up*.16f,b+side-Vector3.up*.16f};
            for(int i=0;i<v.Length;i++)v[i]-=RoomCenter;
            // Twelve triangles cover the top, bottom and four sides, and the top UVs repeat the
            // texture three times along the length. Corners are shared between faces, so
            // recalculated normals are averaged at the edges.
            var mesh=Own(new Mesh{name=name});mesh.vertices=v;mesh.triangles=new[]{0,1,2,1,3,2,4,6,5,5,6,7,0,2,4,2,6,4,1,5,3,3,5,7,0,4,1,1,4,5,2,3,6,3,7,6};mesh.uv=new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(0,3),new Vector2(1,3),Vector2.zero,Vector2.right,Vector2.up,Vector2.one};mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();SwampMesh(name,mesh,mat,RoomCenter,true);
        }
        Material SwampWater()
        {
            // Blend factors 5 and 10 are SrcAlpha and OneMinusSrcAlpha, and depth writes are off.
            // Queue 3000 draws the water after opaque geometry, so the 0.65-alpha colour lets the
            // floor show through.
            var mat=CreateMaterial(new Color(.08f,.27f,.25f,.65f),Color.black);mat.DisableKeyword("_EMISSION");mat.SetFloat("_Mode",3);mat.SetInt("_SrcBlend",5);mat.SetInt("_DstBlend",10);mat.SetInt("_ZWrite",0);mat.DisableKeyword("_ALPHATEST_ON");mat.EnableKeyword("_ALPHABLEND_ON");mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");mat.renderQueue=3000;
            mat.SetFloat("_Glossiness",0.8f);mat.SetFloat("_Metallic",0.12f);mat.SetTexture("_BumpMap",LoadTextureAsset("Fenda/brown_mud_nor_gl_1k.jpg",true,false));mat.SetFloat("_BumpScale",0.12f);mat.EnableKeyword("_NORMALMAP");return mat;
        }
        void CreateSwampPuddle(List<Collider> grounds,float x,float z,float rx,float rz,Material water,int seed)
        {
            // Vertex 0 is the centre, followed by 12 rings of MeadowRings vertices each.
            var vertices=new Vector3[1+12*MeadowRings];var uv=new Vector2[vertices.Length];
            // UVs are RoomCenter offsets divided by 5, so the normal map tiles every 5 units
            // whatever the puddle size.
            vertices[0]=SwampFeet(grounds,x,z)+Vector3.up*0.07f;uv[0]=new Vector2(x,z)/5f;
            var triangles=new List<int>();
            for(int ring=1;ring<=12;ring++)for(int side=0;side<MeadowRings;side++)
            {
                // wobble bends the outline by up to about 17 percent using 3- and 7-lobe waves.
                // The seed shifts their phase so each puddle differs.
                float angle=side*Mathf.PI*2f/MeadowRings;float wobble=1+0.11f*Mathf.Sin(angle*3+seed)+0.06f*Mathf.Cos(angle*7-seed);
                float px=x+Mathf.Cos(angle)*rx*ring/12f*wobble;float pz=z+Mathf.Sin(angle)*rz*ring/12f*wobble;
                // The sixth power keeps inner rings near 0.077 (ring 6 gives about 0.076) and
                // drops to 0.007 at ring 12, so the edge meets the ground.
                int point=1+(ring-1)*MeadowRings+side;float depth=(0.07f*(1-Mathf.Pow(ring/12f,6f))+0.007f);
                vertices[point]=SwampFeet(grounds,px,pz)+Vector3.up*depth;uv[point]=new Vector2(px,pz)/5f;
                // Wraps to slot 0 after the last slot, closing each ring.
                int nextSide=1+(ring-1)*MeadowRings+(side+1)%MeadowRings;
                // Ring 1 fans from the centre; later rings join the ring inside with two triangles
                // per slot.
                if(ring==1)triangles.AddRange(new[]{0,nextSide,point});
                else{int p=point-MeadowRings;int q=nextSide-MeadowRings;triangles.AddRange(new[]{p,q,point,point,q,nextSide});}
            }
            for(int i=0;i<vertices.Length;i++)vertices[i]-=RoomCenter;
            var mesh=Own(new Mesh{name="Pantano_Poca_Mesh_"+seed});mesh.vertices=vertices;mesh.uv=uv;mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();
            SwampMesh("Pantano_Poca_"+seed,mesh,water,RoomCenter,false);
        }
    }
}
