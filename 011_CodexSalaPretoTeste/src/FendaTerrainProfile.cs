/*
 * Shapes and colours the terrain of a region whose centre sits at local (-850, -76). Region
 * returns a smooth 0..1 mask. ReliefMask cuts two feathered rectangles and the spawn pads out of
 * that mask. Relief sums Gaussian hills and a faceting wave under the mask, then adds
 * NaturalTerrainProfile's relief. TintFromWeights mixes fixed per-material colours and scales them
 * with hash-based value noise.
 */
using System;
namespace CodexSalaPretoTeste{
internal static class FendaTerrainProfile
{
/// <summary>
/// Pad centres in region coordinates (local plus 850, 76). ReliefMask makes relief zero within 15
/// units of each pad and fades it back in by 55.
/// </summary>
internal static readonly float[,] SpawnPads={{-38f,-14f},{5f,8f},{-19f,49f},{90f,-70f},{-100f,-35f},{-95f,72f},{85f,92f},{175f,15f},{-210f,22f},{-200f,-100f},{-310f,100f},{265f,-75f}};
/// <summary>
/// Each row holds centre x, centre z, radius x, radius z and peak height. The negative heights
/// carve hollows.
/// </summary>
private static readonly float[,] Hills={
{-275f,-28f,66f,56f,5.5f},
{-135f,10f,45f,65f,4.2f},
{-45f,-115f,75f,48f,3.7f},
{128f,-12f,64f,56f,6.2f},
{225f,72f,72f,52f,4.8f},
{30f,132f,80f,40f,4.2f},
{-245f,142f,82f,50f,3.8f},
{-175f,-62f,74f,45f,-1.4f},
{75f,45f,62f,48f,-1.2f},
};
/// <summary>
/// Clamped smoothstep: with lo 0, hi 1 and v 0.5 it returns 0.5.
/// </summary>
internal static float Smooth(float lo,float hi,float v){float t=Math.Max(0f,Math.Min(1f,(v-lo)/(hi-lo)));return t*t*(3f-2f*t);}
internal static float Region(float localX,float localZ)
{
float x=localX+850f,z=localZ+76f;
// Product of three falloffs: full while |x| < 360, |z| < 165 and |localZ| < 210, and zero past
// 440, 210 and 240 respectively.
return (1f-Smooth(360f,440f,Math.Abs(x)))*(1f-Smooth(165f,210f,Math.Abs(z)))*(1f-Smooth(210f,240f,Math.Abs(localZ)));
}
/// <summary>
/// Zero inside the rectangle, rising to 1 over feather units outside it, driven by the larger
/// per-axis overshoot.
/// </summary>
private static float RectangleOutside(float x,float z,float halfX,float halfZ,float feather){return Smooth(0f,feather,Math.Max(Math.Abs(x)-halfX,Math.Abs(z)-halfZ));}
internal static float ReliefMask(float localX,float localZ)
{
float x=localX+850f,z=localZ+76f;
float mask=Region(localX,localZ)*RectangleOutside(x,z,65f,70f,30f)*RectangleOutside(localX+450f,localZ-45f,65f,80f,30f);
// Skips the pad loop wherever the rectangles or region already zero the mask.
if(mask==0)return 0;
for(int pad=0;pad<SpawnPads.GetLength(0);pad++){float pdx=x-SpawnPads[pad,0],pdz=z-SpawnPads[pad,1];mask*=Smooth(15f,55f,(float)Math.Sqrt(pdx*pdx+pdz*pdz));}
return mask;
}
internal static float Relief(float localX,float localZ)
{
float mask=ReliefMask(localX,localZ);
if(mask==0)return 0;
float x=localX+850f,z=localZ+76f;
float height=0;for(int i=0;i<Hills.GetLength(0);i++)
{
float ux=(x-Hills[i,0])/Hills[i,2],uz=(z-Hills[i,1])/Hills[i,3];
// Anisotropic Gaussian: one radius out along a single axis gives exp(-2), about 0.135 of the peak.
height+=Hills[i,4]*(float)Math.Exp(-2f*(ux*ux+uz*uz));
}
height+=0.45f*(float)(Math.Sin(x/43f+z/87f)*Math.Cos(z/31f-x/133f)); // low-amplitude faceting
return height*mask+NaturalTerrainProfile.FendaRelief(localX,localZ);
}
/// <summary>
/// Integer hash of a lattice point, turned into [0,1) by dividing the unsigned result by 2^32.
/// </summary>
private static float Hash(int x,int z){int h=x*374761393+z*668265263;h=(h^(int)((uint)h>>13))*1274126177;return (uint)(h^(int)((uint)h>>16))/4294967296f;}
/// <summary>
/// Value noise that smoothstep-interpolates the hashes of the four surrounding lattice corners, so
/// the result stays in [0,1).
/// </summary>
internal static float Noise(float x,float z)
{
int x0=(int)Math.Floor(x),z0=(int)Math.Floor(z);
float u=Smooth(0f,1f,x-x0),v=Smooth(0f,1f,z-z0);
float a=Hash(x0,z0)*(1f-u)+Hash(x0+1,z0)*u,b=Hash(x0,z0+1)*(1f-u)+Hash(x0+1,z0+1)*u;
return a*(1f-v)+b*v;
}
internal static void Tint(float localX,float localZ,out float r,out float g,out float b)
{
float grass,dirt,clay,stone;NaturalTerrainProfile.FendaWeights(localX,localZ,out grass,out dirt,out clay,out stone);
TintFromWeights(localX,localZ,grass,dirt,clay,stone,out r,out g,out b);
}
internal static void TintFromWeights(float localX,float localZ,float grass,float dirt,float clay,float stone,out float r,out float g,out float b)
{
float x=localX+850f,z=localZ+76f;
r=0.16f*grass+0.77f*dirt+0.64f*clay+0.48f*stone;g=0.42f*grass+0.66f*dirt+0.32f*clay+0.55f*stone;b=0.19f*grass+0.44f*dirt+0.21f*clay+0.61f*stone;
// Scales the colour by a factor between 0.94 and 1.04.
float noise=0.94f+0.10f*Noise(x/12f+91f,z/17f+49f);r*=noise;g*=noise;b*=noise;
}
internal static void SurfaceWeights(float localX,float localZ,out float grass,out float dirt,out float clay,out float stone)
{
NaturalTerrainProfile.FendaWeights(localX,localZ,out grass,out dirt,out clay,out stone);
}
internal static float TrailZ(float villageX)
{
return (float)(-45+Math.Sin(villageX/83)*34+Math.Sin(villageX/31)*8);
}
}
}
