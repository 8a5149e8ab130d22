/*
 * Loads the skill icons and VFX textures from an Assets folder beside the plugin assembly,
 * retrying on a timer until all are in place. Load forces an attempt that always logs. Tick polls
 * every 0.75 seconds while anything is missing and every 2 seconds once complete. Each attempt
 * caches one sprite per item id and sets it as the skill tree icon when the prefab is a Skill. It
 * also hands textures to the EffectsFactory, whose return values latch the loaded flags.
 * TryGetIcon serves the sprite cache to other code.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using SideLoader;
using UnityEngine;

namespace Lamplighter.Runtime
{
    internal sealed class AssetService
    {
        /// <summary>
        /// Keys are item ids whose prefabs must exist before an icon is attached; values are file
        /// names under Assets/Icons, and Count is the target for completeness.
        /// </summary>
        static readonly Dictionary<int, string> IconFiles = new Dictionary<int, string>
        {
            {-59880, "-59880_lantern-flame.png"},
            {-59881, "-59881_arcane-kindling.png"},
            {-59882, "-59882_dazzling-flash.png"},
            {-59883, "-59883_tempered-glow.png"},
            {-59884, "-59884_guiding-light.png"},
            {-59885, "-59885_set-the-beacon.png"},
            {-59886, "-59886_cast-shadow.png"},
            {-59887, "-59887_brilliant-flame.png"},
            {-59888, "-59888_sustained-flame.png"},
            {-59889, "-59889_consume-shadow.png"}
        };

        readonly EffectsFactory _effects;
        readonly ManualLogSource _log;
        readonly Dictionary<int, Sprite> _icons = new Dictionary<int, Sprite>();
        /// <summary>
        /// Starts at -1 so the first attempt logs even when no icons loaded.
        /// </summary>
        int _lastReportedIconCount = -1;
        /// <summary>
        /// Each flag latches true once its setter returns true, so that texture is not reloaded; a
        /// false return leaves it for the next attempt.
        /// </summary>
        bool _etherealLoaded, _flameLoaded, _boltLoaded, _lanternFlameV2Loaded, _complete;
        float _nextAttemptAt;

        internal AssetService(EffectsFactory effects, ManualLogSource log) { _effects = effects; _log = log; }

        internal void Load() { TryLoad(true); }

        internal void Tick(float now)
        {
            if (now < _nextAttemptAt) return;
            // Example: incomplete at now=10 gives the next try at 10.75; once complete, 12.
            _nextAttemptAt = now + (_complete ? 2f : 0.75f);
            TryLoad(false);
        }

        internal bool TryGetIcon(int itemId, out Sprite icon)
        {
            // A cached sprite that Unity has since destroyed compares equal to null and is
            // reported as missing.
            return _icons.TryGetValue(itemId, out icon) && icon != null;
        }

        void TryLoad(bool reportEvenIfUnchanged)
        {
            // Without the prefab manager no item lookups are possible, so the whole attempt, VFX
            // included, waits.
            if (ResourcesPrefabManager.Instance == null) return;
            bool wasComplete = _complete;
            string root = Path.Combine(Path.GetDirectoryName(typeof(AssetService).Assembly.Location), "Assets");
            foreach (var pair in IconFiles)
            {
                var item = ResourcesPrefabManager.Instance.GetItemPrefab(pair.Key);
                string path = Path.Combine(Path.Combine(root, "Icons"), pair.Value);
                // Skipped ids stay out of _icons and keep the count below target, so retries
                // continue until SideLoader registers the prefab.
                if (item == null || !File.Exists(path)) continue;
                Sprite sprite;
                // Cached sprites are reused and destroyed ones recreated; the SkillTreeIcon
                // assignment below still runs on every attempt, re-applying the sprite to the
                // current prefab.
                if (!_icons.TryGetValue(pair.Key, out sprite) || sprite == null)
                {
                    var texture = CustomTextures.LoadTexture(path, false, false);
                    if (texture == null) continue;
                    // Uses the whole texture as the rect, a centered pivot and 100 pixels per
                    // unit.
                    sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                    sprite.name = "Lamplighter Icon " + pair.Key;
                    _icons[pair.Key] = sprite;
                }
                var skill = item as Skill;
                if (skill != null) skill.SkillTreeIcon = sprite;
            }

            string etherealPath = Path.Combine(Path.Combine(root, "VFX"), "ethereal-wisp.png");
            if (!_etherealLoaded && File.Exists(etherealPath)) _etherealLoaded = _effects.SetEtherealTexture(CustomTextures.LoadTexture(etherealPath, true, false));
            string flamePath = Path.Combine(Path.Combine(root, "VFX"), "lantern-flame-streak.png");
            if (!_flameLoaded && File.Exists(flamePath)) _flameLoaded = _effects.SetFlameTexture(CustomTextures.LoadTexture(flamePath, true, false));
            string boltPath = Path.Combine(Path.Combine(root, "VFX"), "beacon-bolt-wisp.png");
            if (!_boltLoaded && File.Exists(boltPath)) _boltLoaded = _effects.SetBoltTexture(CustomTextures.LoadTexture(boltPath, true, false));
            string bodyPath = Path.Combine(Path.Combine(root, "VFX"), "lantern-flame-body-v2.png");
            string mistPath = Path.Combine(Path.Combine(root, "VFX"), "lantern-flame-mist-v2.png");
            string impactPath = Path.Combine(Path.Combine(root, "VFX"), "lantern-flame-impact-v2.png");
            // The layered flame needs all three files; if any one is absent, none of them is
            // loaded.
            if (!_lanternFlameV2Loaded && File.Exists(bodyPath) && File.Exists(mistPath) && File.Exists(impactPath))
                _lanternFlameV2Loaded = _effects.SetLanternFlameV2Textures(
                    CustomTextures.LoadTexture(bodyPath, true, false),
                    CustomTextures.LoadTexture(mistPath, true, false),
                    CustomTextures.LoadTexture(impactPath, true, false));

            // Counts cached sprites, not skills that actually received an icon.
            int loadedCount = _icons.Count;
            _complete = loadedCount == IconFiles.Count && _etherealLoaded && _flameLoaded && _boltLoaded && _lanternFlameV2Loaded;
            // Logs on a forced load, on any change in icon count, or on the step to complete; a
            // VFX flag turning true alone logs only if it completes the set.
            if (reportEvenIfUnchanged || loadedCount != _lastReportedIconCount || (_complete && !wasComplete))
            {
                _lastReportedIconCount = loadedCount;
                _log.LogInfo("Lamplighter authored assets: " + loadedCount + "/" + IconFiles.Count +
                             " skill icons, ethereal VFX=" + _etherealLoaded + ", flame VFX=" + _flameLoaded +
                             ", bolt VFX=" + _boltLoaded + ", layered Lantern Flame VFX=" + _lanternFlameV2Loaded +
                             (_complete ? " (ready)." : " (waiting for SideLoader prefabs)."));
            }
        }
    }
}
