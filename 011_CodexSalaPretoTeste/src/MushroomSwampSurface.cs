/*
 * Paints swamp ground. ColorAt starts from a grass sample and, where MushroomSwampProfile.Mask is
 * positive, blends toward a wave-modulated tint built from mud and grass grain. NormalAt mixes
 * grass and mud normals by up to 80% of the mask. Bake fills a 1024x1024 RGB albedo and a 512x512
 * two-channel normal array, then returns both as a FendaSurfaceBake.
 */
using System;
namespace CodexSalaPretoTeste{
internal sealed class MushroomSwampSurface
{
private readonly FendaTextureSample grass,mud,grassNormal,mudNormal;
internal MushroomSwampSurface(FendaTextureSample g,FendaTextureSample m,FendaTextureSample gn,FendaTextureSample mn)
{grass=g;mud=m;grassNormal=gn;mudNormal=mn;}
internal void ColorAt(float x,float z,out float r,out float g,out float b)
{
grass.Sample(x,z,2,out r,out g,out b);
float m=MushroomSwampProfile.Mask(x,z); if(m<=0)return;
// Broad olive bogs with darker silt instead of repeated round circles.
float pocket=(float)(.5+.25*Math.Sin(x*.047+Math.Sin(z*.07))+.25*Math.Cos(z*.061+x*.026));
float silt=mud.Grain(x,z,5,.9f),moss=grass.Grain(x,z,4,.8f);
// pocket ranges from 0 to 1; a higher pocket raises green and blue, a lower one raises red.
float tr=(.16f+(1-pocket)*.12f)*silt,tg=(.23f+pocket*.14f)*moss,tb=(.17f+pocket*.045f)*silt;
r=r*(1-m)+tr*m;g=g*(1-m)+tg*m;b=b*(1-m)+tb*m;
}
internal void NormalAt(float x,float z,out float nx,out float ny)
{
float ax,ay,az,bx,by,bz;grassNormal.Sample(x,z,2,out ax,out ay,out az);mudNormal.Sample(x,z,5,out bx,out by,out bz);
// Scaling the mask by 0.8 keeps at least 20% of the grass normal. The first channel is stored as 1
// minus the mix.
float m=MushroomSwampProfile.Mask(x,z)*.8f;nx=1-(ax*(1-m)+bx*m);ny=ay*(1-m)+by*m;
}
private static byte Q(float v){return(byte)Math.Max(0,Math.Min(255,(int)(v*255+.5f)));}
internal FendaSurfaceBake Bake(int column,int row)
{
int side=1024;byte[] albedo=new byte[side*side*3];
for(int y=0;y<side;y++)for(int x=0;x<side;x++)
{float lx,lz;FendaGroundPaint.TexelPosition(column,row,x,y,out lx,out lz);float r,g,b;ColorAt(lx,lz,out r,out g,out b);int i=(y*side+x)*3;albedo[i]=Q(r);albedo[i+1]=Q(g);albedo[i+2]=Q(b);}
byte[] normals=new byte[512*512*2];
for(int y=0;y<512;y++)for(int x=0;x<512;x++)
{float lx=-250-column*125-y*125f/511,lz=-250+row*125+x*125f/511,nx,ny;NormalAt(lx,lz,out nx,out ny);int i=(x*512+y)*2;normals[i]=Q(nx);normals[i+1]=Q(ny);}
return new FendaSurfaceBake(albedo,normals);
}
}
}
