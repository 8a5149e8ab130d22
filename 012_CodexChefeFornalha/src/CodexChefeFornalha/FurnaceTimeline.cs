/*
 * Times a combo of blows as a polled state machine. Start copies the sequence and enters Windup.
 * The caller then feeds the current time to Advance, which moves Windup to Strike to Gap and then
 * either to the next blow or to Recovery, and Recovery returns to Idle. Each step returns
 * FurnaceEvent flags. Durations, speeds and the impact point are all derived from the current blow
 * and the rage flag. Kill makes the state Dead, after which Start and Cancel do nothing.
 */
namespace CodexChefeFornalha;

using System;

[Flags]
public enum FurnaceEvent
{
    None=0,Windup=1,Strike=2,Impact=4,Recovery=8,Idle=16
}

public enum FurnacePhase{Idle,Windup,Strike,Gap,Recovery,Dead}

public enum FurnaceBlow{Right,Left,Heavy,Delayed,Slam,Shot,HeavyLeft}

public sealed class FurnaceTimeline
{
    FurnaceBlow[] _sequence;int _index;bool _hit,_rage;
    float _until,_impact,_duration;
    public FurnacePhase Phase{get;private set;}
    public FurnaceBlow Blow{get{return _sequence[_index];}}
    public bool Busy{get{return Phase!=FurnacePhase.Idle&&Phase!=FurnacePhase.Dead;}}
    public string Clip{get{return Blow==FurnaceBlow.Left||Blow==FurnaceBlow.HeavyLeft||Blow==FurnaceBlow.Slam?"Left":"Right";}}
    /// <summary>
    /// For example, Right out of rage gives 2.05, and Heavy in rage gives 1.5 × 1.15 = 1.725.
    /// </summary>
    public float Speed{get{return (Blow==FurnaceBlow.Slam||Blow==FurnaceBlow.Shot?1.55f:Blow==FurnaceBlow.Heavy||Blow==FurnaceBlow.HeavyLeft||Blow==FurnaceBlow.Delayed?1.5f:2.05f)*(_rage?1.15f:1f);}}
    public float ImpactFraction{get{return Blow==FurnaceBlow.Slam?.65f:Blow==FurnaceBlow.Shot?.55f:.43f;}}
    public float Windup{get{return (Blow==FurnaceBlow.Delayed?1.15f:Blow==FurnaceBlow.Slam?.9f:Blow==FurnaceBlow.Shot?1f:(Blow==FurnaceBlow.Heavy||Blow==FurnaceBlow.HeavyLeft)?.75f:.35f)*(_rage?.85f:1);}}
    /// <summary>
    /// This is the time from the start of Windup to Impact. For example, Right with duration 1 and
    /// no rage gives 0.35 + 0.25 / 2.05 ≈ 0.47 s.
    /// </summary>
    public float WarningDuration{get{return Windup+_duration*(ImpactFraction-.18f)/Speed;}}

    public FurnaceEvent Start(FurnaceBlow[] sequence,float now,float duration,bool rage)
    {
        // A new combo is refused, returning None, while a combo is still running or after Kill.
        if(Phase==FurnacePhase.Dead||Busy)return FurnaceEvent.None;
        if(sequence==null||sequence.Length==0||duration<=0)
            throw new ArgumentException("Invalid combo");
        // The sequence is copied, so later changes to the caller's array do not affect this combo.
        _sequence=(FurnaceBlow[])sequence.Clone();
        _index=0;_duration=duration;_rage=rage;
        return Begin(now);
    }

    FurnaceEvent Begin(float now)
    {
        _hit=false;Phase=FurnacePhase.Windup;_until=now+Windup;return FurnaceEvent.Windup;
    }

    public FurnaceEvent Advance(float now)
    {
        if(Phase==FurnacePhase.Windup&&now>=_until)
        {
            Phase=FurnacePhase.Strike;_impact=now+_duration*(ImpactFraction-.18f)/Speed;
            _until=now+_duration*.82f/Speed;return FurnaceEvent.Strike;
        }
        if(Phase==FurnacePhase.Strike)
        {
            FurnaceEvent result=FurnaceEvent.None;
            // _hit limits Impact to one per blow. Impact can land on the same call that ends the
            // strike.
            if(!_hit&&now>=_impact){_hit=true;result|=FurnaceEvent.Impact;}
            if(now>=_until){Phase=FurnacePhase.Gap;_until=now+.14f;}
            return result;
        }
        if(Phase==FurnacePhase.Gap&&now>=_until)
        {
            if(++_index<_sequence.Length)return Begin(now);
            // _index is left on the last blow so that Blow stays readable during Recovery, which
            // lasts 1 s, or 0.85 s in rage.
            _index=_sequence.Length-1;return Cancel(now,1f*(_rage?.85f:1f));
        }
        if(Phase==FurnacePhase.Recovery&&now>=_until)
        {
            Phase=FurnacePhase.Idle;return FurnaceEvent.Idle;
        }
        return FurnaceEvent.None;
    }

    /// <summary>
    /// Cancel works from any phase except Dead, including Idle, and always ends in Recovery.
    /// </summary>
    public FurnaceEvent Cancel(float now,float recovery=.6f)
    {
        if(Phase==FurnacePhase.Dead)
            return FurnaceEvent.None;
        Phase=FurnacePhase.Recovery;
        _until=now+recovery;
        return FurnaceEvent.Recovery;
    }

    public void Kill()
    {
        Phase=FurnacePhase.Dead;_sequence=null;
    }
}
