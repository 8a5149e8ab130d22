/*
 * Builds a mushroom mesh as a lathe: rings of Sides vertices follow a cap or stem profile of
 * radius and height, wobble by variant, and shear in x as height grows. Two extra centre vertices
 * close the ends. Triangles indexes the same layout, with quads between consecutive rings and fans
 * at the bottom and top.
 */
using System;
using UnityEngine;
namespace CodexSalaPretoTeste{
internal static class MushroomGeometry
{
internal const int Sides=24;
internal static Vector3[] Vertices(bool cap,int variant)
{
float[] rho=cap?new[]{.045f,.42f,.84f,1.04f,1.08f,.91f,.6f,.23f,.025f}
               :new[]{.21f,.19f,.12f,.10f,.12f,.17f};
float[] y=cap?new[]{.78f,.77f,.83f,.91f,1f,1.14f,1.30f,1.39f,1.41f}
              :new[]{0,.1f,.26f,.45f,.64f,.86f};
var vertices=new Vector3[rho.Length*Sides+2];
for(int ring=0;ring<rho.Length;ring++)for(int side=0;side<Sides;side++)
{
double theta=side*Math.PI*2/Sides;
float wobble=(float)(1+.06*Math.Sin(theta*3+variant)+.035*Math.Cos(theta*5-variant));
// Shear grows with height squared: at y 1.41 the ring moves about 0.169 in x.
float shift=.085f*y[ring]*y[ring];
float height=y[ring]+(cap?(float)(.025*Math.Sin(theta*3+variant)*rho[ring]):0);
vertices[ring*Sides+side]=new Vector3(
(float)Math.Cos(theta)*rho[ring]*wobble+shift,
height,
(float)Math.Sin(theta)*rho[ring]*wobble);
}
// The centre vertices carry the same shear as their rings so that the end fans meet the ring
// centres.
vertices[vertices.Length-2]=new Vector3(.085f*y[0]*y[0],y[0],0);
vertices[vertices.Length-1]=new Vector3(.085f*y[y.Length-1]*y[y.Length-1],y[y.Length-1],0);
return vertices;
}
internal static int[] Triangles(bool cap)
{
int rings=cap?9:6;int t=0;
// The extra 144 is 24 sides times two fans times three indices.
var triangles=new int[(rings-1)*Sides*6+144];
for(int ring=0;ring<rings-1;ring++)for(int side=0;side<Sides;side++)
{
int a=ring*Sides+side,b=ring*Sides+(side+1)%Sides;
int c=b+Sides,d=a+Sides;triangles[t++]=a;triangles[t++]=d;triangles[t++]=b;triangles[t++]=b;triangles[t++]=d;triangles[t++]=c;
}
for(int side=0;side<Sides;side++)
{
triangles[t++]=rings*Sides;triangles[t++]=side;triangles[t++]=(side+1)%Sides;
triangles[t++]=rings*Sides+1;triangles[t++]=(rings-1)*Sides+(side+1)%Sides;triangles[t++]=(rings-1)*Sides+side;
}
return triangles;
}
}
}
