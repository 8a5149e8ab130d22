/*
 * Drives a skinned character mesh entirely on the CPU. Initialize creates one Transform per bone,
 * the inverse bind matrices from the rest pose, a dynamic mesh, and a Standard material with an
 * albedo texture and a repacked normal map. It must run before any other member, since all of them
 * read _model or the arrays it allocates. Play picks a clip and snapshots the current pose for a
 * 0.12 s crossfade. Each LateUpdate calls Sample, which evaluates the clip, blends, writes the
 * bone transforms, and skins the vertices back into the mesh. OnDestroy frees the assets it
 * created.
 */
namespace CodexChefeFornalha;

using System;
using UnityEngine;

public sealed class FurnaceRig : MonoBehaviour
{
    FurnaceModel _model;
    /// <summary>
    /// _pose holds the pose last written, _blend is the pose copied when Play was called, and
    /// _sample is scratch space that the clip writes into.
    /// </summary>
    RigPose[] _pose, _blend, _sample;
    Matrix4x4[] _world, _inverseBind, _skinMatrices;
    Vector3[] _points, _normals;
    Transform[] _bones;
    Mesh _mesh;
    Material _material;
    Texture2D _texture, _normal;
    MeshRenderer _renderer;
    RigClip _clip;
    float _time, _speed = 1f, _fade;
    /// <summary>
    /// _dirty makes the next Sample rebuild the mesh even when the clip is neither advancing nor
    /// blending.
    /// </summary>
    bool _visible = true, _dirty = true;
    public Func<bool> Paused;
    public float Length(string name) { return _model.Clips[name].Duration; }

    public Transform Bone(string name)
    {
        // The bone index is the position of the name in model.Names, which is the same order as
        // _bones.
        int i=Array.IndexOf(_model.Names,name);
        if(i<0)throw new InvalidOperationException("External attachment bone missing:"+name);
        return _bones[i];
    }

    public void Initialize(FurnaceModel model, byte[] texture, byte[] normal)
    {
        _model=model;int n=model.Names.Length;
        _pose=(RigPose[])model.Rest.Clone();
        _blend=new RigPose[n];
        _sample=new RigPose[n];_world=new Matrix4x4[n];_inverseBind=new Matrix4x4[n];
        _skinMatrices=new Matrix4x4[n];
        _bones=new Transform[n];
        _points=new Vector3[model.Vertices.Length];_normals=new Vector3[_points.Length];
        model.WorldMatrices(model.Rest,_world);
        // Inverse bind matrices come from the rest pose once, so skinning moves vertices relative
        // to that pose.
        for(int i=0;i<n;i++)_inverseBind[i]=_world[i].inverse;
        for(int i=0;i<n;i++)
        {
            var bone=new GameObject(model.Names[i]).transform;
            // The parent's Transform has to exist already, so this loop relies on each parent
            // index being lower than its child's.
            bone.SetParent(model.Parents[i]<0?transform:_bones[model.Parents[i]],false);
            _bones[i]=bone;
        }
        _mesh=new Mesh{name="BeetleGolem_External_Animated_620tris"};
        _mesh.MarkDynamic();_mesh.vertices=model.Vertices;_mesh.normals=model.Normals;_mesh.uv=model.UV;
        _mesh.triangles=model.Triangles;_mesh.RecalculateBounds();
        _texture=new Texture2D(2,2,TextureFormat.RGBA32,true);
        if(!_texture.LoadImage(texture,true))throw new InvalidOperationException("External texture decode failed");
        if(_texture.width>1024||_texture.height>1024)throw new InvalidOperationException("Texture exceeds1K");
        _texture.filterMode=FilterMode.Trilinear;_texture.anisoLevel=4;
        var shader=Shader.Find("Standard");
        _material=new Material(shader){name="Fornalha_Carapaca_Ferro_Privada",mainTexture=_texture,color=new Color(.72f,.70f,.66f)};
        _material.SetFloat("_Metallic",.38f);
        _material.SetFloat("_Glossiness",.32f);
        _normal=new Texture2D(2,2,TextureFormat.RGBA32,true,true);
        // Repack as a Unity Standard tangent normal: X in alpha, Y in green.
        if(!_normal.LoadImage(normal,false)||_normal.width>1024||_normal.height>1024)
            throw new InvalidOperationException("External normal decode/size failed");
        var pixels=_normal.GetPixels();
        // Red and blue are filled with 1.
        for(int i=0;i<pixels.Length;i++)pixels[i]=new Color(1,pixels[i].g,1,pixels[i].r);
        _normal.SetPixels(pixels);
        // Apply(true, true) builds mipmaps and then drops the CPU copy of the pixels.
        _normal.Apply(true,true);
        _material.SetTexture("_BumpMap",_normal);
        _normal.filterMode=FilterMode.Trilinear;_normal.anisoLevel=4;
        _material.SetFloat("_BumpScale",.85f);
        _material.EnableKeyword("_NORMALMAP");
        gameObject.AddComponent<MeshFilter>().sharedMesh=_mesh;
        _renderer=gameObject.AddComponent<MeshRenderer>();
        _renderer.sharedMaterial=_material;
        _renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
        // Clearing _fade after Play stops the crossfade from the rest pose, so Sample(0) writes
        // the first Idle frame directly.
        Play("Idle");_fade=0;Sample(0);
    }

