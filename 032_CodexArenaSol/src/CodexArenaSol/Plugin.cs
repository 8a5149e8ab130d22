/*
 * Builds a glowing artificial sun above one arena floor and shows it only while a local player is
 * near and above it. Update polls four times a second. HasViewer decides visibility, TryBuild
 * creates the sun once the floor answers a downward raycast, and Cleanup removes everything when
 * the scene changes, the floor disappears or the plugin is destroyed.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace CodexArenaSol { [BepInPlugin("codex.outward.arena.sol","Codex - Sol Artificial da Arena","1.0.0")] [BepInDependency("codex.outward.sala.preto.teste", BepInDependency.DependencyFlags.HardDependency)] public sealed class Plugin : BaseUnityPlugin {
 /// <summary>
 /// _support is the floor collider the sun was placed on. _players is a reused buffer for the
 /// character query.
 /// </summary>
 private GameObject _root; private Collider _support; private float _nextScan,_nextBuild; private List<Character> _players=new List<Character>();
 /// <summary>
 /// Additive loads are ignored so that extra sub-scenes do not tear down a sun that is already
 /// built.
 /// </summary>
 void Awake(){SceneManager.sceneLoaded+=SceneLoaded;Logger.LogMessage("[ArenaSol] 1.0.0;sol sempre aceso,18m acima do piso,alcance60m;sem alterar cidade/combate/ciclo de horario.");} void SceneLoaded(Scene s,LoadSceneMode m){if(m==LoadSceneMode.Additive)return;Cleanup();_nextScan=0;_nextBuild=0;}
 /// <summary>
 /// Unscaled time keeps polling running while game time is paused. Build attempts are limited to
 /// one every two seconds. If the floor collider is destroyed, _support compares as null, and the
 /// sun is removed so it can be rebuilt later.
 /// </summary>
 void Update(){if(Time.unscaledTime<_nextScan)return;_nextScan=Time.unscaledTime+.25f;string scene=SceneManager.GetActiveScene().name;if(scene!=SolarDesign.SceneName){Cleanup();return;}if(_root!=null&&_support==null)Cleanup();bool visible=HasViewer(scene);if(_root==null&&visible&&Time.unscaledTime>=_nextBuild){_nextBuild=Time.unscaledTime+2;TryBuild();}if(_root!=null&&_root.activeSelf!=visible)_root.SetActive(visible);}
 /// <summary>
 /// Characters within 260 m of a point at height 255 over the arena are gathered, and each is then
 /// filtered by SolarDesign.Visible.
 /// </summary>
 bool HasViewer(string scene){CharacterManager m=CharacterManager.Instance;if(m==null)return false;_players.Clear();m.FindCharactersInRange(new Vector3(SolarDesign.WorldX,255,SolarDesign.WorldZ),260f,ref _players);foreach(Character c in _players)if(c!=null&&SolarDesign.Visible(scene,c.IsLocalPlayer,c.transform.position.x,c.transform.position.y,c.transform.position.z))return true;return false;}
 /// <summary>
 /// A 35 m ray cast down from y 280 only reaches floor points between 245 and 280. The sun sits
 /// Height (18 m) above the hit. The root starts inactive until Update shows it. Any failure
 /// removes the partial object and delays the next retry by ten seconds.
 /// </summary>
 void TryBuild(){GameObject f=GameObject.Find(SolarDesign.FloorName);Collider col=f==null?null:f.GetComponent<Collider>();if(col==null||!col.enabled||!f.activeInHierarchy)return;Ray r=new Ray(new Vector3(SolarDesign.WorldX,280,SolarDesign.WorldZ),Vector3.down);RaycastHit h;if(!col.Raycast(r,out h,35f)||h.point.y<=220)return;try{_root=new GameObject("Codex_Arena_Sol_Artificial");SceneManager.MoveGameObjectToScene(_root,f.scene);_root.SetActive(false);_root.transform.position=h.point+Vector3.up*SolarDesign.Height;_support=col;_root.AddComponent<SolarVisual>().Build();Logger.LogMessage("[ArenaSol] PRONTO;centro="+_root.transform.position+";piso="+col.name+";luz pontual60m/intensidade3.2,sem sombras;sempre aceso na arena;oculto no tutorial inferior.");}catch(Exception e){Cleanup();_nextBuild=Time.unscaledTime+10;Logger.LogError("[ArenaSol] Falha isolada na iluminacao;cidade preservada: "+e);}}
 /// <summary>
 /// ReleaseAssets runs before Destroy because runtime meshes, materials and textures are separate
 /// assets that are not freed together with the GameObject.
 /// </summary>
 void Cleanup(){if(_root!=null){_root.SetActive(false);SolarVisual visual=_root.GetComponent<SolarVisual>();if(visual!=null)visual.ReleaseAssets();Destroy(_root);}_root=null;_support=null;_players.Clear();} void OnDestroy(){SceneManager.sceneLoaded-=SceneLoaded;Cleanup();}
}}
