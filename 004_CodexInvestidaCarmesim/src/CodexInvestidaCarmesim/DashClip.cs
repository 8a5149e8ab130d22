/*
 * Loads a humanoid dash clip from an asset bundle and turns it into three animation overrides, for
 * walk, run and dash. Build checks the file's SHA256 against Hash before loading the bundle,
 * validates the clip, and makes one renamed copy per target carrying that target's original
 * events. Any failure runs Dispose and rethrows, so the lists end up empty rather than partial.
 * Ready is true only once all three overrides exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SideLoader;
using SideLoader.Animation;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CodexInvestidaCarmesim
{
    internal static class DashClip
    {
        internal const string Prefix = "InvestidaCarmesimHumanoid_";
        internal const float Duration = 1.5666667f; // 47/30s official Sword_Dash
        internal const string Hash = "C58872FBA5FB90B5E6C07B2B3E1DD4FC94A0E2B1EDC20A083290995140BC72A5";
        internal static readonly List<AnimationOverride> Overrides = new List<AnimationOverride>();
        static readonly List<AnimationClip> copies = new List<AnimationClip>();
        static AssetBundle bundle;

        internal static bool Ready { get { return Overrides.Count == 3; } }

        internal static void Build(string folder)
        {
            if (Ready) return;
            try
            {
                string file = Path.Combine(folder, "Assets", "codex_investida_carmesim");
                using (var sha = SHA256.Create())
                    if (BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "") != Hash)
                        throw new InvalidDataException("Compiled combo SHA256 mismatch");
                bundle = AssetBundle.LoadFromFile(file);
                if (bundle == null) throw new InvalidDataException("Compiled combo bundle unavailable");
                // Single throws when no clip or more than one clip has this name, and that
                // exception also goes through Dispose.
                var action = bundle.LoadAllAssets<AnimationClip>().Single(
                    c => c.name == "CodexInvestida_SwordDash");
                // Length must be within 0.001 s of Duration, 47 frames at 30 fps.
                if (action.legacy || !action.isHumanMotion ||
                    Math.Abs(action.length - Duration) > .001f)
                    throw new InvalidDataException("Expected official external Humanoid Sword_Dash");
                foreach (var target in new[] { PlayerAnimationClip.Walk, PlayerAnimationClip.Run,
                    PlayerAnimationClip.Dash })
                {
                    var clip = UnityEngine.Object.Instantiate(action); copies.Add(clip);
                    clip.name = Prefix + target;
                    // Events from the bundle are dropped so that only the target clip's events,
                    // copied next, fire.
                    clip.events = new AnimationEvent[0];
                    // Immediately copy the underlying locomotion/dash native metadata
                    CustomAnimations.CopyAnimationEvents(CustomAnimations.GetOriginalClip(target), clip);
                    Overrides.Add(new AnimationOverride(target, clip, false));
                }
            }
            catch { Dispose(); throw; }
        }

        internal static void Dispose()
        {
            Overrides.Clear();
            foreach (var clip in copies) if (clip != null) Object.Destroy(clip); copies.Clear();
            // Unload(true) also destroys every asset loaded from the bundle.
            if (bundle != null) bundle.Unload(true); bundle = null;
        }
    }
}
