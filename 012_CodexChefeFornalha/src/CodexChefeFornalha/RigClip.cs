/*
 * Keyframed bone poses sampled at a time by blending the two neighbouring frames: position and
 * scale are interpolated linearly and rotation by slerp. Looping clips wrap time into [0,
 * Duration), and others clamp it to [0, Duration].
 */
using UnityEngine;

namespace CodexChefeFornalha
{
    public struct RigPose{
        public Vector3 Position,Scale;public Quaternion Rotation;
        public Matrix4x4 Matrix{get{return Matrix4x4.TRS(Position,Rotation,Scale);}}
        public static RigPose Blend(RigPose a,RigPose b,float t){return new RigPose{Position=Vector3.Lerp(a.Position,b.Position,t),Rotation=Quaternion.Slerp(a.Rotation,b.Rotation,t),Scale=Vector3.Lerp(a.Scale,b.Scale,t)};}
    }

    public sealed class RigClip{
        public string Name;public float Duration;public bool Loop;public RigPose[][] Frames;
        /// <summary>
        /// With Duration 2, 5 frames and time 1.3, the cursor is 1.3/2*4 = 2.6, which blends frame
        /// 2 toward frame 3 by 0.6. At the end of a clamped clip the cursor is 4, so frame 4 is
        /// blended with itself.
        /// </summary>
        public RigPose Sample(int bone,float time){
            time=Loop?Mathf.Repeat(time,Duration):Mathf.Clamp(time,0,Duration);
            float cursor=time/Duration*(Frames.Length-1);
            int from=Mathf.Min((int)cursor,Frames.Length-1),to=Mathf.Min(from+1,Frames.Length-1);
            return RigPose.Blend(Frames[from][bone],Frames[to][bone],cursor-from);
        }
        /// <summary>
        /// Frame indices are worked out once, then every bone up to destination.Length is blended.
        /// </summary>
        public void SampleInto(float time,RigPose[] destination){
            time=Loop?Mathf.Repeat(time,Duration):Mathf.Clamp(time,0,Duration);
            float cursor=time/Duration*(Frames.Length-1);
            int from=Mathf.Min((int)cursor,Frames.Length-1),to=Mathf.Min(from+1,Frames.Length-1);
            for(int i=0;i<destination.Length;i++)destination[i]=RigPose.Blend(Frames[from][i],Frames[to][i],cursor-from);
        }
    }
}