    public void Play(string name,float speed=1,float normalized=0,bool restart=true)
    {
        // If the same clip is requested with restart false, only the speed changes and playback
        // keeps its current time.
        if(!restart&&_clip!=null&&_clip.Name==name){_speed=speed;return;}
        Array.Copy(_pose,_blend,_pose.Length);_fade=.12f;_clip=_model.Clips[name];
        // For example, normalized 0.5 on a 2 s clip starts playback at 1 s.
        _time=_clip.Duration*normalized;_speed=speed;_dirty=true;
    }

    public void SetWalkSpeed(float speed){if(_clip!=null&&_clip.Name=="Walk")_speed=speed;}

    public void SetVisible(bool visible)
    {
        if(visible&&!_visible)_dirty=true;
        _visible=visible;
        if(_renderer!=null)_renderer.enabled=visible;
    }

    public void SetRage(bool rage)
    {
        _material.color=rage?new Color(.85f,.62f,.45f):new Color(.72f,.70f,.66f);
    }

    void LateUpdate()
    {
        if(_model==null||_clip==null||Paused!=null&&Paused())return;
        // Delta time is capped at 0.25 s, so a long frame cannot jump the clip far ahead.
        Sample(Mathf.Min(Time.deltaTime,.25f));
    }

    public void Sample(float dt)
    {
        // This is checked before _time moves, so a non-looping clip that has reached its end with
        // nothing to blend skips the rebuild.
        bool advance=_speed!=0&&(_clip.Loop||_time<_clip.Duration);
        bool blend=_fade>0;_time+=dt*_speed;_fade=Mathf.Max(0,_fade-dt);
        // Time still advances while the rig is hidden, and SetVisible marks the rig dirty when it
        // is shown again.
        if(!_visible||(!_dirty&&!advance&&!blend))return;
        _dirty=false;
        _clip.SampleInto(_time,_sample);
        for(int i=0;i<_pose.Length;i++)
        {
            var p=_sample[i];
            // The weight rises from 0 to 1 as _fade falls from 0.12 to 0. For example, after Play
            // with dt 0.03, _fade is 0.09 and the weight is 0.25.
            _pose[i]=_fade>0?RigPose.Blend(_blend[i],p,1-_fade/.12f):p;
            _bones[i].localPosition=_pose[i].Position;
            _bones[i].localRotation=_pose[i].Rotation;
            _bones[i].localScale=_pose[i].Scale;
        }
        _model.WorldMatrices(_pose,_world);
        _model.Skin(_world,_inverseBind,_skinMatrices,_points,_normals);
        _mesh.vertices=_points;_mesh.normals=_normals;
        // Tangents are recomputed because the normal map depends on them after the vertices move.
        _mesh.RecalculateTangents();_mesh.RecalculateBounds();
    }

    void OnDestroy()
    {
        if(_mesh!=null)Destroy(_mesh);if(_material!=null)Destroy(_material);
        if(_texture!=null)Destroy(_texture);if(_normal!=null)Destroy(_normal);
    }
}
