/*
 * Steps a turret beam through idle, warning, firing and cooldown using times passed in by the
 * caller, and provides a point-to-segment distance test for beam hits. Step is meant to be called
 * repeatedly with the current time, and each call moves at most one phase forward.
 */
using System;

namespace CodexTorretaRunica {
    public enum BeamPhase { Idle, Warning, Firing, Cooldown, Broken }

    public sealed class BeamCycle {
        public const float Range = 12f, WarningTime = 1.1f, FireTime = .45f, CooldownTime = 3.2f;
        readonly float _warning, _fire, _cooldown;
        public BeamPhase Phase { get; private set; }
        public float Deadline { get; private set; }

        public BeamCycle(float warning = WarningTime,float fire = FireTime,float cooldown = CooldownTime){
            if(warning<=0f || fire<=0f || cooldown<=0f || float.IsNaN(warning+fire+cooldown) || float.IsInfinity(warning+fire+cooldown))
                throw new ArgumentOutOfRangeException("Turret timing must be positive and finite.");
            _warning=warning; _fire=fire; _cooldown=cooldown;
        }

        public BeamPhase Step(float time, bool alive, bool targetVisible){
            if(!alive){Phase=BeamPhase.Broken;return Phase;}
            if(Phase==BeamPhase.Broken)return Phase;
            // Target visibility matters only before firing: losing the target during Warning
            // resets to Idle, while Firing and Cooldown run to their deadlines regardless.
            if((Phase==BeamPhase.Idle||Phase==BeamPhase.Warning)&&!targetVisible){Phase=BeamPhase.Idle;return Phase;}
            if(Phase==BeamPhase.Idle && targetVisible){Phase=BeamPhase.Warning;Deadline=time+_warning;}
            else if(Phase==BeamPhase.Warning && time>=Deadline){Phase=BeamPhase.Firing;Deadline=time+_fire;}
            else if(Phase==BeamPhase.Firing && time>=Deadline){Phase=BeamPhase.Cooldown;Deadline=time+_cooldown;}
            else if(Phase==BeamPhase.Cooldown && time>=Deadline){Phase=BeamPhase.Idle;}
            return Phase;
        }

        public static float DistanceToSegmentSquared(float x,float y,float z,float dx,float dy,float dz,float length){
            // Clamps the projection onto (dx,dy,dz) to [0,length] and subtracts it. For example,
            // point (3,4,0) with direction (1,0,0) and length 2 gives amount 2, remainder (1,4,0)
            // and result 17.
            float amount=Math.Max(0f,Math.Min(length,x*dx+y*dy+z*dz));x-=amount*dx;y-=amount*dy;z-=amount*dz;
            return x*x+y*y+z*z;
        }
    }
}
