/*
 * Builds generated graphics resources and owns them so they can be released together.
 * ThoughtOrnament turns point paths into two flat ribbon meshes under one root: a glow pass five
 * times as wide at a quarter of the alpha, then the narrow ribbon itself. ThoughtPalette swaps
 * renderer material slots for private copies, tinted or given a recolored texture, cached per
 * original material and surface so each pair is copied once. Both Dispose methods destroy what
 * their object created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace CodexMetamorfo
{
    internal sealed class ThoughtOrnament : System.IDisposable
    {
        internal readonly GameObject Root; readonly List<Mesh> meshes = new List<Mesh>();
        internal ThoughtOrnament(Transform parent,string name,List<Vector3[]> paths,float width,Color color)
        {
            Root=new GameObject(name);Root.transform.SetParent(parent,false);
            Make(paths,width*5,new Color(color.r,color.g,color.b,color.a*.24f),ThoughtArt.Soft);
            Make(paths,width,color,ThoughtArt.Ribbon);
        }
        void Make(List<Vector3[]> paths,float width,Color color,Material material)
        {
            var vertices=new List<Vector3>();var uv=new List<Vector2>();var colors=new List<Color>();var tris=new List<int>();
            // The tangent is a central difference, one-sided at the ends, and the half-width
            // offset is perpendicular to both it and the z axis. Each point after the first adds a
            // quad joining its vertex pair to the previous pair, offset by start so paths sharing
            // one mesh stay separate. A one-point path adds vertices but no triangles, and Max(1,
            // …) keeps its UV finite.
            foreach(var path in paths){int start=vertices.Count;for(int i=0;i<path.Length;i++){var tangent=(path[Mathf.Min(i+1,path.Length-1)]-path[Mathf.Max(0,i-1)]).normalized;var side=Vector3.Cross(tangent,Vector3.forward)*width*.5f;vertices.Add(path[i]-side);vertices.Add(path[i]+side);uv.Add(new Vector2(i/(float)Mathf.Max(1,path.Length-1),0));uv.Add(new Vector2(i/(float)Mathf.Max(1,path.Length-1),1));colors.Add(color);colors.Add(color);if(i>0){int p=start+(i-1)*2;tris.AddRange(new[]{p,p+1,p+2,p+1,p+3,p+2});}}}
            var mesh=new Mesh{name="PensamentoVivo_Filigrana"};meshes.Add(mesh);mesh.SetVertices(vertices);mesh.SetUVs(0,uv);mesh.SetColors(colors);mesh.SetTriangles(tris,0);mesh.RecalculateBounds();
            var object_=new GameObject("Trajetos");object_.transform.SetParent(Root.transform,false);object_.AddComponent<MeshFilter>().sharedMesh=mesh;var renderer=object_.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;
        }
        public void Dispose()
        {
            // The root goes through VisualDestroy; the meshes are destroyed directly, immediately
            // when outside play mode.
            if(Root!=null)VisualDestroy.Remove(Root);
            foreach(var m in meshes)if(m!=null){if(Application.isPlaying)Object.Destroy(m);else Object.DestroyImmediate(m);}meshes.Clear();
        }
    }

    internal sealed class ThoughtPalette : System.IDisposable
    {
        readonly List<Material> materials=new List<Material>();readonly List<Texture2D> textures=new List<Texture2D>();
        /// <summary>
        /// One cache per surface, indexed by (int)surface, so that value must be 0 or 1; each maps
        /// an original material to its private copy.
        /// </summary>
        readonly Dictionary<Material,Material>[] paints=new Dictionary<Material,Material>[] { new Dictionary<Material,Material>(), new Dictionary<Material,Material>() };
        internal static ThoughtSurface? KindFor(string name,bool nativeSkin,bool nativeFace,int index,bool nativeHair)
        {
            string lowered=(name??"").ToLowerInvariant();
            // Eye and teeth slots are never recolored, even when flagged as hair or skin, and hair
            // wins over skin. Otherwise a slot is skin if flagged, if its lowercased name contains
            // "_skin" (e.g. "Body_Skin"), or if it is slot 0 of a face; null leaves the slot
            // alone.
            if(lowered.Contains("eye")||lowered.Contains("teeth"))return null;
            if(nativeHair)return ThoughtSurface.Hair;
            return nativeSkin||lowered.Contains("_skin")||(nativeFace&&index==0)?ThoughtSurface.Skin:(ThoughtSurface?)null;
        }
        internal void Apply(Renderer renderer,int index,ThoughtSurface surface)
        {
            // Out-of-range or empty slots are left unchanged.
            var shared=renderer.sharedMaterials;if(index<0||index>=shared.Length||shared[index]==null)return;var original=shared[index];var byOriginal=paints[(int)surface];Material private_;
            // The copy is created and configured only on the first request for this original and
            // surface; later calls reuse it.
            if(!byOriginal.TryGetValue(original,out private_)){materials.Add(private_=new Material(original){name="PensamentoVivo_Private_"+surface});byOriginal.Add(original,private_);
            // The main texture (_MainTex or _BaseMap) is replaced with a recolored copy; if that
            // throws, a warning is logged and the material is only tinted.
            string texture=private_.HasProperty("_MainTex")?"_MainTex":private_.HasProperty("_BaseMap")?"_BaseMap":null;var painted=false;if(texture!=null && private_.GetTexture(texture)!=null)try{var copy=Recolor(private_.GetTexture(texture),surface);textures.Add(copy);private_.SetTexture(texture,copy);painted=true;}catch(System.Exception error){Plugin.Log?.LogWarning("[PensamentoVivo] Texture tint fallback;"+surface+";"+error.Message);}
            // A painted texture already carries the tone, so the color properties go white rather
            // than tinting twice; alpha is kept from each old color.
            var wash=painted?Color.white:Tone(surface);string[] colorProperties={"_Color","_BaseColor","_TintColor"};foreach(var property in colorProperties) if(private_.HasProperty(property)){var old=private_.GetColor(property);private_.SetColor(property,new Color(wash.r,wash.g,wash.b,old.a));}
            if(private_.HasProperty("_EmissionColor")){private_.EnableKeyword("_EMISSION");private_.SetColor("_EmissionColor",surface==ThoughtSurface.Hair?new Color(.01f,.04f,.12f):new Color(.1f,.12f,.15f));}
            }
            // sharedMaterials hands back a copy of the array, so it must be assigned back for the
            // swap to take effect.
            shared[index]=private_;renderer.sharedMaterials=shared;
        }
        internal static Color Tone(ThoughtSurface surface)
        {
            return surface==ThoughtSurface.Hair ? new Color(.10f,.40f,1f) : new Color(.95f,.975f,1f);
        }
        internal static Texture2D Recolor(Texture source, ThoughtSurface surface)
        {
            // Textures are capped at 1024 per side. The source is blitted on the GPU into a
            // temporary sRGB target and read back from there, so the source need not be
            // CPU-readable.
            int width=Mathf.Min(1024,source.width), height=Mathf.Min(1024,source.height);
            var previous=RenderTexture.active;var captured=RenderTexture.GetTemporary(width,height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);Texture2D tint=null;
            // The previous active render target is restored and the temporary one released in
            // finally; a partly built texture is destroyed before the error is rethrown to Apply.
            try{
                Graphics.Blit(source,captured);RenderTexture.active=captured;
                tint=new Texture2D(width,height,TextureFormat.RGBA32,true,true){name="PensamentoVivo_"+surface,wrapMode=source.wrapMode,filterMode=FilterMode.Trilinear};
                tint.ReadPixels(new Rect(0,0,width,height),0,0);tint.Apply(false,false);
                var pixels=tint.GetPixels();Color wash=Tone(surface);
                // Only the top third of the brightness range is kept: light = .68 + .32·gray, so
                // gray .5 gives .84, which for hair becomes (.084, .336, .84).
                for(int i=0;i<pixels.Length;i++){float light=.68f+.32f*Mathf.Clamp01(pixels[i].grayscale);pixels[i]=new Color(light*wash.r,light*wash.g,light*wash.b,pixels[i].a);}
                // Apply(true, true) rebuilds mipmaps and frees the CPU copy, leaving the texture
                // unreadable.
                tint.SetPixels(pixels);tint.Apply(true,true);return tint;
            }catch{if(tint!=null)Release(tint);throw;}
            finally{RenderTexture.active=previous;RenderTexture.ReleaseTemporary(captured);}
        }
        static void Release(Object value){if(Application.isPlaying)Object.Destroy(value);else Object.DestroyImmediate(value);}
        public void Dispose()
        {
            // Destroys every private material and recolored texture and empties the caches, so a
            // later Apply makes fresh copies.
            foreach(var m in materials){if(m!=null)Release(m);}foreach(var t in textures){if(t!=null)Release(t);}materials.Clear();textures.Clear();foreach(var byOriginal in paints)byOriginal.Clear();
        }
    }
}
