// Replacement for SideLoader.Animation: overrides of the player's native animation clips through an AnimatorOverrideController.
using System;
using System.Linq;
using UnityEngine;

namespace SideLoader.Animation
{
    // Native clips of the player's animator, by name.
    public enum PlayerAnimationClip
    {
        Idle, Walk, Run, Sprint, Dash, Dodge,
        AgonyStart, AgonyLoop, AgonyEnd,
        Attack_RApp1H_Backward_1, Attack_RApp1H_Forward_1, Attack_RApp1H_Slot1_1,
        Doublejump_Down, Doublejump_Falling, Doublejump_Torwards,
        HeavyAttackInAir, HeavyAttackInAirFall, HeavyAttackUnsheathed2,
        SpellCast, SpellCastArea, SpellCastRain, SpellCastSelf, SpellCastSingle, SpellCastSummon
    }

    public static class CustomAnimations
    {
        // The native clip of that name: from the local player's animator, else from any loaded controller; null if none holds it.
        public static AnimationClip GetOriginalClip(PlayerAnimationClip clip)
        {
            string name = clip.ToString();
            Character player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            RuntimeAnimatorController controller = player != null && player.Animator != null ? player.Animator.runtimeAnimatorController : null;
            AnimationClip found = Find(controller, name);
            if (found != null) return found;
            foreach (RuntimeAnimatorController c in Resources.FindObjectsOfTypeAll<RuntimeAnimatorController>())
                if ((found = Find(c, name)) != null) return found;
            return null;
        }

        internal static AnimationClip Find(RuntimeAnimatorController controller, string name)
        {
            if (controller is AnimatorOverrideController o) controller = o.runtimeAnimatorController;
            return controller == null ? null : controller.animationClips.FirstOrDefault(c => c != null && c.name == name);
        }

        // Copies the animation events of one clip onto another (added to what it already has).
        public static void CopyAnimationEvents(AnimationClip from, AnimationClip to)
        {
            if (from == null || to == null) return;
            foreach (AnimationEvent e in from.events)
                to.AddEvent(new AnimationEvent
                {
                    time = e.time, functionName = e.functionName, stringParameter = e.stringParameter,
                    floatParameter = e.floatParameter, intParameter = e.intParameter,
                    objectReferenceParameter = e.objectReferenceParameter, messageOptions = e.messageOptions
                });
        }
    }

    // One native clip replaced by a custom clip, switched on and off per character.
    public class AnimationOverride
    {
        public PlayerAnimationClip Target { get; }
        public AnimationClip Clip { get; }
        public bool ForAllCharacters { get; }

        public AnimationOverride(PlayerAnimationClip target, AnimationClip clip, bool forAllCharacters = false)
        {
            Target = target;
            Clip = clip ?? throw new ArgumentNullException(nameof(clip));
            ForAllCharacters = forAllCharacters;
        }

        // On: the character's animator plays Clip in place of the native clip (its controller is wrapped in an
        // override controller once). Off: the native clip is back; the wrap goes once no override is left.
        public void SetForCharacter(Character character, bool active)
        {
            if (character == null) throw new ArgumentNullException(nameof(character));
            Animator animator = character.Animator != null ? character.Animator : character.GetComponentInChildren<Animator>();
            if (animator == null || animator.runtimeAnimatorController == null)
                throw new InvalidOperationException("AnimationOverride: " + character.Name + " has no animator controller");
            string name = Target.ToString();
            var current = animator.runtimeAnimatorController as AnimatorOverrideController;
            if (current == null || !current.name.StartsWith(WrapPrefix))
            {
                if (!active) return;
                if (CustomAnimations.Find(animator.runtimeAnimatorController, name) == null)
                    throw new InvalidOperationException("AnimationOverride: " + character.Name + "'s controller has no clip " + name);
                current = new AnimatorOverrideController(animator.runtimeAnimatorController) { name = WrapPrefix + animator.runtimeAnimatorController.name };
                animator.runtimeAnimatorController = current;
            }
            else if (active && CustomAnimations.Find(current, name) == null)
                throw new InvalidOperationException("AnimationOverride: " + character.Name + "'s controller has no clip " + name);
            current[name] = active ? Clip : null;
            if (!active)
            {
                var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<AnimationClip, AnimationClip>>();
                current.GetOverrides(list);
                if (list.All(p => p.Value == null)) animator.runtimeAnimatorController = current.runtimeAnimatorController;
            }
        }

        private const string WrapPrefix = "SL_Override_";
    }
}
