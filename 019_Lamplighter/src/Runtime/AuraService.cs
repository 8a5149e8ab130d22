/*
 * Keeps passive effects on living non-AI characters who know three skills, each refreshed on its
 * own 2-second timer from the character list the plugin passes in. Guiding Light keeps a visual on
 * the owner and grants an element-specific Living Flame status to allies within 10 units of the
 * lit lantern, and separately of the owner's active beacon. Tempered Glow gives the owner a status
 * picked by lantern element. Sustained Flame restores lantern fuel and refreshes a status. Each
 * status lasts 8 seconds, so refreshing every 2 seconds keeps it up while conditions hold and lets
 * it lapse within 8 seconds after.
 */
using System.Collections.Generic;
using Lamplighter.Core;
using UnityEngine;

namespace Lamplighter.Runtime
{
    internal sealed class AuraService
    {
        readonly WorldQuery _world;
        readonly LanternResolver _lanterns;
        readonly StatusService _statuses;
        readonly BeaconService _beacons;
        readonly Lamplighter.Runtime.EffectsFactory _effects;
        /// <summary>
        /// All three start at zero, so each fires on the first Tick, and they stay in step because
        /// they share the same period.
        /// </summary>
        float _nextGuidingTick, _nextTemperedTick, _nextSustainedTick;

        internal AuraService(WorldQuery world, LanternResolver lanterns, StatusService statuses, BeaconService beacons, Lamplighter.Runtime.EffectsFactory effects)
        {
            _world = world;
            _lanterns = lanterns;
            _statuses = statuses;
            _beacons = beacons;
            _effects = effects;
        }

        internal void Tick(IList<Character> characters, float now)
        {
            if (now >= _nextGuidingTick)
            {
                // The next due time is set from now before the work runs, so a late frame shifts
                // the schedule instead of triggering catch-up runs.
                _nextGuidingTick = now + 2f;
                RefreshGuidingLight(characters);
            }
            if (now >= _nextTemperedTick)
            {
                _nextTemperedTick = now + 2f;
                RefreshTemperedGlow(characters);
            }
            if (now >= _nextSustainedTick)
            {
                _nextSustainedTick = now + 2f;
                RestoreSustainedFuel(characters);
            }
        }

        void RefreshGuidingLight(IList<Character> characters)
        {
            for (int i = 0; i < characters.Count; i++)
            {
                var owner = characters[i];
                // AI and dead characters get no aura and no visual call at all, so any visual they
                // already have is not cleared here.
                if (!IsPlayer(owner)) continue;
                // Guiding Light
                if (Knows(owner, -59884))
                {
                    LanternProfile profile;
                    if (_lanterns.TryResolve(owner, out profile) && _lanterns.IsLit(profile))
                    {
                        // A lit lantern refreshes the visual and the aura around the owner; an
                        // unlit or missing one clears the visual with a null profile and 0, yet
                        // the beacon aura below still applies.
                        _effects.RefreshGuidingLightVisual(owner, profile, 3f);
                        ApplyLivingAura(characters, owner, owner.CenterPosition, profile);
                    }
                    else _effects.RefreshGuidingLightVisual(owner, null, 0f);
                    Vector3 position; LanternProfile beaconProfile;
                    // The beacon aura uses the profile stored when the beacon was placed, so its
                    // element can differ from the current lantern's, and an ally near both sources
                    // receives both refreshes.
                    if (_beacons.TryGetSource(owner, out position, out beaconProfile))
                        ApplyLivingAura(characters, owner, position, beaconProfile);
                }
                else _effects.RefreshGuidingLightVisual(owner, null, 0f);
            }
        }

        void ApplyLivingAura(IList<Character> characters, Character owner, Vector3 source, LanternProfile profile)
        {
            string status = LivingStatus(profile.Element);
            // Who counts as an ally, including whether the owner is in the list, is decided by
            // AlliesWithin.
            var allies = _world.AlliesWithin(characters, owner, source, 10f);
            for (int i = 0; i < allies.Count; i++) _statuses.Refresh(allies[i], owner, status, 8f);
        }

        void RefreshTemperedGlow(IList<Character> characters)
        {
            for (int i = 0; i < characters.Count; i++)
            {
                var owner = characters[i];
                // Tempered Glow
                if (!IsPlayer(owner) || !Knows(owner, -59883)) continue;
                LanternProfile profile;
                if (!_lanterns.TryResolve(owner, out profile) || !_lanterns.IsLit(profile)) continue;
                // Fire lantern gives the Cold status, Frost gives Heat, and any other element
                // gives Weather.
                string status = profile.Element == LanternElement.Fire ? "Lamplighter Tempered Glow (Cold)" :
                    (profile.Element == LanternElement.Frost ? "Lamplighter Tempered Glow (Heat)" : "Lamplighter Tempered Glow (Weather)");
                _statuses.Refresh(owner, owner, status, 8f);
            }
        }

        void RestoreSustainedFuel(IList<Character> characters)
        {
            for (int i = 0; i < characters.Count; i++)
            {
                var owner = characters[i];
                // Sustained Flame
                if (!IsPlayer(owner) || !Knows(owner, -59888)) continue;
                LanternProfile profile;
                if (!_lanterns.TryResolve(owner, out profile) || !_lanterns.IsLit(profile)) continue;
                // Adds 1 fuel per 2-second pass while the skill is known and the lantern stays
                // lit.
                _lanterns.RestoreFuel(profile, 1f);
                _statuses.Refresh(owner, owner, "Lamplighter Sustained Flame", 8f);
            }
        }

        static string LivingStatus(LanternElement element)
        {
            switch (element)
            {
                case LanternElement.Frost: return "Lamplighter Living Flame (Frost)";
                case LanternElement.Electric: return "Lamplighter Living Flame (Electric)";
                case LanternElement.Ethereal: return "Lamplighter Living Flame (Ethereal)";
                case LanternElement.Decay: return "Lamplighter Living Flame (Decay)";
                case LanternElement.Physical: return "Lamplighter Living Flame (Physical)";
                // Fire and any element not listed above fall back to the Fire status.
                default: return "Lamplighter Living Flame (Fire)";
            }
        }

        static bool IsPlayer(Character character) { return character != null && !character.IsAI && !character.IsDead; }
        /// <summary>
        /// Does not null-check the character; every caller here tests IsPlayer first.
        /// </summary>
        static bool Knows(Character character, int skillId)
        {
            return character.Inventory != null && character.Inventory.SkillKnowledge != null &&
                   character.Inventory.SkillKnowledge.IsItemLearned(skillId);
        }
    }
}
