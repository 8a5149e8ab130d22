/*
 * A straight-flying ice projectile that builds its own visuals at runtime and moves itself each
 * frame. Initialize must run first: it fixes the heading and layer masks and creates the crystal
 * mesh, materials, particles and trail. Update then advances the bolt by a capped step and uses
 * FindCollision to sweep that step, while the owner's Victim callback decides which colliders
 * count. Hit is invoked only for approved colliders, the bolt destroys itself on any hit or at the
 * end of its range, and OnDestroy frees the generated assets.
 */
using System;
using UnityEngine;

namespace CodexLoboGelo {
public sealed class IceBolt : MonoBehaviour {
 public const float Speed=10f,Radius=.18f,Range=18f; private int _environment,_targets;float _age;
 public Func<Collider,bool> Victim; public Action<Collider,Vector3> Hit;
 public Func<bool> Paused,Visible; Material _material;Texture2D _texture;Material _crystalMaterial;Mesh _crystalMesh;Renderer[] _renderers;
 public bool Finished{get;private set;} public float Travelled{get;private set;} public Vector3 Direction{get;private set;}
 /// <summary>
 /// Near-zero directions are rejected because normalizing them gives no usable heading. The crystal
 /// is a six-point double pyramid: a tip .45 ahead, a tail .25 behind and four side points at .12,
 /// joined by eight triangles.
 /// </summary>
 public void Initialize(Vector3 direction,int environment,int targets){if(direction.sqrMagnitude<.001f)throw new ArgumentException("Projectile has no direction");Direction=direction.normalized;_environment=environment;_targets=targets;_texture=IceVisual.Sprite();_material=new Material(Shader.Find("Sprites/Default"));_material.mainTexture=_texture;transform.rotation=Quaternion.LookRotation(Direction);_crystalMesh=new Mesh{name="ClosedIceCrystal"};_crystalMesh.vertices=new[]{new Vector3(0,0,.45f),new Vector3(0,0,-.25f),new Vector3(.12f,0,0),new Vector3(0,.12f,0),new Vector3(-.12f,0,0),new Vector3(0,-.12f,0)};
  _crystalMesh.triangles=new[]{0,2,3,0,3,4,0,4,5,0,5,2,1,3,2,1,4,3,1,5,4,1,2,5};
  _crystalMesh.RecalculateNormals();_crystalMesh.RecalculateBounds();gameObject.AddComponent<MeshFilter>().sharedMesh=_crystalMesh;
  _crystalMaterial=new Material(Shader.Find("Standard")){color=new Color(.55f,.85f,1)};_crystalMaterial.SetFloat("_Glossiness",.6f);_crystalMaterial.EnableKeyword("_EMISSION");_crystalMaterial.SetColor("_EmissionColor",new Color(.08f,.25f,.35f));
  MeshRenderer crystalRenderer=gameObject.AddComponent<MeshRenderer>();crystalRenderer.sharedMaterial=_crystalMaterial;crystalRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
  IceVisual.Particles(transform,_material,42,.4f,Radius,new Color(.65f,.88f,1,.9f));
  // The renderers are gathered last so the list includes the crystal, the particle child and the
  // trail.
  var trail=gameObject.AddComponent<TrailRenderer>();trail.sharedMaterial=_material;trail.time=.28f;trail.startWidth=.24f;trail.endWidth=.01f;trail.startColor=new Color(.55f,.8f,1,.85f);trail.endColor=new Color(.08f,.35f,.9f,0);trail.minVertexDistance=.04f;trail.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;_renderers=GetComponentsInChildren<Renderer>();}
 /// <summary>
 /// Visibility is applied before the pause check, so it still updates while paused. The frame time
 /// is capped at .05, and the step never passes Range: at 17.9 travelled, a 60 fps step of .16
 /// shrinks to .1.
 /// </summary>
 void Update(){ if(Finished)return;bool shown=Visible==null||Visible();foreach(var renderer in _renderers)renderer.enabled=shown;if(Paused!=null&&Paused())return;float dt=Mathf.Min(Time.deltaTime,.05f);_age+=dt;float step=Mathf.Min(Speed*dt,Range-Travelled);
  // Environment hits end the bolt without calling Hit.
  if(FindCollision(transform.position,Direction,step,_environment,_targets,Victim,out Collider collider,out Vector3 point)){Finished=true;if(collider!=null&&Victim!=null&&Victim(collider))Hit?.Invoke(collider,point);Destroy(gameObject);return;}
  transform.position+=Direction*step;Travelled+=step;if(Travelled>=Range-.001f||_age>=3){Finished=true;Destroy(gameObject);}}
 /// <summary>
 /// An overlap at the start counts first and is reported at the start point. Otherwise the nearest
 /// qualifying sphere-cast hit within the length wins, and target-layer colliders that Victim
 /// rejects are skipped.
 /// </summary>
 public static bool FindCollision(Vector3 start,Vector3 direction,float length,int environment,int targets,Func<Collider,bool> victim,out Collider collider,out Vector3 point){collider=null;point=start;float limit=length+.001f;
  foreach(Collider c in Physics.OverlapSphere(start,Radius,environment|targets,QueryTriggerInteraction.Collide)){if((!c.isTrigger&&(environment&(1<<c.gameObject.layer))!=0)||(victim!=null&&victim(c))){collider=c;point=start;return true;}}
  foreach(RaycastHit h in Physics.SphereCastAll(start,Radius,direction,length,environment|targets,QueryTriggerInteraction.Collide)){
   if((!h.collider.isTrigger&&(environment&(1<<h.collider.gameObject.layer))!=0)||(victim!=null&&victim(h.collider))){if(h.distance<limit){limit=h.distance;collider=h.collider;point=h.point;}}}
  return collider!=null;}
 /// <summary>
 /// Meshes, materials and textures created at runtime are not released with the GameObject, so they
 /// are destroyed here.
 /// </summary>
 void OnDestroy(){if(_material!=null)Destroy(_material);if(_texture!=null)Destroy(_texture);if(_crystalMaterial!=null)Destroy(_crystalMaterial);if(_crystalMesh!=null)Destroy(_crystalMesh);}
}}
