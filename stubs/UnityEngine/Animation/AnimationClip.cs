// Stand-in for UnityEngine.AnimationClip, AnimationEvent, Avatar and HumanBodyBones: clip facts (name, length, humanoid, loop, events), no curves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public class Motion : Object
    {
        public bool isLooping { get { return this is AnimationClip c && (c.wrapMode == WrapMode.Loop || c.loopTime); } }
    }

    public sealed class AnimationClip : Motion
    {
        private AnimationEvent[] clipEvents = new AnimationEvent[0];

        public AnimationClip() { }
        // Stand-in hook: a clip as an asset bundle or the game defines it (its curves are not modelled).
        public AnimationClip(string name, float length, bool humanMotion, bool loop = false)
        {
            this.name = name;
            this.length = length;
            this.humanMotion = humanMotion;
            loopTime = loop;
        }

        public float length { get; internal set; }
        public float frameRate { get; set; } = 30f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool humanMotion { get; internal set; }
        public bool isHumanMotion { get { return humanMotion; } }
        public bool empty { get { return length <= 0f; } }
        public Bounds localBounds { get; set; }
        internal bool loopTime;

        // A copy, as the engine returns; assigning replaces all events.
        public AnimationEvent[] events
        {
            get { return clipEvents.Select(e => e.Copy()).ToArray(); }
            set { clipEvents = (value ?? new AnimationEvent[0]).Select(e => e.Copy()).OrderBy(e => e.time).ToArray(); }
        }
        public void AddEvent(AnimationEvent evt) { events = clipEvents.Concat(new[] { evt }).ToArray(); }
        internal AnimationEvent[] RawEvents { get { return clipEvents; } }

        /// <summary>
        /// Sampling does nothing in this stub, and the object keeps its pose; Unity poses the
        /// object as the clip stands at that time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }

        // Sends the events whose time lies in (from, to] to the object, as the engine does while the clip plays.
        internal void FireEvents(GameObject target, float from, float to)
        {
            if (target == null || clipEvents.Length == 0 || to <= from) return;
            foreach (AnimationEvent e in clipEvents)
            {
                if (e.time <= from || e.time > to || string.IsNullOrEmpty(e.functionName)) continue;
                object arg = e.objectReferenceParameter != null ? (object)e.objectReferenceParameter
                    : !string.IsNullOrEmpty(e.stringParameter) ? e.stringParameter
                    : e.floatParameter != 0f ? e.floatParameter
                    : e.intParameter != 0 ? (object)e.intParameter : e;
                target.SendMessage(e.functionName, arg, SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    public sealed class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; }
        public string stringParameter { get; set; }
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
        public SendMessageOptions messageOptions { get; set; }
        public AnimationState animationState { get; internal set; }
        public AnimatorStateInfo animatorStateInfo { get; internal set; }
        public AnimatorClipInfo animatorClipInfo { get; internal set; }
        public bool isFiredByLegacy { get { return animationState != null; } }
        public bool isFiredByAnimator { get { return animationState == null; } }
        internal AnimationEvent Copy() { return (AnimationEvent)MemberwiseClone(); }
    }

    public class Avatar : Object
    {
        public Avatar() { }
        // Stand-in hook: an avatar as a model's import makes it (humanoid or generic, valid or broken).
        public Avatar(string name, bool isHuman, bool isValid = true) { this.name = name; this.isHuman = isHuman; this.isValid = isValid; }
        public bool isHuman { get; internal set; }
        public bool isValid { get; internal set; }
    }

    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }
}
