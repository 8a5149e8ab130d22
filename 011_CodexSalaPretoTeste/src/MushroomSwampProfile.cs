/*
 * Places swamp mushrooms with a fixed-seed Random, so every run yields the same list. Mushrooms
 * tries up to 240 candidates and keeps at most 44. A candidate must pass PropClear and keep its
 * distance from earlier mushrooms and from clear trees. Mask is a smooth disc around (-1500, -130)
 * with a wavy rim. PropClear also rejects fixed spots, wall gaps and stream paths.
 */
using System;
using System.Collections.Generic;
namespace CodexSalaPretoTeste{
internal sealed class SwampMushroom
{
internal readonly float X,Z,Size,Stretch;
internal readonly float Yaw;
internal SwampMushroom(float x,float z,float size,float stretch,float yaw)
{X=x;Z=z;Size=size;Stretch=stretch;Yaw=yaw;}
}

internal static class MushroomSwampProfile
{
internal static readonly float[,] Trees={
{-1570,-150},{-1565,-112},{-1551,-172},{-1525,-190},{-1490,-195},{-1451,-164},
{-1438,-129},{-1449,-98},{-1461,-68},{-1490,-59},{-1540,-62},{-1560,-89}};
internal static SwampMushroom[] Mushrooms()
{
var list=new List<SwampMushroom>();var rnd=new Random(1502026);
for(int attempt=0;attempt<240&&list.Count<44;attempt++)
{
float x=-1572+(float)rnd.NextDouble()*144,z=-198+(float)rnd.NextDouble()*133;
// Every sixth accepted mushroom (counts 0, 6, 12...) is large, because size depends on the
// accepted count rather than the attempt.
float size=list.Count%6==0?2.6f+(float)rnd.NextDouble()*1.2f:.5f+(float)rnd.NextDouble()*1.1f; // giant stalk clusters
bool free=PropClear(x,z,size*1.2f);
// Required spacing is 1.2 times each size plus 0.6, so sizes 1 and 3 must be at least 5.4 apart.
foreach(var m in list)if(Distance(x,z,m.X,m.Z)<size*1.2f+m.Size*1.2f+.6f)free=false;
// Only trees standing on clear ground block placement, and they count with a fixed 3.2 radius.
for(int t=0;t<Trees.GetLength(0);t++)if(PropClear(Trees[t,0],Trees[t,1],3.2f)&&Distance(x,z,Trees[t,0],Trees[t,1])<size*1.2f+3.2f)free=false;
if(free)list.Add(new SwampMushroom(x,z,size,.9f+(float)rnd.NextDouble()*.3f,(float)rnd.NextDouble()*360));
}
return list.ToArray();
}
// 1 inside the marsh, feathering down at its edge.
internal static float Mask(float x,float z)
{
// Elliptic distance: p and q reach 1 at 90 and 80 units from the centre.
double p=(x+1500)/90d,q=(z+130)/80d,d=Math.Sqrt(p*p+q*q);
double edge=1+.035*Math.Sin((double)x*.13+z*.07)+.025*Math.Cos((double)z*.19);
// Falls from 1 to 0 as d rises from edge minus 0.22 to edge.
double t=Math.Max(0,Math.Min(1,(edge-d)/.22));return (float)(t*t*(3-2*t));
}
internal static bool PropClear(float x,float z,float radius)
{
// Props need nearly full marsh.
if(Mask(x,z)<.85f)return false;
if(Distance(x,z,-1500,-130)<radius+4||Distance(x,z,-1500,-135)<radius+4||Distance(x,z,-1493,-119)<radius+3.4)return false;
// Three wall lines at fixed x, each with a gap at openZ (-65 for the middle wall, -85 otherwise).
// Near a wall, points from openZ-16 to openZ+6, widened by radius, are refused.
foreach(float wall in new[]{-1540f,-1510f,-1480f}){float openZ=wall==-1510?-65f:-85f;if(Math.Abs(x-wall)<radius+8&&z>openZ-16-radius&&z<openZ+6+radius)return false;}
bool liveStream=SegmentDistance(x,z,-1505,-124,-1505,-94)>radius+2.2&&SegmentDistance(x,z,-1545,-94,-1475,-94)>radius+2.2;
bool northSight=SegmentDistance(x,z,-1510,-94,-1510,-74)>radius+2.2;
return liveStream&&northSight;
}
internal static double Distance(float x,float z,float a,float b){return Math.Sqrt((x-a)*(x-a)+(z-b)*(z-b));}
private static double SegmentDistance(float x,float z,float ax,float az,float bx,float bz)
{
// Clamping t to [0,1] measures to the nearer endpoint for points beyond either end of the segment.
double dx=bx-ax,dz=bz-az,t=Math.Max(0,Math.Min(1,((x-ax)*dx+(z-az)*dz)/(dx*dx+dz*dz)));
return Math.Sqrt(Math.Pow(x-ax-t*dx,2)+Math.Pow(z-az-t*dz,2));
}
}
}
