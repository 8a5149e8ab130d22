/*
 * Tracks two kinds of state with no engine calls. PlaybackTail adds up sampled time and
 * visibility. It allows a restore only after the native end has been signalled, something has been
 * seen, and two invisible samples in a row have followed. OverrideLease turns on indexed switches
 * through a delegate in ascending order and turns them off in reverse order. The two classes share
 * no state.
 */
using System;
using System.Collections.Generic;
namespace CodexHumanoidExtras
{
    // Temporal transition state: no Outward API, animation, UI, flags or colliders.
    internal sealed class PlaybackTail
    {
        private int emptySamples;
        internal float Elapsed{get;private set;}
        internal bool Observed{get;private set;}
        internal bool NativeEnded{get;private set;}
        /// <summary>
        /// Example: EndNative, then visible, invisible, invisible gives emptySamples 1 and then 2,
        /// so this becomes true.
        /// </summary>
        internal bool CanRestore=>NativeEnded&&Observed&&emptySamples>=2;
        internal void EndNative(){NativeEnded=true;}
        internal void Sample(float delta,bool visible)
        {
            if(float.IsNaN(delta)||float.IsInfinity(delta)||delta<0f)throw new ArgumentOutOfRangeException(nameof(delta));
            Elapsed+=delta;Observed|=visible;
            // Any visible sample, or any sample before the native end, resets the run of invisible
            // samples to zero.
            emptySamples=NativeEnded&&Observed&&!visible?emptySamples+1:0;
        }
        /// <summary>
        /// With a duration of 1.5 this reports a timeout once Elapsed exceeds 8.
        /// </summary>
        internal bool TimedOut(float duration)=>Elapsed>(duration*4f+2f);
    }
    // Owns every visual switch it successfully acquires and rolls back newly acquired changes.
    internal sealed class OverrideLease
    {
        private readonly Action<int,bool> _apply;
        private int _attempted;
        internal bool Active=>_attempted>0;
        internal OverrideLease(Action<int,bool> apply){_apply=apply??throw new ArgumentNullException(nameof(apply));}
        internal void Acquire(int count)
        {
            if(Active||count<1)throw new InvalidOperationException("Invalid override lease");
            try
            {
                // _attempted is raised before each call, so a switch that throws midway is still
                // included in the rollback.
                for(int i=0;i<count;i++){_attempted=i+1;_apply(i,true);}
            }
            catch(Exception acquireFailure)
            {
                try{Release();}
                catch(Exception rollbackFailure){throw new AggregateException(acquireFailure,rollbackFailure);}
                // If the rollback succeeds, the original acquire exception is rethrown unchanged.
                throw;
            }
        }
        internal void Release()
        {
            var errors=new List<Exception>();int retain=0;
            for(int i=_attempted-1;i>=0;i--)
            {
                try{_apply(i,false);}
                catch(Exception ex){retain=Math.Max(retain,i+1);errors.Add(ex);}
            }
            // _attempted becomes one past the highest failed index, so a later Release retries
            // from there downward. For example, a failure at index 1 of 3 leaves 2.
            _attempted=retain;
            if(errors.Count>0)throw new AggregateException("Override restoration failed",errors);
        }
    }
}
