/*
 * Counts down a fixed 0.7 s delay that Schedule arms. Tick returns true once when the delay runs
 * out, and Cancel disarms it without firing.
 */
using System;
using UnityEngine;
namespace CodexSaltoTempestade
{
    // Isolated time only: no Outward API, sprites, native objects or mutation outside the timer.
    internal sealed class TempestBuffDelay
    {
        internal const float BurstDuration=0.7f;
        private float remaining; private bool pending;
        internal void Schedule(){remaining=BurstDuration;pending=true;}
        internal bool Tick(float delta,bool paused)
        {
            if(float.IsNaN(delta)||float.IsInfinity(delta)||delta<0f)throw new ArgumentOutOfRangeException(nameof(delta));
            if(!pending||paused)return false;
            remaining-=delta;
            // The small tolerance lets accumulated float error fire the delay. For example, 0.7
            // minus two ticks of 0.35 can leave a tiny positive remainder.
            if(remaining>0.00001f)return false;
            pending=false;
            return true;
        }
        internal void Cancel(){pending=false;}
    }
}
