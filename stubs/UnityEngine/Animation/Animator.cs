// Stand-in for UnityEngine.Animator and its controllers: states named after clips, parameters, an override map that really swaps clips,
// and per-layer playback whose normalized time advances with game time (non-looping states blend back to the layer's default state).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2, BasedOnRenderers = 1 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash { get { return Animator.StringToHash(name); } }
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip clipRef;
        internal float clipWeight;
        public AnimationClip clip { get { return clipRef; } }
        public float weight { get { return clipWeight; } }
    }

    public struct AnimatorStateInfo
    {
        internal int nameHash, pathHash, tag;
        internal float normalized, stateLength, stateSpeed;
        internal bool looping;
        public int shortNameHash { get { return nameHash; } }
        public int fullPathHash { get { return pathHash; } }
        public int tagHash { get { return tag; } }
        public float normalizedTime { get { return normalized; } }
        public float length { get { return stateLength; } }
        public float speed { get { return stateSpeed; } }
        /// <summary>
        /// The multiplier is always 1 in this stub; Unity returns the value of the state's speed
        /// multiplier parameter.
        /// </summary>
        public float speedMultiplier { get { return 1f; } }
        public bool loop { get { return looping; } }
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == nameHash || h == pathHash; }
        public bool IsTag(string tagName) { return Animator.StringToHash(tagName) == tag; }
    }

    public struct AnimatorTransitionInfo
    {
        internal float normalized, fade;
        public float normalizedTime { get { return normalized; } }
        public float duration { get { return fade; } }
    }

    // A state of the controller's state machine: a name on a layer, playing one clip.
    public sealed class AnimatorStateStandIn
    {
        public string name;
        public int layer;
        public AnimationClip clip;
        public string tag = "";
        public bool loop;
    }

    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorStateStandIn> states = new List<AnimatorStateStandIn>();
        internal readonly List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
        internal int layers = 1;

        public RuntimeAnimatorController() { }
        // Stand-in hook: a controller built by the game stand-in; each clip becomes a state of the same name on layer 0, the first is the default.
        public RuntimeAnimatorController(string name, params AnimationClip[] clips)
        {
            this.name = name;
            foreach (AnimationClip c in clips) AddState(c.name, c, 0);
        }
        // Stand-in hook: adds a state (name, clip, layer); the first state of a layer is its default state.
        public void AddState(string stateName, AnimationClip clip, int layer = 0, bool loop = false, string tag = "")
        {
            states.Add(new AnimatorStateStandIn { name = stateName, clip = clip, layer = layer, loop = loop || (clip != null && clip.isLooping), tag = tag ?? "" });
            layers = Math.Max(layers, layer + 1);
        }
        // Stand-in hook: a transition from any state: setting the int parameter to the value cross-fades (fixed time) into the state.
        public void AddTransition(string parameterName, int value, string stateName, float duration = 0.1f)
        {
            AddParameter(parameterName, AnimatorControllerParameterType.Int);
            transitions.Add((Animator.StringToHash(parameterName), value, stateName, duration));
        }
        internal readonly List<(int parameter, int value, string state, float duration)> transitions = new List<(int, int, string, float)>();
        internal virtual IList<(int parameter, int value, string state, float duration)> Transitions { get { return transitions; } }
        // Stand-in hook: declares a parameter of the controller.
        public void AddParameter(string parameterName, AnimatorControllerParameterType type)
        {
            if (declared.All(p => p.name != parameterName)) declared.Add(new AnimatorControllerParameter { name = parameterName, type = type });
        }

        internal virtual IList<AnimatorStateStandIn> States { get { return states; } }
        internal virtual IList<AnimatorControllerParameter> Parameters { get { return declared; } }
        internal virtual int LayerCount { get { return layers; } }
        // The clip that plays for an original clip: itself here, its override in an override controller.
        internal virtual AnimationClip Resolve(AnimationClip original) { return original; }

        public AnimationClip[] animationClips { get { return States.Select(s => Resolve(s.clip)).Where(c => c != null).Distinct().ToArray(); } }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private RuntimeAnimatorController baseController;
        private readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return baseController; }
            set { baseController = value; overrides.Clear(); }
        }

        internal override IList<AnimatorStateStandIn> States { get { return baseController != null ? baseController.States : (IList<AnimatorStateStandIn>)new AnimatorStateStandIn[0]; } }
        internal override IList<AnimatorControllerParameter> Parameters { get { return baseController != null ? baseController.Parameters : (IList<AnimatorControllerParameter>)new AnimatorControllerParameter[0]; } }
        internal override int LayerCount { get { return baseController != null ? baseController.LayerCount : 1; } }
        internal override IList<(int parameter, int value, string state, float duration)> Transitions { get { return baseController != null ? baseController.Transitions : (IList<(int, int, string, float)>)new (int, int, string, float)[0]; } }
        internal override AnimationClip Resolve(AnimationClip original)
        {
            if (original == null) return null;
            AnimationClip inner = baseController != null ? baseController.Resolve(original) : original;
            return overrides.TryGetValue(original, out AnimationClip o) && o != null ? o : inner;
        }

        // The original clips of the base controller.
        private IEnumerable<AnimationClip> Originals()
        {
            return States.Select(s => s.clip).Where(c => c != null).Distinct();
        }
        private AnimationClip Original(string clipName) { return Originals().FirstOrDefault(c => c.name == clipName); }

        public AnimationClip this[string name]
        {
            get { AnimationClip o = Original(name); return o == null ? null : Resolve(o); }
            set { AnimationClip o = Original(name); if (o != null) Set(o, value); }
        }
        public AnimationClip this[AnimationClip clip]
        {
            get { return clip == null ? null : Resolve(clip); }
            set { if (clip != null && Originals().Contains(clip)) Set(clip, value); }
        }
        private void Set(AnimationClip original, AnimationClip replacement)
        {
            if (replacement == null || replacement == original) overrides.Remove(original); else overrides[original] = replacement;
        }

        public int overridesCount { get { return Originals().Count(); } }
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            list.Clear();
            foreach (AnimationClip o in Originals())
                list.Add(new KeyValuePair<AnimationClip, AnimationClip>(o, overrides.TryGetValue(o, out AnimationClip r) ? r : null));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            foreach (var pair in list) if (pair.Key != null && Originals().Contains(pair.Key)) Set(pair.Key, pair.Value);
        }
    }

    public class Animator : Behaviour, IFrameTick
    {
        private class Playing
        {
            public AnimatorStateStandIn state;
            public float time;
        }
        private class Layer
        {
            public Playing current, next;
            public float fadeElapsed, fadeDuration;
            public float weight = 1f;
        }

        private RuntimeAnimatorController controller;
        private Layer[] layerStates = new Layer[0];
        private Dictionary<int, float> floats = new Dictionary<int, float>();
        private Dictionary<int, int> ints = new Dictionary<int, int>();
        private Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private Dictionary<int, string> names = new Dictionary<int, string>();
        private Dictionary<int, AnimatorControllerParameterType> types = new Dictionary<int, AnimatorControllerParameterType>();

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return controller; }
            set
            {
                // A state of the same name keeps playing when the controller is swapped (for example for its override).
                Layer[] old = layerStates;
                controller = value;
                layerStates = new Layer[0];
                EnsureLayers();
                for (int i = 0; i < old.Length && i < layerStates.Length; i++)
                {
                    Playing p = old[i].current;
                    AnimatorStateStandIn same = p == null ? null : FindState(p.state.name, i);
                    if (same != null) layerStates[i].current = new Playing { state = same, time = p.time };
                    // So does a state the layer is blending into.
                    Playing n = old[i].next;
                    AnimatorStateStandIn into = n == null ? null : FindState(n.state.name, i);
                    if (into == null) continue;
                    layerStates[i].next = new Playing { state = into, time = n.time };
                    layerStates[i].fadeElapsed = old[i].fadeElapsed;
                    layerStates[i].fadeDuration = old[i].fadeDuration;
                }
            }
        }
        public Avatar avatar { get; set; }
        public bool isHuman { get { return avatar != null && avatar.isHuman; } }
        public bool isInitialized { get { return controller != null && isActiveAndEnabled; } }
        public bool hasBoundPlayables { get { return controller != null; } }
        public int layerCount { get { return controller == null ? 0 : controller.LayerCount; } }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool keepAnimatorControllerStateOnDisable { get; set; }
        public bool logWarnings { get; set; } = true;
        /// <summary>
        /// Velocity is never set, so it stays zero in this stub; Unity derives it from root motion.
        /// </summary>
        public Vector3 velocity { get; private set; }
        /// <summary>
        /// Root motion deltas are fixed at zero and identity in this stub; Unity gives the root's
        /// movement over the last evaluated frame.
        /// </summary>
        public Vector3 deltaPosition { get { return Vector3.zero; } }
        public Quaternion deltaRotation { get { return Quaternion.identity; } }
        public Vector3 rootPosition { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rootRotation { get { return transform.rotation; } set { transform.rotation = value; } }
        /// <summary>
        /// In this stub a humanoid gets a fixed 1, not the scale of its avatar.
        /// </summary>
        public float humanScale { get { return isHuman ? 1f : 0f; } }

        // The engine's hash of a state or parameter name (CRC-32 of the text).
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                if (controller != null)
                    foreach (AnimatorControllerParameter p in controller.Parameters)
                        list.Add(new AnimatorControllerParameter { name = p.name, type = p.type, defaultBool = GetBool(p.name), defaultFloat = GetFloat(p.name), defaultInt = GetInteger(p.name) });
                foreach (var pair in names)
                    if (list.All(p => p.name != pair.Value)) list.Add(new AnimatorControllerParameter { name = pair.Value, type = types[pair.Key] });
                return list.ToArray();
            }
        }
        public int parameterCount { get { return parameters.Length; } }
        public AnimatorControllerParameter GetParameter(int index) { return parameters[index]; }

        /// <summary>
        /// Setting a name the controller never declared adds it here as a new parameter, which
        /// parameters then lists; Unity warns that the parameter does not exist.
        /// </summary>
        private void Remember(string n, AnimatorControllerParameterType t) { int h = StringToHash(n); names[h] = n; types[h] = t; }
        private void Remember(int h, AnimatorControllerParameterType t) { if (!types.ContainsKey(h)) { types[h] = t; if (!names.ContainsKey(h)) names[h] = "#" + h; } }
        public void SetFloat(string name, float value) { Remember(name, AnimatorControllerParameterType.Float); floats[StringToHash(name)] = value; }
        /// <summary>
        /// Damping is ignored in this stub, and the value is set at once; Unity moves the parameter
        /// toward the value over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) { SetFloat(name, value); }
        public void SetFloat(int id, float value) { Remember(id, AnimatorControllerParameterType.Float); floats[id] = value; }
        /// <summary>
        /// Damping is ignored in this stub, as in the overload that takes a name.
        /// </summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime) { SetFloat(id, value); }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id) { return floats.TryGetValue(id, out float v) ? v : 0f; }
        public void SetBool(string name, bool value) { Remember(name, AnimatorControllerParameterType.Bool); bools[StringToHash(name)] = value; }
        public void SetBool(int id, bool value) { Remember(id, AnimatorControllerParameterType.Bool); bools[id] = value; }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        public bool GetBool(int id) { return bools.TryGetValue(id, out bool v) && v; }
        /// <summary>
        /// Matching transitions start as soon as the value is set, and only int parameters drive
        /// them in this stub; Unity evaluates transitions for every parameter type during its
        /// update.
        /// </summary>
        public void SetInteger(string name, int value) { Remember(name, AnimatorControllerParameterType.Int); ints[StringToHash(name)] = value; Transition(StringToHash(name), value); }
        public void SetInteger(int id, int value) { Remember(id, AnimatorControllerParameterType.Int); ints[id] = value; Transition(id, value); }
        // The controller's transitions on that parameter and value start.
        private void Transition(int id, int value)
        {
            if (controller == null) return;
            foreach (var t in controller.Transitions.ToArray())
                if (t.parameter == id && t.value == value) CrossFadeInFixedTime(t.state, t.duration);
        }
        public int GetInteger(string name) { return GetInteger(StringToHash(name)); }
        public int GetInteger(int id) { return ints.TryGetValue(id, out int v) ? v : 0; }
        /// <summary>
        /// A trigger stays true until ResetTrigger in this stub, because no transition reads or
        /// consumes it; Unity resets a trigger when a transition uses it.
        /// </summary>
        public void SetTrigger(string name) { Remember(name, AnimatorControllerParameterType.Trigger); bools[StringToHash(name)] = true; }
        public void SetTrigger(int id) { Remember(id, AnimatorControllerParameterType.Trigger); bools[id] = true; }
        public void ResetTrigger(string name) { bools[StringToHash(name)] = false; }
        public void ResetTrigger(int id) { bools[id] = false; }

        public float GetLayerWeight(int layerIndex) { EnsureLayers(); return layerIndex < layerStates.Length ? layerStates[layerIndex].weight : 0f; }
        public void SetLayerWeight(int layerIndex, float weight) { EnsureLayers(); if (layerIndex < layerStates.Length) layerStates[layerIndex].weight = weight; }
        /// <summary>
        /// Layer names are made from the index in this stub; Unity returns the names defined in the
        /// controller.
        /// </summary>
        public string GetLayerName(int layerIndex) { return layerIndex == 0 ? "Base Layer" : "Layer " + layerIndex; }
        public int GetLayerIndex(string layerName) { for (int i = 0; i < layerCount; i++) if (GetLayerName(i) == layerName) return i; return -1; }

        // A bone of a humanoid: the descendant named after the bone (also with a rig prefix such as "mixamorig:").
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            // Bones are found by matching transform names in this stub; Unity looks them up
            // through the avatar's bone mapping.
            if (!isHuman || humanBoneId == HumanBodyBones.LastBone) return null;
            string bone = humanBoneId.ToString();
            foreach (Transform t in transform.SelfAndDescendants())
            {
                string n = t.name.Replace(" ", "").Replace("_", "");
                if (string.Equals(n, bone, StringComparison.OrdinalIgnoreCase) || n.EndsWith(":" + bone, StringComparison.OrdinalIgnoreCase)) return t;
            }
            return null;
        }

        private void EnsureLayers()
        {
            int n = layerCount;
            if (layerStates.Length == n) return;
            var fresh = new Layer[n];
            for (int i = 0; i < n; i++)
            {
                fresh[i] = i < layerStates.Length ? layerStates[i] : new Layer();
                if (fresh[i].current == null)
                {
                    AnimatorStateStandIn d = DefaultState(i);
                    if (d != null) fresh[i].current = new Playing { state = d };
                }
            }
            layerStates = fresh;
        }
        private AnimatorStateStandIn DefaultState(int layer) { return controller?.States.FirstOrDefault(s => s.layer == layer); }
        private AnimatorStateStandIn FindState(string stateName, int layer)
        {
            if (controller == null || stateName == null) return null;
            int h = StringToHash(stateName);
            string shortName = stateName.Contains(".") ? stateName.Substring(stateName.LastIndexOf('.') + 1) : stateName;
            return controller.States.FirstOrDefault(s => (layer < 0 || s.layer == layer) && (s.name == shortName || StringToHash(s.name) == h));
        }
        private AnimatorStateStandIn FindState(int hash, int layer)
        {
            return controller?.States.FirstOrDefault(s => (layer < 0 || s.layer == layer) && (StringToHash(s.name) == hash || StringToHash(GetLayerName(s.layer) + "." + s.name) == hash));
        }

        public bool HasState(int layerIndex, int stateID) { return FindState(stateID, layerIndex) != null; }

        public void Play(string stateName) { Play(stateName, -1, float.NegativeInfinity); }
        public void Play(string stateName, int layer) { Play(stateName, layer, float.NegativeInfinity); }
        public void Play(string stateName, int layer, float normalizedTime) { Go(FindState(stateName, layer), stateName, normalizedTime, 0f, false); }
        public void Play(int stateNameHash) { Play(stateNameHash, -1, float.NegativeInfinity); }
        public void Play(int stateNameHash, int layer) { Play(stateNameHash, layer, float.NegativeInfinity); }
        public void Play(int stateNameHash, int layer, float normalizedTime) { Go(FindState(stateNameHash, layer), "#" + stateNameHash, normalizedTime, 0f, false); }
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            AnimatorStateStandIn s = FindState(stateName, layer);
            Go(s, stateName, float.IsNegativeInfinity(fixedTime) ? fixedTime : fixedTime / Mathf.Max(1e-4f, ClipLength(s)), 0f, false);
        }
        public void CrossFade(string stateName, float normalizedTransitionDuration) { CrossFade(stateName, normalizedTransitionDuration, -1, float.NegativeInfinity); }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) { CrossFade(stateName, normalizedTransitionDuration, layer, float.NegativeInfinity); }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset)
        {
            AnimatorStateStandIn s = FindState(stateName, layer);
            Go(s, stateName, normalizedTimeOffset, normalizedTransitionDuration * CurrentLength(s), true);
        }
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            AnimatorStateStandIn s = FindState(stateHashName, layer);
            Go(s, "#" + stateHashName, normalizedTimeOffset, normalizedTransitionDuration * CurrentLength(s), true);
        }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            AnimatorStateStandIn s = FindState(stateName, layer);
            Go(s, stateName, fixedTimeOffset / Mathf.Max(1e-4f, ClipLength(s)), fixedTransitionDuration, true);
        }

        private float ClipLength(AnimatorStateStandIn s) { AnimationClip c = s == null || controller == null ? null : controller.Resolve(s.clip); return c == null ? 1f : Mathf.Max(c.length, 1e-4f); }
        private float CurrentLength(AnimatorStateStandIn target)
        {
            EnsureLayers();
            int layer = target == null ? 0 : target.layer;
            Playing cur = layer < layerStates.Length ? layerStates[layer].current : null;
            return cur == null ? 0f : ClipLength(cur.state);
        }

        private void Go(AnimatorStateStandIn state, string label, float normalizedTime, float fade, bool crossFade)
        {
            if (state == null)
            {
                if (logWarnings) Debug.LogWarning("Animator.GotoState: State could not be found: " + label);
                return;
            }
            EnsureLayers();
            Layer l = layerStates[state.layer];
            float start = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * ClipLength(state);
            if (crossFade && fade > 0f && l.current != null)
            {
                l.next = new Playing { state = state, time = start };
                l.fadeElapsed = 0f;
                l.fadeDuration = fade;
            }
            else
            {
                // Play on the state already playing with no time given keeps its time, as the engine does.
                if (!crossFade && float.IsNegativeInfinity(normalizedTime) && l.current != null && l.current.state == state && l.next == null) return;
                l.current = new Playing { state = state, time = start };
                l.next = null;
            }
        }

        public void Rebind()
        {
            layerStates = new Layer[0];
            EnsureLayers();
        }
        public void Update(float deltaTime) { Advance(deltaTime); }
        void IFrameTick.Tick(float deltaTime) { Advance(deltaTime); }

        private void Advance(float deltaTime)
        {
            if (controller == null) return;
            EnsureLayers();
            float dt = deltaTime * speed;
            for (int i = 0; i < layerStates.Length; i++)
            {
                Layer l = layerStates[i];
                if (l.current != null) Step(l.current, dt);
                if (l.next != null)
                {
                    Step(l.next, dt);
                    l.fadeElapsed += dt;
                    if (l.fadeElapsed >= l.fadeDuration) { l.current = l.next; l.next = null; }
                }
                else if (l.current != null && !l.current.state.loop && dt > 0f && l.current.time >= ClipLength(l.current.state))
                {
                    // A state that is not looping ends by blending back to the layer's default state.
                    AnimatorStateStandIn d = DefaultState(i);
                    // In Unity, a state that has no outgoing transition holds its last frame; this
                    // stub blends back to the default state instead.
                    if (d != null && d != l.current.state)
                    {
                        l.next = new Playing { state = d };
                        l.fadeElapsed = 0f;
                        l.fadeDuration = Mathf.Min(0.25f, ClipLength(l.current.state) * 0.25f);
                    }
                }
            }
        }
        private void Step(Playing p, float dt)
        {
            AnimationClip clip = controller.Resolve(p.state.clip);
            float before = p.time;
            p.time += dt;
            if (!fireEvents || clip == null || clip.length <= 0f) return;
            float len = clip.length;
            if (p.state.loop)
            {
                float a = before % len, b = a + dt;
                clip.FireEvents(gameObject, a, Mathf.Min(b, len));
                if (b > len) clip.FireEvents(gameObject, -1e-6f, b - len);
            }
            else if (before < len) clip.FireEvents(gameObject, before, Mathf.Min(p.time, len));
        }

        private Layer LayerAt(int layerIndex)
        {
            EnsureLayers();
            return layerIndex >= 0 && layerIndex < layerStates.Length ? layerStates[layerIndex] : null;
        }
        private AnimatorStateInfo Info(Playing p)
        {
            if (p == null) return new AnimatorStateInfo();
            float len = ClipLength(p.state);
            return new AnimatorStateInfo
            {
                nameHash = StringToHash(p.state.name),
                pathHash = StringToHash(GetLayerName(p.state.layer) + "." + p.state.name),
                tag = StringToHash(p.state.tag),
                normalized = p.time / len,
                stateLength = len,
                stateSpeed = speed,
                looping = p.state.loop
            };
        }
        private AnimatorClipInfo[] Clips(Playing p, float weight)
        {
            AnimationClip c = p == null || controller == null ? null : controller.Resolve(p.state.clip);
            return c == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clipRef = c, clipWeight = weight } };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return Info(LayerAt(layerIndex)?.current); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return Info(LayerAt(layerIndex)?.next); }
        public bool IsInTransition(int layerIndex) { return LayerAt(layerIndex)?.next != null; }
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            Layer l = LayerAt(layerIndex);
            return l?.next == null ? new AnimatorTransitionInfo() : new AnimatorTransitionInfo { normalized = l.fadeElapsed / Mathf.Max(1e-4f, l.fadeDuration), fade = l.fadeDuration };
        }
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            Layer l = LayerAt(layerIndex);
            if (l == null) return new AnimatorClipInfo[0];
            float w = l.next == null ? 1f : 1f - Mathf.Clamp01(l.fadeElapsed / Mathf.Max(1e-4f, l.fadeDuration));
            return Clips(l.current, w);
        }
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex)
        {
            Layer l = LayerAt(layerIndex);
            if (l?.next == null) return new AnimatorClipInfo[0];
            return Clips(l.next, Mathf.Clamp01(l.fadeElapsed / Mathf.Max(1e-4f, l.fadeDuration)));
        }
        public int GetCurrentAnimatorClipInfoCount(int layerIndex) { return GetCurrentAnimatorClipInfo(layerIndex).Length; }
        public int GetNextAnimatorClipInfoCount(int layerIndex) { return GetNextAnimatorClipInfo(layerIndex).Length; }

        /// <summary>
        /// Playback mode is not modelled in this stub; Unity replays recorded frames between
        /// StartPlayback and StopPlayback.
        /// </summary>
        public void StartPlayback() { }
        public void StopPlayback() { }

        internal override void AfterClone()
        {
            floats = new Dictionary<int, float>(floats);
            ints = new Dictionary<int, int>(ints);
            bools = new Dictionary<int, bool>(bools);
            names = new Dictionary<int, string>(names);
            types = new Dictionary<int, AnimatorControllerParameterType>(types);
            layerStates = new Layer[0];
        }
    }
}
