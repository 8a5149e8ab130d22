/*
 * Holds the arena's fixed placement and size values and builds the sun's visuals: a point light,
 * an emissive textured sphere and two tilted torus rings. Visible is the plain position test the
 * plugin uses. RingVertices and RingTriangles produce torus data that Ring turns into a Mesh.
 * Every runtime asset goes through Own so that ReleaseAssets can destroy it later.
 */
using System;using System.Collections.Generic;using UnityEngine;namespace CodexArenaSol {
 /// <summary>
 /// RingSegments times TubeSegments gives 576 vertices per ring.
 /// </summary>
 internal static class SolarDesign { internal const string SceneName="OCK_codexfendacitadel",FloorName="CampoMecanico_Arena_Piso"; internal const float WorldX=-17f,WorldZ=1874.7f,Height=18f,Diameter=3.2f,LightRange=60f,LightIntensity=3.2f,ViewRange=230f,MinimumPlayerY=220f; internal const int RingSegments=72,TubeSegments=8;
  /// <summary>
  /// Height only has to pass the 220 threshold; distance is measured in the horizontal plane,
  /// squared, against 230² = 52900. For example, a player offset 100 on x and 200 on z gives 10000
  /// + 40000 = 50000, which counts as visible.
  /// </summary>
  internal static bool Visible(string scene,bool localPlayer,float x,float y,float z)=>scene==SceneName&&localPlayer&&y>MinimumPlayerY&&(x-WorldX)*(x-WorldX)+(z-WorldZ)*(z-WorldZ)<=ViewRange*ViewRange;
  /// <summary>
  /// Returns flat xyz triples. Angle a runs around the main ring in the XZ plane and b runs around
  /// the tube, so vertex (i,j) is stored at index i*TubeSegments+j. With j = 0, the point lies on
  /// the outer edge at radius+tube with y = 0.
  /// </summary>
  internal static float[] RingVertices(float radius,float tube){float[] v=new float[RingSegments*TubeSegments*3];for(int i=0;i<RingSegments;i++)for(int j=0;j<TubeSegments;j++){double a=i*Math.PI*2/RingSegments,b=j*Math.PI*2/TubeSegments,ring=radius+tube*Math.Cos(b);int k=(i*TubeSegments+j)*3;v[k]=(float)(ring*Math.Cos(a));v[k+1]=(float)(tube*Math.Sin(b));v[k+2]=(float)(ring*Math.Sin(a));}return v;}
  /// <summary>
  /// Each grid cell becomes two triangles, a-d-b and b-d-c. The modulo wraps the last segment back
  /// to the first so the torus closes without duplicate seam vertices, giving 72*8*6 = 3456
  /// indices.
  /// </summary>
  internal static int[] RingTriangles(){int[] t=new int[RingSegments*TubeSegments*6];int n=0;for(int i=0;i<RingSegments;i++)for(int j=0;j<TubeSegments;j++){int a=i*TubeSegments+j,b=((i+1)%RingSegments)*TubeSegments+j,c=((i+1)%RingSegments)*TubeSegments+(j+1)%TubeSegments,d=i*TubeSegments+(j+1)%TubeSegments;t[n++]=a;t[n++]=d;t[n++]=b;t[n++]=b;t[n++]=d;t[n++]=c;}return t;}
 }
 internal sealed class SolarVisual : MonoBehaviour { readonly List<UnityEngine.Object> _owned=new List<UnityEngine.Object>();
  /// <summary>
  /// Throws if the Standard shader is missing; TryBuild catches that. The sphere's collider is
  /// disabled before its deferred Destroy so it never blocks movement. Emission components above 1
  /// make the core glow brighter than its base color.
  /// </summary>
  internal void Build(){Light light=gameObject.AddComponent<Light>();light.type=LightType.Point;light.color=new Color(1f,.9f,.74f);light.range=SolarDesign.LightRange;light.intensity=SolarDesign.LightIntensity;light.shadows=LightShadows.None;light.renderMode=LightRenderMode.ForcePixel;light.cullingMask=~0;Shader shader=Shader.Find("Standard");if(shader==null)throw new InvalidOperationException("Shader Standard indisponivel.");Material gold=Own(new Material(shader));gold.name="ArenaSol_Nucleo_Dourado";gold.color=new Color(1f,.91f,.68f);gold.SetFloat("_Glossiness",.35f);gold.SetColor("_EmissionColor",new Color(3.5f,2.45f,1.12f));gold.EnableKeyword("_EMISSION");var sunTexture=SunSurface();gold.mainTexture=sunTexture;gold.SetTexture("_EmissionMap",sunTexture);GameObject core=GameObject.CreatePrimitive(PrimitiveType.Sphere);core.name="ArenaSol_Nucleo";var c=core.GetComponent<Collider>();if(c!=null){c.enabled=false;Destroy(c);}core.transform.SetParent(transform,false);core.transform.localScale=Vector3.one*SolarDesign.Diameter;var physicalRenderer=core.GetComponent<Renderer>();physicalRenderer.sharedMaterial=gold;physicalRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;physicalRenderer.receiveShadows=false;Material bronze=Own(new Material(shader));bronze.name="ArenaSol_Aros_Cobre";bronze.color=new Color(.43f,.28f,.1f);bronze.SetFloat("_Metallic",.75f);bronze.SetFloat("_Glossiness",.4f);bronze.SetColor("_EmissionColor",new Color(.28f,.15f,.03f));bronze.EnableKeyword("_EMISSION");Ring("ArenaSol_Aro_Interior",2.15f,.1f,new Vector3(24,0,30),bronze);Ring("ArenaSol_Aro_Exterior",2.65f,.08f,new Vector3(74,18,-26),bronze);}
  void Ring(string name,float radius,float tube,Vector3 rotation,Material material){float[] v=SolarDesign.RingVertices(radius,tube);Vector3[] p=new Vector3[v.Length/3];for(int i=0;i<p.Length;i++)p[i]=new Vector3(v[i*3],v[i*3+1],v[i*3+2]);Mesh mesh=Own(new Mesh());mesh.name=name+"_Mesh";mesh.vertices=p;mesh.triangles=SolarDesign.RingTriangles();mesh.RecalculateNormals();mesh.RecalculateBounds();GameObject go=new GameObject(name);go.transform.SetParent(transform,false);go.transform.localRotation=Quaternion.Euler(rotation);go.AddComponent<MeshFilter>().sharedMesh=mesh;MeshRenderer mr=go.AddComponent<MeshRenderer>();mr.sharedMaterial=material;mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;mr.receiveShadows=false;}
  /// <summary>
  /// Each texel is mapped to a direction on a unit sphere (longitude a, latitude v), so the pattern
  /// follows the sphere's surface. The noise stays within ±1.4, which keeps w between about 0.63
  /// and 0.97. Apply(true,true) builds mipmaps and drops the CPU-side pixel copy.
  /// </summary>
  Texture2D SunSurface(){int n=128;Color[] cols=new Color[n*n];for(int y=0;y<n;y++)for(int x=0;x<n;x++){double a=x*Math.PI*2/n,v=y*Math.PI/(n-1);double dx=Math.Sin(v)*Math.Cos(a);double dy=Math.Sin(v)*Math.Sin(a);double dz=Math.Cos(v);double noise=Math.Sin(dx*19+dz*11)*Math.Sin(dy*16-dz*13)+.4*Math.Sin(dx*41+dy*29);float w=(float)(.8+noise*.12);cols[y*n+x]=new Color(w,w*.92f,w*.74f,1);}Texture2D t=Own(new Texture2D(n,n,TextureFormat.RGBA32,true));t.name="ArenaSol_Superficie128";t.wrapMode=TextureWrapMode.Repeat;t.filterMode=FilterMode.Trilinear;t.SetPixels(cols);t.Apply(true,true);return t;}
  /// <summary>
  /// Already-destroyed entries compare as null and are skipped. Clearing the list makes a second
  /// call do nothing.
  /// </summary>
  T Own<T>(T item) where T:UnityEngine.Object{_owned.Add(item);return item;} internal void ReleaseAssets(){foreach(UnityEngine.Object item in _owned)if(item!=null)Destroy(item);_owned.Clear();}
  /// <summary>
  /// Releases the assets even when the plugin's Cleanup did not run first.
  /// </summary>
  void OnDestroy(){ReleaseAssets();}
}}
