/*
 * Bakes ground textures for one terrain tile. ColorAt starts from a base diffuse sample. Inside
 * the FendaTerrainProfile region it blends toward a four-material tint with grain, then lays an
 * optional village road colour over the result. NormalAt mixes four normal sources by the same
 * material weights. Bake runs ColorAt over a 1024x1024 grid into RGB bytes and NormalAt over a
 * 512x512 grid into two-channel bytes, and returns both as a FendaSurfaceBake.
 */
using System;
namespace CodexSalaPretoTeste{
internal sealed class FendaSurfaceTextures
{
internal const int NormalSize=512;
private readonly FendaTextureSample[] _diffuse;
private readonly FendaTextureSample[] _normals;
private readonly SettlementSurfaceStyle _village;
internal FendaSurfaceTextures(FendaTextureSample[] diffuse,FendaTextureSample[] normals):this(diffuse,normals,null){}
internal FendaSurfaceTextures(FendaTextureSample[] diffuse,FendaTextureSample[] normals,SettlementSurfaceStyle village)
{
// Each array needs exactly four non-null sources in grass, dirt, clay, stone order, the order in
// which SurfaceWeights returns its weights.
if(diffuse==null || normals==null || diffuse.Length!=4 || normals.Length!=4)throw new ArgumentException("Four material sources required");
for(int i=0;i<4;i++){if(diffuse[i]==null || normals[i]==null)throw new ArgumentException("Missing source");}
_diffuse=diffuse;_normals=normals;_village=village;
}
/// <summary>
/// Per-layer sampling periods, indexed like the material arrays. NormalAt passes them to Sample and
/// ColorAt passes them to Grain.
/// </summary>
private static readonly float[] Periods={6f,8f,12f,22f};
internal void ColorAt(float x,float z,out float r,out float g,out float b)
{
_diffuse[0].Sample(x,z,2f,out r,out g,out b);
float fend=FendaTerrainProfile.Region(x,z);
if(fend>0)
{
float grass,dirt,clay,stone;
FendaTerrainProfile.SurfaceWeights(x,z,out grass,out dirt,out clay,out stone);
float grain=grass*_diffuse[0].Grain(x,z,Periods[0],1f)+dirt*_diffuse[1].Grain(x,z,Periods[1],1f)+clay*_diffuse[2].Grain(x,z,Periods[2],2f)+stone*_diffuse[3].Grain(x,z,Periods[3],1f);
float tr,tg,tb;
FendaTerrainProfile.TintFromWeights(x,z,grass,dirt,clay,stone,out tr,out tg,out tb);
r=r*(1-fend)+tr*grain*fend;g=g*(1-fend)+tg*grain*fend;b=b*(1-fend)+tb*grain*fend;
}
float road=_village==null?0:_village.VillageRoad(x,z);
if(road>0)
{
float sand=_diffuse[1].Grain(x,z,3.2f,0.85f);
// Runs after the region blend so roads sit on top of terrain colour, mixing toward a fixed tint of
// (0.48, 0.41, 0.29) scaled by dirt-layer grain.
r=r*(1-road)+0.48f*sand*road;g=g*(1-road)+0.41f*sand*road;b=b*(1-road)+0.29f*sand*road;
}
}
internal void NormalAt(float x,float z,out float nx,out float ny)
{
float grass,dirt,clay,stone;
FendaTerrainProfile.SurfaceWeights(x,z,out grass,out dirt,out clay,out stone);
float fend=FendaTerrainProfile.Region(x,z);
// Outside the region (fend 0) grass becomes 1 and the other weights 0, so the grass normal still
// applies; at fend 1 the weights pass through unchanged.
grass=grass*fend+1f-fend;dirt*=fend;clay*=fend;stone*=fend;
float road=_village==null?0:_village.VillageRoad(x,z);
float tx=0,ty=0,tz=0;
for(int layer=0;layer<4;layer++)
{
float w=layer==0?grass:(layer==1?dirt:(layer==2?clay:stone));
if(w<=0)continue;
float nx1,ny1,nz1;
_normals[layer].Sample(x,z,Periods[layer],out nx1,out ny1,out nz1);
// Samples are unpacked from 0..1 to -1..1 before weighting; the three outputs go to tx, ty and tz in
// order.
tx+=(nx1*2-1)*w;ty+=(ny1*2-1)*w;tz+=(nz1*2-1)*w;
}
if(road>0)
{
float nx1,ny1,nz1;
_normals[1].Sample(x,z,3.2f,out nx1,out ny1,out nz1);
tx=tx*(1-road)+(nx1*2-1)*road;ty=ty*(1-road)+(ny1*2-1)*road;tz=tz*(1-road)+(nz1*2-1)*road;
}
float length=(float)Math.Sqrt(tx*tx+ty*ty+tz*tz);
// A near-zero sum, such as samples that cancel, falls back to 0.5, which is the packed value of a
// zero component.
if(length<0.001f){nx=ny=0.5f;return;}
// Only two components are stored, each packed back to 0..1, and x is negated on the way.
nx=0.5f-0.5f*tx/length;ny=0.5f+0.5f*ty/length;
}
/// <summary>
/// Rounds to the nearest step and clamps, so 1.0 gives 255 and any negative value gives 0.
/// </summary>
private static byte Quantize(float value){return (byte)Math.Max(0,Math.Min(255,(int)(value*255f+0.5f)));}
internal FendaSurfaceBake Bake(int column,int row)
{
int side=1024;byte[] albedo=new byte[side*side*3];
for(int y=0;y<side;y++)for(int x=0;x<side;x++)
{
float localX,localZ;FendaGroundPaint.TexelPosition(column,row,x,y,out localX,out localZ);
float r,g,b;ColorAt(localX,localZ,out r,out g,out b);
int i=(y*side+x)*3;albedo[i]=Quantize(r);albedo[i+1]=Quantize(g);albedo[i+2]=Quantize(b);
}
byte[] normals=new byte[NormalSize*NormalSize*2];
for(int nx=0;nx<NormalSize;nx++)for(int nz=0;nz<NormalSize;nz++)
{
// Across a texel grid of 512 steps, nz moves localX downward and nx moves localZ upward, 125 units
// each, from a corner offset by column and row. Storage is row-major in nx.
float localX=-250-column*125-nz*125f/511f,localZ=-250+row*125+nx*125f/511f,a,b;
NormalAt(localX,localZ,out a,out b);
int i=(nx*NormalSize+nz)*2;normals[i]=Quantize(a);normals[i+1]=Quantize(b);
}
return new FendaSurfaceBake(albedo,normals);
}
}
internal sealed class FendaSurfaceBake
{
internal readonly byte[] Albedo;
internal readonly byte[] Normals;
internal FendaSurfaceBake(byte[] albedo,byte[] normals){Albedo=albedo;Normals=normals;}
}
}
