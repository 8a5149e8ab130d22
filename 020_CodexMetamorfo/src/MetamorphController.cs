/*
 * Gives the local character an alternate body that is only visual, and resolves the melee hits
 * that body lands. VisualLease hides the native renderers and either spawns a checked prefab or
 * builds a GiantMirror, a scaled copy of the native mesh hierarchy that follows the native bones
 * each Tick. ThoughtPose can then drive that mirror's copied bones from a second animated
 * skeleton. ThoughtRules and WolfDashClock are timers that the caller advances with frame deltas.
 * TrollStrike collects hitbox targets in a cone in front of the owner and hands each one to the
 * contact-hit routine once.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace CodexMetamorfo
{
    /// <summary>
    /// Each pair holds a mirror copy bone (key) and the animated bone (value) whose local pose it
    /// takes.
    /// </summary>
    internal sealed class ThoughtPose{readonly List<KeyValuePair<Transform,Transform>>bones=new List<KeyValuePair<Transform,Transform>>();
        internal int Count{get{return bones.Count;}}
        /// <summary>
        /// Bones are matched by their path under each skeleton root; the source root itself has an
        /// empty path and maps to the animated root. Source bones the mirror never copied, or with
        /// no counterpart at that path, are skipped. The constructor throws only when no bone pairs
        /// up at all.
        /// </summary>
        internal ThoughtPose(GiantMirror mirror,Transform sourceSkeleton,Transform animatedSkeleton){if(sourceSkeleton==null||animatedSkeleton==null)throw new InvalidOperationException("Native human skeleton missing");foreach(Transform item in sourceSkeleton.GetComponentsInChildren<Transform>(true)){Transform copy=mirror.CopyTransform(item);if(copy==null)continue;string path=Relative(sourceSkeleton,item);Transform animated=path.Length==0?animatedSkeleton:animatedSkeleton.Find(path);if(animated!=null)bones.Add(new KeyValuePair<Transform,Transform>(copy,animated));}if(bones.Count==0)throw new InvalidOperationException("Native sitting/manifestation rigs do not match");}
        /// <summary>
        /// Walks up from the item to the root, collecting names, then reverses them. A bone at
        /// Hips/Spine under the root yields "Hips/Spine", and the root itself yields "".
        /// </summary>
        private static string Relative(Transform root,Transform item){List<string>names=new List<string>();while(item!=root&&item!=null){names.Add(item.name);item=item.parent;}names.Reverse();return string.Join("/",names.ToArray());}
        /// <summary>
        /// Copies local values rather than world ones, so the mirror's scaled root still sizes the
        /// pose. If GiantMirror.Tick runs after this, it overwrites these bones with the native
        /// pose.
        /// </summary>
        internal void Tick(){foreach(var pair in bones){if(pair.Key!=null&&pair.Value!=null){pair.Key.localPosition=pair.Value.localPosition;pair.Key.localRotation=pair.Value.localRotation;pair.Key.localScale=pair.Value.localScale;}}}
    }
    /// <summary>
    /// A timed state with three marks: it ends after Duration seconds of unpaused time, or when the
    /// last mark is used up.
    /// </summary>
    public sealed class ThoughtRules
    {
        public const float Duration=30f,Radius=40f,HitInterval=.75f;
        float nextHit,lanceReady,waveReady;
        public bool Active{get;private set;}public int Marks{get;private set;}public float Elapsed{get;private set;}
        /// <summary>
        /// Zeroing every ready time makes both attacks and the first hit available at once.
        /// </summary>
        public void Begin(){Active=true;Marks=3;Elapsed=0;nextHit=lanceReady=waveReady=0;}
        /// <summary>
        /// Returns true only on the call that crosses Duration. For example, Elapsed 29.9 with dt
        /// 0.2 gives 30.1, which ends the state and returns true; later calls return false because
        /// Active is false. Invalid or negative deltas are ignored.
        /// </summary>
        public bool Tick(float dt,bool paused){if(!Active||paused||float.IsNaN(dt)||float.IsInfinity(dt)||dt<0)return false;Elapsed+=dt;if(Elapsed<Duration)return false;End();return true;}
        /// <summary>
        /// Counts at most one mark per HitInterval. A hit at 1.0 s sets nextHit to 1.75, so a hit
        /// at 1.5 s is refused. The third accepted hit ends the state.
        /// </summary>
        public bool Hit(bool direct,bool valid){if(!Active||!direct||!valid||Elapsed<nextHit)return false;nextHit=Elapsed+HitInterval;Marks--;if(Marks==0)Active=false;return true;}
        /// <summary>
        /// Index 0 is the lance and index 1 the wave; any other index is never available.
        /// </summary>
        public bool CanAttack(int index){return Active&&(index==0?Elapsed>=lanceReady:index==1&&Elapsed>=waveReady);}
        /// <summary>
        /// Consumes the attack and starts its cooldown: 1.25 s for the lance, 8 s for the wave.
        /// </summary>
        public bool Attack(int index){if(!CanAttack(index))return false;if(index==0&&Elapsed>=lanceReady){lanceReady=Elapsed+1.25f;return true;}if(index==1&&Elapsed>=waveReady){waveReady=Elapsed+8f;return true;}return false;}
        public void End(){Active=false;}
    }
    /// <summary>
    /// Finds, checks and caches the troll visual prefab.
    /// </summary>
    internal static class TrollAssets
    {
        internal const string AssetPath="Assets/Generated/Metamorph/Troll.prefab";
        /// <summary>
        /// owned is true only when this class loaded the bundle from disk, so Release never unloads
        /// a bundle that was already loaded elsewhere.
        /// </summary>
        static AssetBundle bundle;static bool owned;
        internal static GameObject Prefab{get;private set;}
        internal static void Load(string folder)
        {
            if(Prefab!=null)return;
            // The break leaves only the inner loop, so a later loaded bundle that also has the
            // path replaces an earlier one.
            foreach(AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())foreach(string asset in loaded.GetAllAssetNames())if(string.Equals(asset,AssetPath,StringComparison.OrdinalIgnoreCase)){bundle=loaded;break;}
            // Falls back to the "morph_troll" file in the given folder.
            if(bundle==null){bundle=AssetBundle.LoadFromFile(System.IO.Path.Combine(folder,"morph_troll"));owned=true;}
            if(bundle==null)throw new System.IO.IOException("Troll animation bundle unavailable");
            GameObject prefab=bundle.LoadAsset<GameObject>(AssetPath);
            // The prefab must carry no scripts, since it is spawned only as a visual.
            if(prefab==null||prefab.GetComponentsInChildren<MonoBehaviour>(true).Length!=0)throw new InvalidOperationException("Troll model missing or contains gameplay scripts");
            Animation animation=prefab.GetComponentInChildren<Animation>(true);
            // Each required clip must exist and last from 0.1 to 15 seconds.
            foreach(string clip in new[]{"Idle","Walk","Attack0","Attack3"})if(animation==null||animation[clip]==null||animation[clip].length<.1f||animation[clip].length>15f)throw new InvalidOperationException("Missing or invalid original troll clip: "+clip);
            // Prefab is set only after every check passes, so a failed load leaves it null and the
            // next Load tries again.
            Prefab=prefab;
        }
        /// <summary>
        /// Unload(false) drops the bundle but leaves objects already loaded from it alive.
        /// </summary>
        internal static void Release(){Prefab=null;if(owned&&bundle!=null)bundle.Unload(false);bundle=null;owned=false;}
    }
    /// <summary>
    /// Resolves melee contact for the troll and wolf attacks: a horizontal cone of given reach and
    /// half-angle, limited in height.
    /// </summary>
    internal static class TrollStrike
    {
        internal static void Apply(MorphController source,Character owner,int attack)
        {
            // Troll reach is 3.5 m, with a 75° half-angle (a 150° arc) and 2.8 m of vertical
            // tolerance.
            Release(source,owner,MorphRules.Damage(attack),MorphRules.Impact(attack),3.5f,75f,2.8f,"Troll"+attack);
        }
        internal static void ApplyWolf(MorphController source,Character owner)
        {
            // The wolf bite uses fixed damage 80 and impact 35, over a narrower 2.2 m, 50° and 1.8
            // m cone.
            Release(source,owner,80f,35f,2.2f,50f,1.8f,"WolfBite");
        }
        static void Release(MorphController source,Character owner,float damage,float impact,float reach,float angle,float height,string label)
        {
            // Only the local player's own living character resolves hits, and nothing happens when
            // damage is zero or less.
            if(owner==null||!owner.Alive||!owner.IsPhotonPlayerLocal||owner.TargetingSystem==null||damage<=0f)return;
            // A character often has several hitbox colliders; the set makes sure each is struck
            // once per attack.
            HashSet<Character>targets=new HashSet<Character>();Vector3 center=owner.CenterPosition;
            // Trigger colliders are included because hitboxes may be triggers.
            Collider[]hits=Physics.OverlapSphere(center,reach,LayerMask.GetMask("Hitbox"),QueryTriggerInteraction.Collide);
            // A target at (2, 0, 2) relative to the owner, with forward +z, is 2.83 m away flat
            // and 45° off: inside the troll cone but beyond the wolf's 2.2 m. Environment geometry
            // in between also rejects it. The hit direction falls back to the owner's forward when
            // the target is almost at the centre.
            for(int i=0;i<hits.Length;i++){Character candidate=hits[i].GetComponentInParent<Hitbox>()?.OwnerChar;if(candidate==null||candidate==owner||!candidate.Alive||candidate.IsLocalPlayer||!candidate.gameObject.activeInHierarchy||candidate.Faction==owner.Faction||!owner.TargetingSystem.IsTargetable(candidate)||targets.Contains(candidate))continue;Vector3 delta=candidate.CenterPosition-center;Vector3 flat=new Vector3(delta.x,0,delta.z);if(flat.magnitude>reach||Mathf.Abs(delta.y)>height||Vector3.Angle(owner.transform.forward,flat)>angle||Physics.Linecast(center,candidate.CenterPosition,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore))continue;targets.Add(candidate);bool blocked=CodexCombat.MetamorfoPhysicalContactHit.Apply(source,owner,candidate,damage,delta.sqrMagnitude>0.001f?delta.normalized:owner.transform.forward,impact,true);Plugin.Log.LogMessage("[Metamorfo] CONTACT "+label+";target="+(string)candidate.UID+";baseDamage="+damage+";impact="+impact+";blocked="+blocked);}
        }
    }
    /// <summary>
    /// Owns one substitute visual for a character and restores the native renderers when disposed.
    /// </summary>
    public sealed class VisualLease:IDisposable
    {
        /// <summary>
        /// At most one of spawnedVisual and giant is set; every form method refuses to run once
        /// VisualRoot exists.
        /// </summary>
        readonly Transform owner;GameObject spawnedVisual;GiantMirror giant;bool disposed;
        public GameObject VisualRoot{get{return spawnedVisual!=null?spawnedVisual:giant?.Root;}}
        /// <summary>
        /// Holds each native renderer's forceRenderingOff value from before it was first hidden.
        /// </summary>
        readonly Dictionary<Renderer,bool>masks=new Dictionary<Renderer,bool>();
        public VisualLease(Transform owner){this.owner=owner;}
        /// <summary>
        /// Spawns the prefab under the owner at its origin and makes it inert: colliders off,
        /// bodies kinematic with no gravity, animations not autoplaying, and skinned meshes not
        /// updating off screen. It then hides the native renderers.
        /// </summary>
        public void Troll(GameObject prefab,Renderer[]native){if(disposed||VisualRoot!=null||prefab==null)throw new InvalidOperationException("Invalid troll lease");if(prefab.GetComponentsInChildren<MonoBehaviour>(true).Length!=0)throw new InvalidOperationException("Troll prefab must not contain gameplay scripts");spawnedVisual=UnityEngine.Object.Instantiate(prefab,owner,false);spawnedVisual.name="Codex_Metamorfo_Troll_Visual";spawnedVisual.transform.localPosition=Vector3.zero;spawnedVisual.transform.localRotation=Quaternion.identity;foreach(Collider collider in spawnedVisual.GetComponentsInChildren<Collider>(true))collider.enabled=false;foreach(Rigidbody body in spawnedVisual.GetComponentsInChildren<Rigidbody>(true)){body.isKinematic=true;body.useGravity=false;}foreach(Animation animation in spawnedVisual.GetComponentsInChildren<Animation>(true)){animation.playAutomatically=false;animation.cullingType=AnimationCullingType.BasedOnRenderers;}foreach(SkinnedMeshRenderer skinned in spawnedVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true))skinned.updateWhenOffscreen=false;Refresh(native);}
        /// <summary>
        /// The mirror is 1.5× the native size. Refresh must run before the count check, because it
        /// fills the mirror. Tick then poses the copies at once.
        /// </summary>
        public void Giant(Renderer[]native){if(disposed||VisualRoot!=null)throw new InvalidOperationException("Invalid giant lease");giant=new GiantMirror(owner,1.5f);Refresh(native);if(giant.RendererCount==0)throw new InvalidOperationException("No native mesh renderers to enlarge");Tick();}
        /// <summary>
        /// Wolf and Raven reuse the troll spawn path with the same checks and only rename the root.
        /// </summary>
        public void Wolf(GameObject prefab,Renderer[]native){Troll(prefab,native);VisualRoot.name="Codex_Metamorfo_Wolf_Visual";}
        public void Raven(GameObject prefab,Renderer[]native){Troll(prefab,native);VisualRoot.name="Codex_Metamorfo_Raven_Visual";}
        public void Refresh(Renderer[] native)
        {
            // Skips renderers under VisualRoot so the spawned or mirrored meshes stay visible. The
            // original flag is stored only on first sight, so repeated calls never record the
            // forced true. New renderers can be hidden by calling this again.
            if(disposed)return;foreach(Renderer renderer in native){if(renderer==null)continue;if(VisualRoot!=null&&renderer.transform.IsChildOf(VisualRoot.transform))continue;if(!masks.ContainsKey(renderer))masks.Add(renderer,renderer.forceRenderingOff);if(giant!=null)giant.Add(renderer,masks[renderer]);renderer.forceRenderingOff=true;}
        }
        /// <summary>
        /// Hiding is reapplied each frame in case something else turned a native renderer back on,
        /// and the spawned visual is pinned back to the owner's origin.
        /// </summary>
        public void Tick(){if(disposed)return;foreach(var pair in masks)if(pair.Key!=null)pair.Key.forceRenderingOff=true;if(spawnedVisual!=null){spawnedVisual.transform.localPosition=Vector3.zero;spawnedVisual.transform.localRotation=Quaternion.identity;}if(giant!=null)giant.Tick();}
        /// <summary>
        /// Runs once; later calls do nothing. Each surviving native renderer gets back the flag
        /// stored in masks.
        /// </summary>
        public void Dispose(){if(disposed)return;disposed=true;if(spawnedVisual!=null){VisualDestroy.Remove(spawnedVisual);spawnedVisual=null;}if(giant!=null)giant.Dispose();giant=null;foreach(var pair in masks)if(pair.Key!=null)pair.Key.forceRenderingOff=pair.Value;masks.Clear();}
    }
    /// <summary>
    /// Builds a scaled copy of the character's mesh hierarchy that follows the native bones.
    /// </summary>
    public sealed class GiantMirror:IDisposable
    {
        /// <summary>
        /// OriginallyHidden keeps a renderer that was already hidden before the lease hidden in the
        /// copy.
        /// </summary>
        sealed class MeshPair{public Renderer Source;public Renderer Copy;public bool OriginallyHidden;}
        readonly Transform sourceRoot;public GameObject Root{get;private set;}
        /// <summary>
        /// Returns null for bones that were never copied.
        /// </summary>
        internal Transform CopyTransform(Transform source){Transform result;return source!=null&&pose.TryGetValue(source,out result)?result:null;}
        internal Renderer CopyRenderer(Renderer source){MeshPair pair;return source!=null&&meshes.TryGetValue(source,out pair)?pair.Copy:null;}
        readonly Dictionary<Transform,Transform>pose=new Dictionary<Transform,Transform>();
        readonly Dictionary<Renderer,MeshPair>meshes=new Dictionary<Renderer,MeshPair>();
        public int RendererCount{get{return meshes.Count;}}
        /// <summary>
        /// Root is parented to the source and scaled by factor, so copied local poses beneath it
        /// come out enlarged. The source root maps to Root.
        /// </summary>
        public GiantMirror(Transform source,float factor){sourceRoot=source;Root=new GameObject("Codex_Metamorfo_Giant_Visual");Root.transform.SetParent(source,false);Root.transform.localScale=Vector3.one*factor;pose.Add(source,Root.transform);}
        Transform Map(Transform source)
        {
            // Existing copies are reused, so shared bones and parents are created only once.
            if(source==null)return null;Transform result;if(pose.TryGetValue(source,out result))return result;
            // Refuses any transform outside the source hierarchy, so the copy never reaches past
            // the character.
            if(!source.IsChildOf(sourceRoot))throw new InvalidOperationException("Visual bone outside local character: "+source.name);
            // Maps the parent first, recursively, so each copy is created under its copied parent
            // up to Root.
            Transform parent=Map(source.parent);GameObject copy=new GameObject(source.name);copy.layer=source.gameObject.layer;copy.transform.SetParent(parent,false);pose.Add(source,copy.transform);return copy.transform;
        }
        public void Add(Renderer source,bool hidden)
        {
            // Renderers already copied, and meshless ones, are ignored.
            if(source==null||meshes.ContainsKey(source))return;Renderer copy;GameObject gameObject=Map(source.transform).gameObject;
            // The skinned copy binds to the mirrored bones, so the mesh deforms with the copied
            // pose. Its bounds and blend-shape weights are taken from the source.
            if(source is SkinnedMeshRenderer sourceSkinned){if(sourceSkinned.sharedMesh==null)return;SkinnedMeshRenderer skinned=gameObject.AddComponent<SkinnedMeshRenderer>();skinned.sharedMesh=sourceSkinned.sharedMesh;skinned.rootBone=Map(sourceSkinned.rootBone);Transform[]original=sourceSkinned.bones;Transform[]bones=new Transform[original.Length];for(int i=0;i<original.Length;i++)bones[i]=Map(original[i]);skinned.bones=bones;skinned.localBounds=sourceSkinned.localBounds;skinned.updateWhenOffscreen=false;skinned.quality=sourceSkinned.quality;for(int i=0;i<sourceSkinned.sharedMesh.blendShapeCount;i++)skinned.SetBlendShapeWeight(i,sourceSkinned.GetBlendShapeWeight(i));copy=skinned;}
            else if(source is MeshRenderer){MeshFilter sourceFilter=source.GetComponent<MeshFilter>();if(sourceFilter==null||sourceFilter.sharedMesh==null)return;MeshFilter filter=gameObject.GetComponent<MeshFilter>();if(filter==null)filter=gameObject.AddComponent<MeshFilter>();filter.sharedMesh=sourceFilter.sharedMesh;copy=gameObject.AddComponent<MeshRenderer>();}
            else return;
            // Materials, shadow, probe and sorting settings, and the current property block are
            // copied once here.
            copy.sharedMaterials=source.sharedMaterials;copy.shadowCastingMode=source.shadowCastingMode;copy.receiveShadows=source.receiveShadows;copy.lightProbeUsage=source.lightProbeUsage;copy.reflectionProbeUsage=source.reflectionProbeUsage;copy.sortingLayerID=source.sortingLayerID;copy.sortingOrder=source.sortingOrder;MaterialPropertyBlock block=new MaterialPropertyBlock();source.GetPropertyBlock(block);copy.SetPropertyBlock(block);
            meshes.Add(source,new MeshPair{Source=source,Copy=copy,OriginallyHidden=hidden});
        }
        public void Tick()
        {
            // Skips the source root so Root keeps its zero offset and factor scale; copying the
            // root's own local values would replace the scale and add the offset again. Active
            // state is mirrored per bone.
            foreach(var pair in pose){if(pair.Key==sourceRoot||pair.Key==null||pair.Value==null)continue;pair.Value.localPosition=pair.Key.localPosition;pair.Value.localRotation=pair.Key.localRotation;pair.Value.localScale=pair.Key.localScale;if(pair.Value.gameObject.activeSelf!=pair.Key.gameObject.activeSelf)pair.Value.gameObject.SetActive(pair.Key.gameObject.activeSelf);}
            // A copy draws only while its source is enabled, active and was not hidden before.
            // Blend-shape weights are resynced each tick.
            foreach(MeshPair pair in meshes.Values){if(pair.Copy==null)continue;pair.Copy.enabled=pair.Source!=null&&pair.Source.enabled&&pair.Source.gameObject.activeInHierarchy&&!pair.OriginallyHidden;SkinnedMeshRenderer sourceSkinned=pair.Source as SkinnedMeshRenderer;if(sourceSkinned!=null){SkinnedMeshRenderer skinned=pair.Copy as SkinnedMeshRenderer;if(skinned!=null&&sourceSkinned.sharedMesh!=null){for(int i=0;i<sourceSkinned.sharedMesh.blendShapeCount;i++)skinned.SetBlendShapeWeight(i,sourceSkinned.GetBlendShapeWeight(i));}}}
        }
        /// <summary>
        /// Destroying Root removes every copy with it; the maps are cleared so no stale entries
        /// remain.
        /// </summary>
        public void Dispose(){if(Root!=null){VisualDestroy.Remove(Root);Root=null;}pose.Clear();meshes.Clear();}
    }
    /// <summary>
    /// Deactivates at once, because Destroy only takes effect at the end of the frame.
    /// DestroyImmediate is used outside play mode.
    /// </summary>
    internal static class VisualDestroy{internal static void Remove(GameObject value){value.SetActive(false);if(Application.isPlaying)UnityEngine.Object.Destroy(value);else UnityEngine.Object.DestroyImmediate(value);}}
    /// <summary>
    /// Loads the wolf prefab the same way as TrollAssets, falling back to the "morph_wolf" file.
    /// </summary>
    internal static class WolfAssets
    {
        internal const string AssetPath="Assets/Generated/MetamorphWolf.prefab";
        static AssetBundle bundle;static bool owned;
        internal static GameObject Prefab{get;private set;}
        internal static void Load(string folder)
        {
            if(Prefab!=null)return;
            foreach(AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())foreach(string asset in loaded.GetAllAssetNames())if(string.Equals(asset,AssetPath,StringComparison.OrdinalIgnoreCase)){bundle=loaded;break;}
            if(bundle==null){bundle=AssetBundle.LoadFromFile(System.IO.Path.Combine(folder,"morph_wolf"));owned=true;}
            if(bundle==null)throw new System.IO.IOException("Wolf animation bundle unavailable");
            GameObject prefab=bundle.LoadAsset<GameObject>(AssetPath);
            // Colliders are rejected too, not just scripts.
            if(prefab==null||prefab.GetComponentsInChildren<MonoBehaviour>(true).Length!=0||prefab.GetComponentsInChildren<Collider>(true).Length!=0)throw new InvalidOperationException("Wolf visual missing or contains gameplay components");
            Animation animation=prefab.GetComponentInChildren<Animation>(true);
            // Each required clip must last more than 0.1 s and at most 5 s.
            foreach(string clip in new[]{"Idle","Run","Bite"})if(animation==null||animation[clip]==null||animation[clip].length<=.1f||animation[clip].length>5f)throw new InvalidOperationException("Missing original wolf clip:"+clip);
            Prefab=prefab;
        }
        /// <summary>
        /// Unloads only a bundle this class loaded itself.
        /// </summary>
        internal static void Release(){Prefab=null;if(owned&&bundle!=null)bundle.Unload(false);bundle=null;owned=false;}
    }
    /// <summary>
    /// Times a short dash and the cooldown that follows it.
    /// </summary>
    public sealed class WolfDashClock
    {
        public const float Duration=.5f,Distance=4f,Recovery=4f;
        public float Remaining{get;private set;}public float Cooldown{get;private set;}
        /// <summary>
        /// A dash can start only when no dash is running and the cooldown has run out.
        /// </summary>
        public bool CanStart{get{return Remaining<=0&&Cooldown<=0;}}
        /// <summary>
        /// The 4 s cooldown starts with the dash, so it overlaps the 0.5 s dash.
        /// </summary>
        public bool Begin(){if(!CanStart)return false;Remaining=Duration;Cooldown=Recovery;return true;}
        /// <summary>
        /// Returns the distance to move this step, 8 m/s over only the part of the step the dash is
        /// still active, capped at 0.8. An elapsed of 0.02 gives 0.16, and 0.2 gives 1.6 capped to
        /// 0.8. Paused or invalid steps advance no timer.
        /// </summary>
        public float Step(float elapsed,bool paused){if(paused||elapsed<=0||float.IsNaN(elapsed)||float.IsInfinity(elapsed))return 0;Cooldown=Math.Max(0,Cooldown-elapsed);float active=Math.Min(elapsed,Remaining);Remaining=Math.Max(0,Remaining-elapsed);return Math.Min(.8f,active*Distance/Duration);}
        /// <summary>
        /// CancelDash stops movement but keeps the cooldown; End clears both.
        /// </summary>
        public void CancelDash(){Remaining=0;}public void End(){Remaining=Cooldown=0;}
    }
}
