/*
 * Builds three Humanoid override clips from one external asset bundle. The bundle file's SHA-256
 * must equal Hash, and its single source clip must be non-legacy human motion lasting Duration
 * seconds. That clip is then copied once per spellcast pose, and each copy takes the events of its
 * native clip. Overrides is read by index by the lease in MarkMotion, and Dispose frees the copies
 * and the bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SideLoader;
using SideLoader.Animation;
using UnityEngine;

namespace CodexMarcaCarrasco
{
    /// <summary>External Humanoid replacement of the three native spellcast poses; official clip and Avatar remain unchanged.</summary>
    internal static class MarkClip
    {
        internal const string Prefix = "MarcaCarrascoHumanoid_", Hash = "D5155DADF5E6459AA4D5A0D773D0608C5C7B4BAB040B225AA169D2786FA6FE65";
        internal const float Duration = 1.3f;
        internal static readonly List<AnimationOverride> Overrides = new List<AnimationOverride>();
        private static readonly List<AnimationClip> copies = new List<AnimationClip>();
        private static AssetBundle bundle;
        internal static bool Ready => Overrides.Count == 3;
        internal static void Build(string folder)
        {
            // Ready means all three overrides exist, so a second Build does nothing.
            if (Ready) return;
            try
            {
                var path = Path.Combine(folder, "Assets", "codex_marca_carrasco");
                using (var sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "") != Hash) throw new InvalidDataException("Compiled mark bundle SHA256 mismatch");
                bundle = AssetBundle.LoadFromFile(path); if (bundle == null) throw new InvalidDataException("Compiled mark bundle unavailable");
                var source = bundle.LoadAllAssets<AnimationClip>().Single(c => c.name == "CodexMarca_SwordRegularA"); if (source.legacy || !source.isHumanMotion || Math.Abs(source.length - Duration) > .001f) throw new InvalidDataException("Expected official external Humanoid Sword_Regular_A+Rec");
                foreach (var clip in new[] { PlayerAnimationClip.SpellCast, PlayerAnimationClip.SpellCastRain, PlayerAnimationClip.SpellCastSummon })
                {
                    // Clearing the events first keeps the source clip's own events off the copy.
                    var copy = UnityEngine.Object.Instantiate(source); copies.Add(copy); copy.name = Prefix + clip.ToString(); copy.events = new AnimationEvent[0];
                    CustomAnimations.CopyAnimationEvents(CustomAnimations.GetOriginalClip(clip), copy);
                    Overrides.Add(new AnimationOverride(clip, copy, false));
                }
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Also serves as the rollback for a failed Build. Emptying Overrides makes Ready false,
        /// and Unload(true) also destroys the assets loaded from the bundle.
        /// </summary>
        internal static void Dispose() { Overrides.Clear(); foreach (var c in copies) if (c != null) UnityEngine.Object.Destroy(c); copies.Clear(); if (bundle != null) bundle.Unload(true); bundle = null; }
    }
}
