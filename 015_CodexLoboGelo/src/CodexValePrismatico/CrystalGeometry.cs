/*
 * Builds a fixed seven-sided crystal mesh from three rings of seven vertices at rising heights,
 * joined by quads. A fan to an off-center apex caps the top and a fan to a bottom point closes the
 * base.
 */
namespace CodexValePrismatico {
    internal struct Vertex { internal float X,Y,Z,U,V; internal Vertex(float x,float y,float z,float u,float v){X=x;Y=y;Z=z;U=u;V=v;} }
    internal sealed class CrystalData { internal readonly System.Collections.Generic.List<Vertex> Vertices=new System.Collections.Generic.List<Vertex>(); internal readonly System.Collections.Generic.List<int> Triangles=new System.Collections.Generic.List<int>(); }
    internal static class CrystalGeometry {
        internal static CrystalData Build(){ var d=new CrystalData(); var v=d.Vertices; var t=d.Triangles; for(int ring=0;ring<3;ring++) for(int spoke=0;spoke<7;spoke++){
                // A sine varies the radius by up to 14% per spoke. The top ring shifts 0.12 along
                // X, toward the apex.
                double a=spoke*System.Math.PI*2d/7d; float radius=(ring==0?.72f:(ring==1?1f:.65f))*(1f+.14f*(float)System.Math.Sin(spoke*5.71)); v.Add(new Vertex((float)System.Math.Cos(a)*radius+(ring==2?.12f:0f), ring==0?0f:(ring==1?.57f:.88f), (float)System.Math.Sin(a)*radius, spoke/7f, ring/2f));}
            for(int ring=0;ring<2;ring++) for(int spoke=0;spoke<7;spoke++){ int a=ring*7+spoke, b=ring*7+(spoke+1)%7, c=a+7, e=b+7; t.Add(a);t.Add(c);t.Add(b);t.Add(b);t.Add(c);t.Add(e); }
            int apex=v.Count; v.Add(new Vertex(.23f,1f,0f,.5f,1f)); int bottom=v.Count; v.Add(new Vertex(0f,0f,0f,0f,0f));
            // Ring 2 starts at index 14, since each ring holds 7 vertices, and the modulo wraps
            // spoke 6 back to 0.
            for(int spoke=0;spoke<7;spoke++){int next=(spoke+1)%7; t.Add(14+spoke);t.Add(apex);t.Add(14+next);t.Add(spoke);t.Add(next);t.Add(bottom);} return d; }
    }
}
