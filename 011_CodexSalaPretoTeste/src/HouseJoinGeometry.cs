/*
 * Builds visible quads for a set of axis-aligned boxes, with covered parts cut away. For each of a
 * box's six faces, VisibleFaces starts from the full face rectangle. It then subtracts the
 * projection of each neighbour that straddles the face plane, or that shares the plane with a
 * lower index. Each leftover rectangle becomes four vertices. Selected filters object names by
 * prefix.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace CodexSalaPretoTeste{
internal sealed class HouseJoinBox
{
internal readonly Vector3 Min,Max;
internal HouseJoinBox(Vector3 min,Vector3 max){Min=min;Max=max;}
}

internal static class HouseJoinGeometry
{
/// <summary>
/// Tolerance for matching planes and the minimum patch size; thinner slivers are dropped.
/// </summary>
private const float Epsilon=.004f;
internal static bool Selected(string name)
{
return name.StartsWith("Casa_Parede_",StringComparison.Ordinal)||name.StartsWith("Casa_Porta_",StringComparison.Ordinal)||name=="Casa_Portal_Piso"||name.StartsWith("Andar2_",StringComparison.Ordinal)||name.StartsWith("Galeria_",StringComparison.Ordinal);
}
private static float Axis(Vector3 p,int axis){return axis==0?p.x:axis==1?p.y:p.z;}
private static Vector3 Point(int axis,float plane,float u,float v)
{
return axis==0?new Vector3(plane,u,v):axis==1?new Vector3(v,plane,u):new Vector3(u,v,plane);
}
internal static Vector3[] VisibleFaces(HouseJoinBox[] boxes,int owner)
{
var vertices=new List<Vector3>();
var box=boxes[owner];
for(int axis=0;axis<3;axis++)for(int direction=-1;direction<=1;direction+=2)
{
// The face's in-plane axes are chosen cyclically so that Point can map u and v back to 3D.
int uAxis=(axis+1)%3,vAxis=(axis+2)%3;
float plane=Axis(direction<0?box.Min:box.Max,axis);
var patches=new List<Patch> { new Patch(Axis(box.Min,uAxis),Axis(box.Min,vAxis),Axis(box.Max,uAxis),Axis(box.Max,vAxis)) };
for(int neighbor=0;neighbor<boxes.Length;neighbor++)
{
if(neighbor==owner)continue;
var other=boxes[neighbor];
float oMin=Axis(other.Min,axis),oMax=Axis(other.Max,axis);
// A probe just outside the face must lie strictly inside the neighbour's extent along this axis,
// with a small margin, so boxes that merely touch don't hide each other.
float probe=plane+direction*Epsilon;
bool crosses=probe>oMin+.0004f&&probe<oMax-.0004f;
// Of two coincident faces pointing the same way, only the higher-indexed box loses the overlapping
// part, so one copy survives.
bool joint=neighbor<owner&&Math.Abs(plane-(direction<0?oMin:oMax))<Epsilon;
if(!crosses&&!joint)continue;
var subtract=new Patch(Axis(other.Min,uAxis),Axis(other.Min,vAxis),Axis(other.Max,uAxis),Axis(other.Max,vAxis));
var remaining=new List<Patch>();
foreach(var patch in patches)
{
float u0=Math.Max(patch.U0,subtract.U0),v0=Math.Max(patch.V0,subtract.V0);
float u1=Math.Min(patch.U1,subtract.U1),v1=Math.Min(patch.V1,subtract.V1);
// No overlap, so the patch is kept whole.
if(u1-u0<=Epsilon||v1-v0<=Epsilon){remaining.Add(patch);continue;}
// Cuts the patch into full-height left and right strips plus bottom and top strips between them.
// Add drops any piece thinner than Epsilon.
Add(remaining,patch.U0,patch.V0,u0,patch.V1);
Add(remaining,u1,patch.V0,patch.U1,patch.V1);
Add(remaining,u0,patch.V0,u1,v0);
Add(remaining,u0,v1,u1,patch.V1);
}
patches=remaining;
}
foreach(var patch in patches)
{
vertices.Add(Point(axis,plane,patch.U0,patch.V0));
// Corner order reverses for the negative-direction face, so opposite faces of a box wind
// oppositely.
vertices.Add(Point(axis,plane,direction>0?patch.U1:patch.U0,direction>0?patch.V0:patch.V1));
vertices.Add(Point(axis,plane,patch.U1,patch.V1));
vertices.Add(Point(axis,plane,direction>0?patch.U0:patch.U1,direction>0?patch.V1:patch.V0));
}
}
return vertices.ToArray();
}
private static void Add(List<Patch> patches,float a,float b,float c,float d)
{
if(c-a>Epsilon&&d-b>Epsilon)patches.Add(new Patch(a,b,c,d));
}
private struct Patch
{
internal float U0,V0,U1,V1;
internal Patch(float u0,float v0,float u1,float v1){U0=u0;V0=v0;U1=u1;V1=v1;}
}
}
}
