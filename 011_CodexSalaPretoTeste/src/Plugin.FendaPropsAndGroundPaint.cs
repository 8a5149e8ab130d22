/*
 * Builds the props and ground finish for the VilaFenda area under `_roomRoot`. `CreateFendaNature`
 * loads bark, tree and log models from the plugin's Assets/OrganicWinter folder, places them with
 * `FendaImportedProp`, and adds generated low vegetation and field stones. `CreateFendaProps` adds
 * supply groups, a cart with procedural torus wheels, a tent and four lit lanterns.
 * `PaintFendaAfterBuild` is a coroutine that waits until a living local player is inside the
 * approach box. It then bakes each west-field sector's albedo, and normals when available, on a
 * worker task and swaps in a cloned visual mesh and material on the main thread, never touching
 * the colliders.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CodexSalaPretoTeste
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private void CreateFendaNature(Material stone)
        {
            // Every organic asset below is resolved relative to the plugin's own install
            // directory, so the folder must ship beside the plugin file.
            string root = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets", "OrganicWinter");
            Material bark = CreateMaterial(new Color(.76f, .72f, .64f), Color.black);
            bark.DisableKeyword("_EMISSION");
            bark.mainTexture = LoadOrganicTexture(root, "bark_diffuse", false);
            // Normal mapping is only set up when the shader exposes `_BumpMap`; otherwise the bark
            // stays diffuse only.
            if (bark.HasProperty("_BumpMap"))
            {
                bark.SetTexture("_BumpMap", LoadOrganicTexture(root, "bark_normal", true));
                bark.SetFloat("_BumpScale", .6f);
                bark.EnableKeyword("_NORMALMAP");
            }
            Mesh tree = LoadCottageObj(Path.Combine(root, "gnarled_tree.obj"), false);
            // Tangents are recomputed on the loaded meshes so the bark normal map has a tangent
            // basis to shade with.
            tree.RecalculateTangents();
            Mesh log = LoadCottageObj(Path.Combine(root, "fallen_tree.obj"), false);
            log.RecalculateTangents();
            for (int index = 0; index < FendaTreeLots.Length; index++)
            {
                Vector4 lot = FendaTreeLots[index];
                // Each lot packs x, z, target height and yaw into one `Vector4`; trees pass
                // `upright` true so the height, not the longest side, is scaled to `lot.z`.
                FendaImportedProp("VilaFenda_Arvore_" + index, tree, lot.x, lot.y, lot.z, lot.w, bark, true);
            }
            FendaImportedProp("VilaFenda_Tronco_Caido_0", log, -37f, -6f, 3.9f, 63f, bark, false);
            FendaImportedProp("VilaFenda_Tronco_Caido_1", log, 33f, 2f, 3.5f, -31f, bark, false);

            // The needle material is cloned from bark, so it inherits the bark texture and normal
            // setup and only its tint changes.
            Material needleGround = Own(new Material(bark));
            needleGround.color = new Color(.28f, .51f, .23f);
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> indices = new List<int>();
            // A fixed seed makes the blade layout identical on every build: 7 patches times 18
            // blades gives 126 blades, 378 vertices and 252 triangles.
            System.Random random = new System.Random(38400);
            Vector2[] patches = { new Vector2(-26f,-12f), new Vector2(25f,-5f), new Vector2(-28f,18f), new Vector2(27f,23f),
                                  new Vector2(-7f,35f), new Vector2(-36f,26f), new Vector2(34f,44f) };
            foreach (Vector2 patch in patches)
            {
                for (int index = 0; index < 18; index++)
                {
                    // Offsets are uniform in plus or minus 1.75 around the patch centre, for
                    // example a draw of 0.9 gives 0.4 times 3.5, which is 1.4.
                    float x = patch.x + ((float)random.NextDouble()-.5f)*3.5f;
                    float z = patch.y + ((float)random.NextDouble()-.5f)*3.5f;
                    // Vertices are stored relative to RoomCenter+FendaLocal because the mesh
                    // object is placed at that origin, and the 0.035 lift keeps the blade base
                    // above the ground surface.
                    Vector3 root0 = FendaPoint(x,z)-(RoomCenter+FendaLocal)+Vector3.up*.035f;
                    float angle = (float)random.NextDouble()*(float)Math.PI*2f;
                    Vector3 side = new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle))*.12f;
                    // Blade height ranges from 0.2 to 0.58, and the tip leans 0.168 sideways along
                    // the random direction.
                    Vector3 tip = root0 + Vector3.up*(.2f+(float)random.NextDouble()*.38f) + side*1.4f;
                    int index0 = vertices.Count;
                    vertices.Add(root0-side); vertices.Add(root0+side); vertices.Add(tip);
                    uvs.Add(Vector2.zero);uvs.Add(Vector2.right);uvs.Add(new Vector2(.5f,1f));
                    indices.Add(index0);indices.Add(index0+1);indices.Add(index0+2);
                    // The same triangle is added in both windings, so each single-sided blade
                    // renders from either side.
                    indices.Add(index0+2);indices.Add(index0+1);indices.Add(index0);
                }
            }
            FendaMesh("VilaFenda_Vegetacao_Baixa", RoomCenter+FendaLocal, vertices, uvs, indices, needleGround, false);
            for (int index = 0; index < 7; index++)
            {
                // Stones run along x from -43 to 35 in steps of 13 and alternate between z 47 and
                // 49; the first parameter cycles 0.65, 0.89 and 1.13, the second alternates 0.65
                // and 1.03, and each stone gets its own seed from 38450.
                CreateJaggedIceMass("VilaFenda_Pedra_Campo_" + index, FendaPoint(-43 + index*13, 47+index%2*2)-Vector3.up*.12f,
                                    .65f + (index%3)*.24f, .65f + (index%2)*.38f, stone, 38450+index, true);
            }
        }

        private void FendaImportedProp(string name, Mesh mesh, float x, float z, float size,
                                       float yaw, Material material, bool upright)
        {
            Bounds bounds = mesh.bounds;
            // Upright props are sized by height alone; lying props use their largest dimension.
            // For example, a 7.8-tall tree with size 3.9 gives a scale of 0.5.
            float longest = upright ? bounds.size.y :
                            Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // This guards against dividing by a near-zero extent, which would produce an infinite
            // or huge scale.
            if (longest < .001f) throw new InvalidDataException("Objeto sem dimensoes: " + name);
            float scale = size/longest;
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            float lowest = float.MaxValue;
            // Samples the ground at the 3x3 grid of footprint corners, edge midpoints and centre,
            // rotated by yaw and scaled, so the prop is seated at the lowest of those heights and
            // does not float on slopes.
            for (int sideX=-1;sideX<=1;sideX++) for (int sideZ=-1;sideZ<=1;sideZ++) {
                Vector3 local = rotation*new Vector3(sideX*bounds.extents.x*scale,0f,
                                                     sideZ*bounds.extents.z*scale);
                lowest = Mathf.Min(lowest, FendaPoint(x+local.x,z+local.z).y);
            }
            Vector3 root = FendaPoint(x, z);
            // The extra 0.12 sinks the base slightly below the lowest sample to hide gaps at the
            // footprint edges.
            root.y = lowest-.12f;
            // The rotated and scaled offset moves the mesh's bounds bottom-centre onto the root,
            // since the model's pivot may not sit at its base.
            root += rotation * new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z) * scale;
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(_roomRoot.transform, true);
            holder.transform.SetPositionAndRotation(root, rotation);
            holder.transform.localScale = Vector3.one * scale;
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterial = material;
            // The collider shares the render mesh, so the prop is solid with exactly its visible
            // shape.
            holder.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        private void CreateFendaProps(Material stone, Material wood, Material iron)
        {
            MeshFilter crate = FindNativeMesh("crate","woodbox","wood_box");
            MeshFilter barrel = FindNativeMesh("barrel","cask");
            Vector2[] lots = { new Vector2(-25f,-20f), new Vector2(26f,21f), new Vector2(-6f,39f) };
            // Three lots each get a 2x2 grid with 1.5 spacing; index 3 is the barrel, index 0 is
            // scaled 1.25, and the others 0.9.
            for (int lot=0;lot<lots.Length;lot++) for (int index=0;index<4;index++) {
                Vector2 at = lots[lot]+new Vector2((index%2)*1.5f,(index/2)*1.5f);
                // The child count is read before the call so the newly created supply object can
                // be found at that index and renamed; this relies on `CreateSupplyProp` appending
                // exactly one child to `_roomRoot` at the end.
                int group = _roomRoot.transform.childCount;
                CreateSupplyProp(index==3?barrel:crate, FendaPoint(at.x,at.y)+Vector3.up*.025f,
                                 index==0?1.25f:.9f, 17+lot*33+index*12, index==3, wood, iron, null);
                _roomRoot.transform.GetChild(group).name="VilaFenda_Suprimento_"+lot+"_"+index;
            }
            CreateFendaCart(wood,iron);

            Vector3 tent = FendaPoint(-9f,23f);
            // Side takes -1 then 1, giving two posts 3 apart and two beams tilted in opposite
            // directions about z by `CanyonBands` degrees.
            for (int side=-1;side<=1;side+=2) {
                CreateCylinder("VilaFenda_Barraca_Poste_"+side,tent+new Vector3(side*1.5f,1.2f,0f),new Vector3(.16f,1.2f,.16f),wood,true);
                CreateCube("VilaFenda_Barraca_Viga_"+side,tent+new Vector3(side*.78f,2.4f,0f),new Vector3(1.7f,.13f,1.9f),wood,true).transform.rotation=Quaternion.Euler(0f,0f,-side*CanyonBands);
            }
            for (int leg=-1;leg<=1;leg+=2) CreateCube("VilaFenda_Barraca_Mesa_Pe_"+leg,tent+new Vector3(leg*1.1f,.45f,0f),new Vector3(.16f,.9f,.7f),wood,true);
            CreateCube("VilaFenda_Barraca_Mesa_Tampo",tent+Vector3.up*.92f,new Vector3(2.7f,.14f,.9f),wood,true);
            Material glow = CreateMaterial(new Color(.73f,.44f,.16f),new Color(1f,.54f,.15f));
            // Four lanterns, each a post, iron base, glowing sphere, iron cap and a warm point
            // light at 2.8 above the ground point.
            Vector2[] lanterns = { new Vector2(-10f,-5f), new Vector2(10f,-5f), new Vector2(-18f,20f), new Vector2(18f,20f) };
            for (int index=0;index<lanterns.Length;index++) {
                Vector3 base0 = FendaPoint(lanterns[index].x,lanterns[index].y);
                CreateCylinder("VilaFenda_Lanterna_Poste_"+index,base0+Vector3.up*1.4f,new Vector3(.13f,1.4f,.13f),wood,true);
                CreateCylinder("VilaFenda_Lanterna_Base_"+index,base0+Vector3.up*2.58f,new Vector3(.55f,.04f,.55f),iron,false);
                CreateSphere("VilaFenda_Lanterna_Vidro_"+index,base0+Vector3.up*2.78f,new Vector3(.27f,.38f,.27f),glow,false);
                CreateCylinder("VilaFenda_Lanterna_Tampa_"+index,base0+Vector3.up*3.02f,new Vector3(.6f,.05f,.6f),iron,false);
                CreateLight("VilaFenda_Luz_Quente_"+index,base0+Vector3.up*2.8f,
                            new Color(1f,.65f,.30f),8f,.65f);
            }
        }

        private void CreateFendaCart(Material wood, Material iron)
        {
            Vector3 center = FendaPoint(MechanicalArenaGateAngle,-29f);
            GameObject cart = new GameObject("VilaFenda_Carroca_Abandonada");
            // The cart root is parented first, and parts are then created at world positions
            // around `center` and reparented with world position kept.
            cart.transform.SetParent(_roomRoot.transform,true);
            cart.transform.position=center;
            for (int plank=0;plank<6;plank++) FendaCartPart(cart,CreateCube("VilaFenda_Carroca_Tabua_"+plank,
                center+new Vector3(-.8f+plank*.32f,.75f,0f),new Vector3(.30f,.13f,3f),wood,true));
            for (int side=-1;side<=1;side+=2) {
                // The three side rails per side are stacked 0.19 apart from 0.95 up, at x of -1
                // and 1.
                for (int rail=0;rail<3;rail++) FendaCartPart(cart,CreateCube("VilaFenda_Carroca_Lateral",center+new Vector3(side,.95f+rail*.19f,0f),new Vector3(.12f,.17f,3f),wood,true));
                FendaCartPart(cart,CreateCube("VilaFenda_Carroca_Braco",center+new Vector3(side*.62f,.63f,-2.1f),new Vector3(.12f,.12f,2.1f),wood,true));
                // Two sides times two wheel positions gives four wheels at x of plus or minus 1.15
                // and z of plus or minus 0.96.
                for (int wheel=-1;wheel<=1;wheel+=2) {
                    Vector3 hub=center+new Vector3(side*1.15f,.62f,wheel*.96f);
                    GameObject rim=CreateFendaWheel(hub,iron);
                    FendaCartPart(cart,rim);
                    // Each spoke bar passes through the hub, so four bars at 0, 45, 90 and 135
                    // degrees about x show eight spokes in the wheel plane.
                    for (int spoke=0;spoke<4;spoke++){
                        GameObject raio=CreateCube("VilaFenda_Carroca_Raio_Roda",hub,
                                                   new Vector3(.08f,1.13f,.09f),wood,false);
                        raio.transform.rotation=Quaternion.Euler(spoke*45f,0f,0f);
                        FendaCartPart(cart,raio);
                    }
                }
            }
            // Rotating the root last turns every already-parented part together about the cart
            // centre; parts added after this line would not share the rotation.
            cart.transform.rotation=Quaternion.Euler(0f,-24f,-3f);
        }

        private static void FendaCartPart(GameObject cart, GameObject part)
        {
            // World position is kept so each part stays where it was built when it moves under the
            // cart.
            part.transform.SetParent(cart.transform,true);
        }

        private GameObject CreateFendaWheel(Vector3 center, Material iron)
        {
            List<Vector3> vertices = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>();
            // A 20 by 6 torus gives 120 vertices and 240 triangles.
            List<int> indices = new List<int>(); const int ring=20, tube=6;
            for (int i=0;i<ring;i++) for(int j=0;j<tube;j++){
                float a=i*(float)Math.PI*2f/ring,t=j*(float)Math.PI*2f/tube;
                float r=.53f+Mathf.Cos(t)*.07f;
                // The wheel lies in the local y-z plane with its axle along x; the ring radius is
                // 0.53, the tube spans 0.07 radially, and its thickness is 0.08 along x.
                vertices.Add(new Vector3(Mathf.Sin(t)*.08f,Mathf.Cos(a)*r,Mathf.Sin(a)*r));
                uvs.Add(new Vector2(i/(float)ring,j/(float)tube));
            }
            for(int i=0;i<ring;i++)for(int j=0;j<tube;j++){
                // The modulo wraps both the last ring and the last tube segment back to index 0,
                // closing the seams without duplicate vertices.
                int a=i*tube+j,b=((i+1)%ring)*tube+j,c=((i+1)%ring)*tube+(j+1)%tube,d=i*tube+(j+1)%tube;
                indices.Add(a);indices.Add(b);indices.Add(c);indices.Add(a);indices.Add(c);indices.Add(d);
            }
            return FendaMesh("VilaFenda_Carroca_Roda",center,vertices,uvs,indices,iron,true);
        }

        private IEnumerator PaintFendaAfterBuild(GameObject root)
        {
            // Waits one frame before the first check, then stops if the room was rebuilt and
            // `root` is no longer the current `_roomRoot`.
            yield return null;
            if (root==null || root!=_roomRoot) yield break;
            // One `WaitForSeconds` instance is reused for every once-per-second approach poll.
            WaitForSeconds approachCheck = new WaitForSeconds(1f);
            while (!LocalPlayerApproachingFenda())
            {
                if (root==null || root!=_roomRoot) yield break;
                yield return approachCheck;
            }
            byte[] sourceColor = null;
            FendaSurfaceTextures surfaces = null;
            int sourceWidth = 0, sourceHeight = 0;
            try
            {
                // Validation failure, a missing grass texture or a bad pixel count all leave
                // `sourceColor` null, so the coroutine ends with the ground unchanged.
                ValidateFendaPaintGround(root);
                Texture2D grassTexture=LoadTextureAsset("Grass/sparse_grass_diff_1k.jpg",false,
                                                        false);
                if (grassTexture==null) throw new InvalidOperationException("Grass albedo unavailable");
                sourceWidth=grassTexture.width;sourceHeight=grassTexture.height;
                Color32[] colors=grassTexture.GetPixels32();
                if (colors.Length!=sourceWidth*sourceHeight) throw new InvalidOperationException("Grass pixels invalid");
                // Pixels are packed as tight RGB triples with alpha dropped, the same layout
                // `SnapshotFendaTexture` produces.
                sourceColor=new byte[colors.Length*3];
                for(int i=0;i<colors.Length;i++){sourceColor[i*3]=colors[i].r;sourceColor[i*3+1]=colors[i].g;sourceColor[i*3+2]=colors[i].b;}
            }
            catch (Exception exception)
            {
                Logger.LogWarning("[FendaPiso] Cor ignorada; mapa completo preservado: "+exception);
            }
            if (sourceColor == null) yield break;
            try
            {
                FendaTextureSample[] albedos=new FendaTextureSample[4];
                FendaTextureSample[] normals=new FendaTextureSample[4];
                string[] fenda={"sparse_grass","brown_mud","mud_cracked_dry_03","rocky_terrain"};
                for(int i=0;i<4;i++){
                    string folder=i==0?"Grass/":"Fenda/";
                    // Slot 0 reuses the grass bytes already read instead of loading the texture
                    // again; slots 1 to 3 come from the Fenda folder. Any missing file throws and
                    // leaves `surfaces` null.
                    albedos[i]=i==0?new FendaTextureSample(sourceColor,sourceWidth,sourceHeight):
                                   SnapshotFendaTexture(folder+fenda[i]+"_diff_1k.jpg");
                    normals[i]=SnapshotFendaTexture(folder+fenda[i]+"_nor_gl_1k.jpg");
                }
                // `surfaces` being null selects the simpler `FendaGroundPaint.Bake` color-only
                // path for every sector below.
                surfaces = new FendaSurfaceTextures(albedos,normals,_villageLayout==null?null:new SettlementSurfaceStyle(_villageLayout));
                Logger.LogMessage("[FendaPiso] Fontes1K:grama/terra/argila rachada/rocha;albedo1K e normal512;cores aprovadas mantidas.");
            }
            catch (Exception textureException)
            {
                Logger.LogWarning("[FendaPiso] Texturas detalhadas indisponiveis;usando pintura colorida anterior: "+textureException);
            }
            Stopwatch timer=Stopwatch.StartNew(); int painted=0;
            for (int column = 0; column < WestFieldColumns; column++)
            for (int row = 0; row < WestFieldRows; row++)
            {
                if (root==null || root!=_roomRoot) yield break;
                // Sectors not selected by `PaintsChunk` are skipped without waiting or yielding.
                if (!FendaGroundPaint.PaintsChunk(column,row)) continue;
                while (!LocalPlayerApproachingFenda())
                {
                    if (root==null || root!=_roomRoot) yield break;
                    yield return approachCheck;
                }
                // Loop variables are copied to locals before the lambda captures them for the
                // worker thread.
                int bakeColumn=column,bakeRow=row;
                // The bake runs off the main thread and only reads byte arrays. Unity objects are
                // touched later, in `PaintFendaSector`, on the main thread.
                Task<FendaSurfaceBake> bakeTask=Task.Run(()=>surfaces==null?new FendaSurfaceBake(FendaGroundPaint.Bake(sourceColor,sourceWidth,sourceHeight,bakeColumn,bakeRow),null):surfaces.Bake(bakeColumn,bakeRow));
                // Polls the task once per frame and abandons it, leaving it running, if the room
                // changes.
                while(!bakeTask.IsCompleted){yield return null;if(root==null||root!=_roomRoot)yield break;}
                if(root==null||root!=_roomRoot)yield break;
                // Presence is rechecked after the bake, so the texture upload only happens while a
                // player is still near.
                while (!LocalPlayerApproachingFenda())
                {
                    if (root==null || root!=_roomRoot) yield break;
                    yield return approachCheck;
                }
                bool sectorDone=false;
                // `GetResult` rethrows a bake exception directly, so a failed bake falls into the
                // same warning and stop path as a failed upload.
                try{PaintFendaSector(root,column,row,bakeTask.GetAwaiter().GetResult());sectorDone=true;painted++;}
                catch(Exception e){Logger.LogWarning("[FendaPiso] Cor interrompida em "+column+"_"+row+"; setor original e TODOS os colisores preservados: "+e);}
                // Um frame entre sectores evita spike em cadeia; texturas sao cedidas
                // sem destruir as meshes/chao originais.
                if(!sectorDone)yield break;
                yield return null;
            }
            Logger.LogMessage("[FendaPiso] PRONTO: " + painted + "/32 albedos1K;normal512 quando disponivel; SetPixels32+Apply; meshes visuais clonados,64 colisores intactos; " + timer.ElapsedMilliseconds + "ms total.");
        }

        private static bool LocalPlayerApproachingFenda()
        {
            foreach(Character player in PocketState.LocalPlayers){
                if(player==null||!player.Alive)continue;
                Vector3 offset=player.transform.position-RoomCenter;
                // The approach region is a box relative to RoomCenter: more than 35 below is
                // excluded, x must be below -160, and z must lie between -300 and 240.
                if(offset.y>-35f&&offset.x<-160f&&
                   offset.z>-300f&&offset.z<240f)return true;
            }
            return false;
        }

        private static void ValidateFendaPaintGround(GameObject root)
        {
            // Both components must already be on the room root before any sector is painted.
            if (root.GetComponent<PocketSafety>()==null ||
                root.GetComponent<PocketVisibility>()==null)
                throw new InvalidOperationException("Ground safety/visibility not initialized");
            // Every sector, not only those that `PaintsChunk` selects, must have an enabled
            // `MeshCollider` with a mesh, otherwise nothing is painted.
            for(int column=0;column<WestFieldColumns;column++)
            for(int row=0;row<WestFieldRows;row++){
                Transform sector=root.transform.Find("Campo_Oeste_Setor_"+column+"_"+row);
                if(sector==null)throw new InvalidOperationException("Missing field sector");
                MeshCollider collider=sector.GetComponent<MeshCollider>();
                if(collider==null||collider.sharedMesh==null||!collider.enabled)
                    throw new InvalidOperationException("Missing solid field collider");
            }
        }

        private FendaTextureSample SnapshotFendaTexture(string path)
        {
            Texture2D texture=LoadTextureAsset(path,false,false);
            if(texture==null)throw new InvalidOperationException("Missing surface texture:"+path);
            // Returns three bytes per pixel in `GetPixels32` order, with alpha discarded, together
            // with the source size.
            Color32[] colors=texture.GetPixels32();byte[] bytes=new byte[colors.Length*3];
            for(int i=0;i<colors.Length;i++){bytes[i*3]=colors[i].r;bytes[i*3+1]=colors[i].g;bytes[i*3+2]=colors[i].b;}
            return new FendaTextureSample(bytes,texture.width,texture.height);
        }

        private void PaintFendaSector(GameObject root,int column,int row,FendaSurfaceBake bake)
        {
            Component sector=root.transform.Find("Campo_Oeste_Setor_"+column+"_"+row);
            MeshFilter filter=sector.GetComponent<MeshFilter>();
            MeshRenderer renderer=sector.GetComponent<MeshRenderer>();
            // Both the original mesh and material are required, because the material is cloned
            // from it and the mesh is copied.
            if(filter==null||renderer==null||filter.sharedMesh==null||renderer.sharedMaterial==null)
                throw new InvalidOperationException("Field visual unavailable");
            Mesh sharedMesh=filter.sharedMesh;Material sourceMaterial=renderer.sharedMaterial;
            // The size is fixed at 1024, so `bake.Albedo` must hold at least 1024 times 1024 times
            // 3 bytes.
            byte[] albedo=bake.Albedo;int size=1024;
            Color32[] colors=new Color32[size*size];
            for (int index=0;index<colors.Length;index++) colors[index]=new Color32(albedo[index*3],albedo[index*3+1],albedo[index*3+2],255);
            Texture2D texture=Own(new Texture2D(size,size,TextureFormat.RGB24,true));
            texture.name="Fenda_Albedo_"+column+"_"+row;
            texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Trilinear;texture.anisoLevel=4;
            texture.SetPixels32(colors);
            // The centre texel is read back before `Apply`, while the texture is still readable,
            // to confirm the RGB24 upload kept the colors within 0.01.
            Color storedMiddle=texture.GetPixel(size/2,size/2);
            Color intendedMiddle=colors[(size/2)*size+size/2];
            if(Mathf.Abs(storedMiddle.r-intendedMiddle.r)>.01f||Mathf.Abs(storedMiddle.g-intendedMiddle.g)>.01f||
               Mathf.Abs(storedMiddle.b-intendedMiddle.b)>.01f)
                throw new InvalidOperationException("Base-level color upload did not match");
            // `Apply(true, true)` builds the mipmaps and then makes the texture no longer
            // readable, freeing its CPU copy.
            texture.Apply(true,true);
            Material fendaMat=Own(new Material(sourceMaterial));
            if(!fendaMat.HasProperty("_MainTex"))throw new InvalidOperationException("Shader lacks MainTex");
            fendaMat.name=texture.name;
            // A white tint makes the baked albedo show unmodified, and the detail and bump maps
            // inherited from the source material are cleared below.
            fendaMat.color=Color.white;
            fendaMat.mainTexture=texture;fendaMat.mainTextureScale=Vector2.one;fendaMat.mainTextureOffset=Vector2.zero;
            fendaMat.DisableKeyword("_DETAIL_MULX2");fendaMat.DisableKeyword("_NORMALMAP");
            if(fendaMat.HasProperty("_DetailAlbedoMap"))fendaMat.SetTexture("_DetailAlbedoMap",null);
            if(fendaMat.HasProperty("_BumpMap"))fendaMat.SetTexture("_BumpMap",null);
            if(bake.Normals!=null&&fendaMat.HasProperty("_BumpMap")){int normalSize=512;Color32[] normals=new Color32[normalSize*normalSize];
                // Each normal texel uses two bytes: the first goes to alpha and the second to
                // green, with red and blue set to 255.
                for(int index=0;index<normals.Length;index++){normals[index]=new Color32(255,bake.Normals[index*2+1],255,bake.Normals[index*2]);}
                // The final `true` creates the normal map as linear data, so no sRGB conversion is
                // applied to the vectors.
                Texture2D normalMap=Own(new Texture2D(normalSize,normalSize,TextureFormat.RGBA32,true,true));normalMap.name=texture.name+"_Normal";
                normalMap.wrapMode=TextureWrapMode.Clamp;normalMap.filterMode=FilterMode.Trilinear;normalMap.anisoLevel=4;normalMap.SetPixels32(normals);normalMap.Apply(true,true);
                fendaMat.SetTexture("_BumpMap",normalMap);fendaMat.SetFloat("_BumpScale",.55f);fendaMat.EnableKeyword("_NORMALMAP");
            }
            // A copy of the mesh gets the new UVs, so the original mesh stays unchanged for the
            // collider.
            Mesh visual=Own(UnityEngine.Object.Instantiate(sharedMesh));visual.name="Fenda_Visual_"+column+"_"+row;
            Vector3[] vertices=visual.vertices;Vector2[] uv=new Vector2[vertices.Length];
            // Example for column 0 and row 0: both centres are -250, so a vertex at x -250 and z
            // -250 maps both TexelUv inputs to 0; u grows as x decreases.
            float centerX=-250f-column*WestFieldChunkSize,centerZ=-250f+row*WestFieldChunkSize;
            for(int i=0;i<vertices.Length;i++)uv[i]=new Vector2(FendaGroundPaint.TexelUv((centerX-vertices[i].x)/WestFieldChunkSize),
                                                                 FendaGroundPaint.TexelUv((vertices[i].z-centerZ)/WestFieldChunkSize));
            visual.uv=uv;visual.RecalculateTangents();
            // If assignment throws, the original mesh and material are restored before rethrowing,
            // so the sector is never left half swapped.
            try{filter.sharedMesh=visual;renderer.sharedMaterial=fendaMat;}
            catch{filter.sharedMesh=sharedMesh;renderer.sharedMaterial=sourceMaterial;throw;}
            // Only sector 1_0 logs, giving one confirmation line with the shader in use.
            if(column==1&&row==0)
                Logger.LogMessage("[FendaPiso] Primeiro setor OK; shader="+fendaMat.shader.name+"; RGB24 nivel0 SetPixels, mipmaps gerados por Apply; pintura isolada da fisica.");
        }
    }
}
