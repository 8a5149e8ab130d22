/*
 * Loads and checks a JSON frog mesh asset and runs the frog's attack timing. FrogAssetReader
 * deserializes a FrogAsset with DataContractJsonSerializer, and Validate bounds every array length
 * and value, throwing InvalidDataException when one fails. FrogBrain is a phase machine that the
 * caller advances with Step and queries with Progress for how far the current phase has run.
 * HiddenFrogReceiver disables every renderer under its object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using UnityEngine;
using PhysicalDamageType=DamageType.Types;

namespace CodexSapoBrejo;
[DataContract] internal sealed class FrogFrame{[DataMember(IsRequired=true)]public float[] xyz;}
[DataContract] internal sealed class FrogClip{[DataMember(IsRequired=true)]public string name;[DataMember(IsRequired=true)]public float fps;[DataMember(IsRequired=true)]public FrogFrame[] frames;}
[DataContract] internal sealed class FrogAsset{[DataMember(IsRequired=true)]public int schema;[DataMember(IsRequired=true)]public int[] triangles;[DataMember(IsRequired=true)]public float[] uv;[DataMember(IsRequired=true)]public FrogClip[] clips;[DataMember(IsRequired=true)]public float[] mouth;[DataMember(IsRequired=true)]public float length;}
internal static class FrogAssetReader
{
    internal static FrogAsset Read(string path)
    {
        // Files that are missing, under 64 bytes or over 10 MiB are rejected before any parsing.
        var info=new FileInfo(path);if(!info.Exists||info.Length<64||info.Length>10*1048576)throw new InvalidDataException("Asset inexistente ou fora do limite10MB:"+path);
        using(var stream=File.OpenRead(path))return Read(stream);
    }
    internal static FrogAsset Read(Stream stream)
    {
        var serializer=new DataContractJsonSerializer(typeof(FrogAsset),new DataContractJsonSerializerSettings{MaxItemsInObjectGraph=1000000});
        var data=(FrogAsset)serializer.ReadObject(stream);Validate(data);return data;
    }
    private static bool Finite(float value){return!float.IsNaN(value)&&!float.IsInfinity(value);}
    internal static void Validate(FrogAsset data)
    {
        if(data==null||data.schema!=1)throw new InvalidDataException("Schema do asset deve ser1");
        if(data.uv==null||data.uv.Length%2!=0||data.uv.Length<6||data.uv.Length>20000)throw new InvalidDataException("UV invalido");
        // There are two UV floats per vertex, so 8 UV values mean 4 vertices, and each frame must
        // then hold 12 coordinates.
        int vertices=data.uv.Length/2;
        if(data.triangles==null||data.triangles.Length%3!=0||data.triangles.Length<3||data.triangles.Length>30000)throw new InvalidDataException("Triangulos invalidos");
        foreach(var index in data.triangles)if(index<0||index>=vertices)throw new InvalidDataException("Indice de triangulo fora da malha");
        foreach(var value in data.uv)if(!Finite(value))throw new InvalidDataException("UV nao finito");
        if(!Finite(data.length)||data.length<=0||data.length>5)throw new InvalidDataException("Comprimento invalido");
        if(data.mouth==null||data.mouth.Length!=3)throw new InvalidDataException("Boca incompleta");
        foreach(var value in data.mouth)if(!Finite(value)||Math.Abs(value)>5)throw new InvalidDataException("Boca fora dos limites");
        // There must be exactly two clips, one named idle and one named walk, in either order. A
        // repeated or unknown name throws.
        if(data.clips==null||data.clips.Length!=2)throw new InvalidDataException("Sao necessarios idle e walk");
        bool idle=false,walk=false;
        foreach(var clip in data.clips)
        {
            if(clip==null||clip.frames==null||clip.frames.Length<2||clip.frames.Length>60||!Finite(clip.fps)||clip.fps<1||clip.fps>30)throw new InvalidDataException("Clip/frame/fps invalido");
            if(clip.name=="idle"&&!idle)idle=true;
            else if(clip.name=="walk"&&!walk)walk=true;
            else throw new InvalidDataException("Clip desconhecido ou duplicado:"+clip.name);
            foreach(var frame in clip.frames)
            {
                if(frame==null||frame.xyz==null||frame.xyz.Length!=vertices*3)throw new InvalidDataException("Frame com quantidade incorreta de vertices:"+clip.name);
                foreach(var value in frame.xyz)if(!Finite(value)||Math.Abs(value)>5)throw new InvalidDataException("Vertice nao finito ou fora dos limites:"+clip.name);
            }
        }
    }
}

/// <summary>Frog attack state machine driven by the time the caller supplies.</summary>
internal sealed class FrogBrain
{
    internal const float Health=360f,Detect=24f,Leash=8f,TongueRange=12f,SpitRange=18f,TongueDamage=36f,TongueImpact=28f,VenomDamage=16f,VenomImpact=8f;
    internal const float ExtensionTime=.22f,RetractionTime=.38f,SpitSpeed=14f;
    /// <summary>
    /// completed counts attacks that reached Recovery and drives the rule that turns every third
    /// attack into venom.
    /// </summary>
    internal FrogPhase Phase{get;private set;}internal FrogAttack Attack{get;private set;}internal float Started{get;private set;}internal float Deadline{get;private set;}int completed;
    void Begin(FrogPhase phase,float time,float length){Phase=phase;Started=time;Deadline=time+length;}
    /// <summary>
    /// Each call makes at most one transition. A new phase starts at the supplied time, not at the
    /// old deadline, so callers must keep calling with rising time.
    /// </summary>
    internal FrogPhase Step(float time,bool alive,bool visible,float distance)
    {
        // Death overrides every phase. Once the phase is Dead, Step stays Dead even if alive later
        // comes back true.
        if(!alive){Begin(FrogPhase.Dead,time,0);return Phase;}
        if(Phase==FrogPhase.Dead)return Phase;
        // Losing sight during Warning cancels the attack into a Recovery of 0.8, and the attack is
        // not counted as completed.
        if(Phase==FrogPhase.Warning&&!visible){Begin(FrogPhase.Recovery,time,.8f);return Phase;}
        switch(Phase)
        {
            case FrogPhase.Idle:
                if(visible&&distance<=SpitRange)
                {
                    // Tongue needs distance within 12, and when completed%3 is 2 it also needs
                    // distance under 4. For example, after two attacks a target at 10 gets Venom,
                    // while one at 3 gets Tongue.
                    Attack=distance<=TongueRange&&(completed%3!=2||distance<4)?FrogAttack.Tongue:FrogAttack.Venom;
                    Begin(FrogPhase.Warning,time,Attack==FrogAttack.Tongue?.7f:1f);
                }
                break;
            // Tongue runs Warning 0.7, then Extend, then Retract, then Recovery 1.25. Venom runs
            // Warning 1, then Spit 0.18, then Recovery 2.
            case FrogPhase.Warning:if(time>=Deadline)Begin(Attack==FrogAttack.Tongue?FrogPhase.Extend:FrogPhase.Spit,time,Attack==FrogAttack.Tongue?ExtensionTime:.18f);break;
            case FrogPhase.Extend:if(time>=Deadline)Begin(FrogPhase.Retract,time,RetractionTime);break;
            case FrogPhase.Retract:case FrogPhase.Spit:if(time>=Deadline){completed++;Begin(FrogPhase.Recovery,time,Attack==FrogAttack.Tongue?1.25f:2f);}break;
            case FrogPhase.Recovery:if(time>=Deadline)Begin(FrogPhase.Idle,time,0);break;
        }
        return Phase;
    }
    /// <summary>
    /// The .001 floor avoids dividing by zero for the zero-length Idle and Dead phases. Their
    /// progress jumps to 1 once time passes Started.
    /// </summary>
    internal float Progress(float time){return Math.Max(0,Math.Min(1,(time-Started)/Math.Max(.001f,Deadline-Started)));}
    internal static float SegmentFraction(float px,float py,float pz,float ax,float ay,float az,float bx,float by,float bz)
    {
        // Returns the clamped projection of P onto segment AB, or 0 when the segment has no
        // length. With A at the origin, B at (10,0,0) and P at (4,3,0), the result is 0.4.
        float dx=bx-ax,dy=by-ay,dz=bz-az,length=dx*dx+dy*dy+dz*dz;if(length<.000001f)return 0;
        return Math.Max(0,Math.Min(1,((px-ax)*dx+(py-ay)*dy+(pz-az)*dz)/length));
    }
}

/// <summary>Keeps every child renderer hidden.</summary>
internal sealed class HiddenFrogReceiver:MonoBehaviour
{
    readonly List<Renderer> renderers=new List<Renderer>();float next;
    void LateUpdate()
    {
        // The child list is rescanned every 0.15 of unscaled time, inactive children included.
        // Renderers are disabled every frame, so any renderer enabled elsewhere is hidden again.
        if(Time.unscaledTime>=next){GetComponentsInChildren<Renderer>(true,renderers);next=Time.unscaledTime+.15f;}
        foreach(var renderer in renderers)if(renderer!=null)renderer.enabled=false;
    }
}
