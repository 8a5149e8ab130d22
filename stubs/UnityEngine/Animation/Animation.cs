// Stand-in for the legacy UnityEngine.Animation and AnimationState: named clip states whose time advances with game time while they play.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1, BasedOnClipBounds = 2, BasedOnUserBounds = 3 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum QueueMode { CompleteOthers = 0, PlayNow = 2 }
    public enum AnimationBlendMode { Blend = 0, Additive = 1 }

    public class TrackedReference { }

    public sealed class AnimationState : TrackedReference
    {
        internal Animation owner;
        public string name { get; set; }
        public AnimationClip clip { get; internal set; }
        public bool enabled { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; }
        public int layer { get; set; }
        public WrapMode wrapMode { get; set; }
        public AnimationBlendMode blendMode { get; set; }
        public float length { get { return clip != null ? clip.length : 0f; } }
        public float normalizedTime { get { return length > 0f ? time / length : 0f; } set { time = value * length; } }
        public float normalizedSpeed { get { return length > 0f ? speed / length : 0f; } set { speed = value * length; } }
        internal AnimationState Copy(Animation newOwner) { var s = (AnimationState)MemberwiseClone(); s.owner = newOwner; return s; }
    }

    public sealed class Animation : Behaviour, IEnumerable, IFrameTick
    {
        private List<AnimationState> states = new List<AnimationState>();

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public AnimationCullingType cullingType { get; set; }
        public bool animatePhysics { get; set; }
        public Bounds localBounds { get; set; }
        public bool isPlaying { get { return states.Any(s => s.enabled); } }

        public AnimationState this[string name] { get { return states.FirstOrDefault(s => s.name == name); } }
        public IEnumerator GetEnumerator() { return states.ToList().GetEnumerator(); }
        public int GetClipCount() { return states.Count; }
        public AnimationClip GetClip(string name) { return this[name]?.clip; }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) return;
            RemoveClip(newName);
            states.Add(new AnimationState { owner = this, name = newName, clip = clip, wrapMode = clip.wrapMode });
        }
        /// <summary>
        /// The frame range is ignored in this stub, and the whole clip is added under the new name;
        /// Unity plays only the frames from firstFrame to lastFrame.
        /// </summary>
        public void AddClip(AnimationClip clip, string newName, int firstFrame, int lastFrame) { AddClip(clip, newName); }
        public void RemoveClip(string clipName) { states.RemoveAll(s => s.name == clipName); }
        public void RemoveClip(AnimationClip clip) { states.RemoveAll(s => s.clip == clip); }

        private void Awake()
        {
            if (clip != null && this[clip.name] == null) AddClip(clip, clip.name);
        }
        private void OnEnable()
        {
            if (playAutomatically && clip != null && !isPlaying) Play();
        }

        public bool Play() { return clip != null && Play(clip.name); }
        /// <summary>
        /// The play mode is ignored in this stub, and only other states on the default clip's layer
        /// stop; Unity applies StopAll when it is given.
        /// </summary>
        public bool Play(PlayMode mode) { return Play(); }
        public bool Play(string animation) { return Play(animation, PlayMode.StopSameLayer); }
        public bool Play(string animation, PlayMode mode)
        {
            AnimationState state = this[animation];
            if (state == null)
            {
                Debug.LogWarning("The AnimationClip '" + animation + "' used by the Animation component '" + name + "' must be marked as Legacy.");
                return false;
            }
            foreach (AnimationState s in states)
                if (s != state && (mode == PlayMode.StopAll || s.layer == state.layer)) { s.enabled = false; s.time = 0f; s.weight = 0f; }
            if (!state.enabled) state.time = 0f;
            state.enabled = true;
            state.weight = 1f;
            return true;
        }
        public void CrossFade(string animation) { CrossFade(animation, 0.3f, PlayMode.StopSameLayer); }
        public void CrossFade(string animation, float fadeLength) { CrossFade(animation, fadeLength, PlayMode.StopSameLayer); }
        // The fade is not modelled: the target state plays at once; other states of its layer stop.
        public void CrossFade(string animation, float fadeLength, PlayMode mode)
        {
            AnimationState state = this[animation];
            bool wasPlaying = state != null && state.enabled;
            float keep = state != null ? state.time : 0f;
            if (Play(animation, mode) && wasPlaying) state.time = keep;
        }
        public AnimationState CrossFadeQueued(string animation, float fadeLength = 0.3f, QueueMode queue = QueueMode.CompleteOthers, PlayMode mode = PlayMode.StopSameLayer)
        {
            // The queue mode is ignored in this stub, and the cross-fade starts at once; Unity
            // waits for the queue condition and gives back a new copy of the state.
            CrossFade(animation, fadeLength, mode);
            return this[animation];
        }
        public AnimationState PlayQueued(string animation, QueueMode queue = QueueMode.CompleteOthers, PlayMode mode = PlayMode.StopSameLayer)
        {
            // The queue mode is ignored in this stub, and the state plays at once; Unity starts a
            // queued copy of the state once the others complete.
            Play(animation, mode);
            return this[animation];
        }
        public void Blend(string animation, float targetWeight = 1f, float fadeLength = 0.3f)
        {
            AnimationState state = this[animation];
            if (state == null) return;
            // The fade length is ignored in this stub, and the weight is set at once; Unity moves
            // the weight toward its target over fadeLength seconds.
            state.enabled = targetWeight > 0f;
            state.weight = targetWeight;
        }
        public void Stop() { foreach (AnimationState s in states) { s.enabled = false; s.time = 0f; } }
        public void Stop(string name) { AnimationState s = this[name]; if (s != null) { s.enabled = false; s.time = 0f; } }
        public void Rewind() { foreach (AnimationState s in states) s.time = 0f; }
        public void Rewind(string name) { AnimationState s = this[name]; if (s != null) s.time = 0f; }
        public bool IsPlaying(string name) { AnimationState s = this[name]; return s != null && s.enabled; }
        /// <summary>
        /// Sample does nothing in this stub; Unity applies the current state of every animation to
        /// the object.
        /// </summary>
        public void Sample() { }
        public void SyncLayer(int layer) { }

        void IFrameTick.Tick(float deltaTime)
        {
            foreach (AnimationState s in states.ToArray())
            {
                if (!s.enabled) continue;
                float before = s.time;
                s.time += deltaTime * s.speed;
                WrapMode mode = s.wrapMode == WrapMode.Default ? (wrapMode == WrapMode.Default ? s.clip?.wrapMode ?? WrapMode.Default : wrapMode) : s.wrapMode;
                float len = s.length;
                if (len <= 0f) continue;
                if (mode == WrapMode.Loop || mode == WrapMode.PingPong)
                {
                    s.clip.FireEvents(gameObject, before % len, Mathf.Min(before % len + deltaTime * s.speed, len));
                }
                else
                {
                    if (before < len) s.clip.FireEvents(gameObject, before, Mathf.Min(s.time, len));
                    // A clip played once stops at its end; ClampForever holds its last frame.
                    if (s.time >= len && mode != WrapMode.ClampForever) { s.enabled = false; s.time = 0f; }
                }
            }
        }

        internal override void AfterClone()
        {
            states = states.Select(s => s.Copy(this)).ToList();
        }
    }
}
