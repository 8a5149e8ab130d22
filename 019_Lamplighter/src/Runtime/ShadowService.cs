/*
 * Binds a freshly cast summon to its caster as a timed Shadow and runs it until it ends.
 * ExpectSummon opens an adoption window, and the periodic Tick drives everything after that. Each
 * tick first finishes pending remains cleanup, then adopts any summon that has appeared, then
 * keeps each bound Shadow's faction, health and target in line until its owner or the Shadow dies
 * or the timer runs out. Two dictionaries map owner to Shadow and Shadow back to owner, and End
 * removes both entries together. Consume ends a Shadow early and turns it into a timed status on
 * the owner.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Lamplighter.Core;
using UnityEngine;

namespace Lamplighter.Runtime
{
    // Owns the Shadow's entire lifecycle: activation records the ability's
    // new summon and later adopts that exact ghost as our own object.
    // Timing, ownership, lock selection, styling, and cleanup then remain
    // inside Lamplighter under one tick.
    internal sealed class ShadowService
    {
        private readonly WorldQuery _world;
        private readonly StatusService _statuses;
        private readonly EffectsFactory _effects;
        private readonly ManualLogSource _log;

        /// <summary>
        /// Owner to the Time.time by which a new summon must appear. An entry exists only between
        /// ExpectSummon and adoption or expiry.
        /// </summary>
        private readonly Dictionary<Character, float> _adoptionDeadlines = new Dictionary<Character, float>();
        /// <summary>
        /// The summon each owner held when the adoption window opened, so ReviewPending can tell a
        /// new summon from the old one.
        /// </summary>
        private readonly Dictionary<Character, Character> _summonsAtCast = new Dictionary<Character, Character>();
        private readonly Dictionary<Character, BoundShadow> _byOwner = new Dictionary<Character, BoundShadow>();
        private readonly Dictionary<Character, Character> _ownersByShadow = new Dictionary<Character, Character>();
        /// <summary>
        /// Killed Shadows left in the world briefly after Consume, each destroyed once its
        /// DestroyAt passes.
        /// </summary>
        private readonly List<PendingRemains> _pendingRemains = new List<PendingRemains>();

        internal ShadowService(WorldQuery world, StatusService statuses, EffectsFactory effects, ManualLogSource log)
        {
            _world = world;
            _statuses = statuses;
            _effects = effects;
            _log = log;
        }

        /// <summary>
        /// The summon at cast is recorded only when no window is open, so recasting extends the
        /// deadline but keeps the first baseline. Example: a cast at 10 s sets the deadline to 14
        /// s, and a recast at 12 s moves it to 16 s with the original summon still recorded.
        /// </summary>
        internal void ExpectSummon(Character owner)
        {
            if (owner != null && !_adoptionDeadlines.ContainsKey(owner)) _summonsAtCast[owner] = owner.CurrentSummon;
            if (owner != null) _adoptionDeadlines[owner] = Time.time + 4.0f;
        }

        /// <summary>
        /// True only if the owner has a bound Shadow that is neither null nor dead and whose
        /// 180-second timer has not run out.
        /// </summary>
        internal bool HasActiveShadow(Character owner)
        {
            BoundShadow state;
            return owner != null && _byOwner.TryGetValue(owner, out state) &&
                state.Shadow != null && !state.Shadow.IsDead && Time.time < state.ExpiresAt;
        }

        /// <summary>
        /// Uses the reverse map. It also reports false when the stored owner is now null.
        /// </summary>
        internal bool TryGetOwner(Character shadow, out Character owner)
        {
            owner = null;
            return shadow != null && _ownersByShadow.TryGetValue(shadow, out owner) && owner != null;
        }

        // Applying the status here means a displaced, stunned, or vanished
        // Shadow still grants its full 2-minute effect.
        internal void Consume(Character owner)
        {
            // The owner is unbound first, with remains kept, and then the status is applied. The
            // aura lasts 2 × 60 = 120 seconds to match it.
            if (!HasActiveShadow(owner)) return;
            End(owner, true);
            bool success = _statuses.Replace(owner, owner, "Lamplighter Shadow Essence");
            _effects.CreateShadowAura(owner, 2.0f * 60.0f);
            _log.LogInfo("Consume the Shadow: applied 120-second Shadow Essence status: " + success + ".");
        }

        /// <summary>
        /// Order matters here: old remains are cleared, new summons are adopted, and only then are
        /// the bound Shadows serviced.
        /// </summary>
        internal void Tick(IList<Character> characters, float now)
        {
            TickPendingRemains(now);
            ReviewPending(now);
            // The keys are copied because End removes entries from _byOwner during the loop.
            List<Character> owners = new List<Character>(_byOwner.Keys);
            for (int i = 0; i < owners.Count; i++)
            {
                Character owner = owners[i];
                BoundShadow state;
                if (!_byOwner.TryGetValue(owner, out state)) continue;
                // Any of these conditions ends the binding with no remains. Unity's null check
                // also catches an owner or Shadow whose object has been destroyed.
                if (owner == null || owner.IsDead || state.Shadow == null || state.Shadow.IsDead || now >= state.ExpiresAt)
                {
                    if (now >= state.ExpiresAt && !state.ExpiryLogged)
                    {
                        state.ExpiryLogged = true;
                        _log.LogInfo("Cast Shadow: 180-second summon duration expired.");
                    }
                    End(owner);
                    continue;
                }
                // The Shadow is pulled back to the owner's faction each tick in case it changed
                // since adoption.
                if (state.Shadow.Faction != owner.Faction)
                    state.Shadow.ChangeFaction(owner.Faction, true);
                // Adopt already sets 150 base max health. It is applied once more 0.75 seconds
                // after adoption and health is refilled to the active maximum.
                if (!state.HealthFinalized && now >= state.FinalizeHealthAt && state.Shadow.Stats != null)
                {
                    state.Shadow.Stats.BaseMaxHealth = 150f;
                    state.Shadow.Stats.SetHealth(state.Shadow.Stats.ActiveMaxHealth);
                    state.HealthFinalized = true;
                    _log.LogInfo(
                        "Cast Shadow health finalized: " +
                        state.Shadow.Stats.CurrentHealth.ToString("0.##") + "/" +
                        state.Shadow.Stats.ActiveMaxHealth.ToString("0.##") + ".");
                }
                // Targeting is reviewed at most every 0.25 seconds. NextTargetReview starts equal
                // to the adoption time, so the first review runs on the first tick.
                if (now >= state.NextTargetReview)
                {
                    state.NextTargetReview = now + 0.25f;
                    ChooseTarget(state, characters);
                }
            }
        }

        internal void End(Character owner)
        {
            End(owner, false);
        }

        /// <summary>
        /// ReferenceEquals lets an owner whose Unity object is already destroyed still be found and
        /// removed from the maps. Both maps are cleared before the Shadow is touched.
        /// </summary>
        private void End(Character owner, bool leaveRemains)
        {
            BoundShadow state;
            if (ReferenceEquals(owner, null) || !_byOwner.TryGetValue(owner, out state)) return;
            _byOwner.Remove(owner);
            if (state.Shadow != null)
            {
                _ownersByShadow.Remove(state.Shadow);
                Character shadow = state.Shadow;
                // The Shadow is unparented while keeping its world position, so it stays where it
                // was.
                shadow.transform.SetParent(null, true);
                if (leaveRemains)
                {
                    // With remains, the Shadow is killed and cleared as the owner's summon but not
                    // destroyed yet. TickPendingRemains destroys it 5 seconds later.
                    if (!shadow.IsDead) shadow.Die(Vector3.zero, true);
                    if (owner != null && owner.CurrentSummon == shadow) owner.SetCurrentSummon(null);
                    _pendingRemains.Add(new PendingRemains { Shadow = shadow, DestroyAt = Time.time + 5.0f });
                    _log.LogInfo("Consume the Shadow: ghost killed; detached remains scheduled for cleanup in 5 seconds.");
                }
                else
                {
                    // Without remains, the owner's own summon removal is used when the Shadow is
                    // still that summon. Otherwise, for example when a newer summon has replaced
                    // it during Adopt, the object is destroyed directly.
                    if (owner != null && owner.CurrentSummon == shadow) owner.DestroyCurrentSummon();
                    else shadow.StartDestroy();
                }
            }
            _statuses.Remove(owner, "Lamplighter Bound Shadow");
        }

        private void TickPendingRemains(float now)
        {
            // The loop runs backward so RemoveAt does not skip the next entry. An entry whose
            // Shadow has become null is dropped right away without waiting.
            for (int i = _pendingRemains.Count - 1; i >= 0; i--)
            {
                PendingRemains remains = _pendingRemains[i];
                if (now < remains.DestroyAt && remains.Shadow != null) continue;
                if (remains.Shadow != null) remains.Shadow.StartDestroy();
                _log.LogInfo("Consume the Shadow: five-second remains cleanup completed.");
                _pendingRemains.RemoveAt(i);
            }
        }

        // Cache the adoption deadlines first so their Dictionary is not
        // modified while enumerating it with foreach.
        private void ReviewPending(float now)
        {
            List<Character> owners = new List<Character>(_adoptionDeadlines.Keys);
            for (int i = 0; i < owners.Count; i++)
            {
                Character owner = owners[i];
                float deadline = _adoptionDeadlines[owner];
                // Only a summon different from the one the owner held at cast time is adopted,
                // so an earlier ghost or summon is never bound again.
                Character previous;
                _summonsAtCast.TryGetValue(owner, out previous);
                Character summon = owner == null ? null : owner.CurrentSummon;
                // A new summon wins over the deadline, so adoption can still happen on the tick
                // when the window closes.
                if (summon != null && !ReferenceEquals(summon, previous))
                {
                    Adopt(owner, summon, now);
                    _adoptionDeadlines.Remove(owner);
                    _summonsAtCast.Remove(owner);
                }
                else if (now >= deadline)
                {
                    _adoptionDeadlines.Remove(owner);
                    _summonsAtCast.Remove(owner);
                    _log.LogWarning("Cast Shadow completed, but no summon became available for binding.");
                }
            }
        }

        private void Adopt(Character owner, Character shadow, float now)
        {
            // Any earlier Shadow for this owner is ended first. This also removes the Bound Shadow
            // status, which Replace applies again below.
            End(owner);
            shadow.gameObject.name = "Lamplighter Bound Shadow";
            shadow.ChangeFaction(owner.Faction, true);
            if (shadow.Stats != null)
            {
                shadow.Stats.BaseMaxHealth = 150f;
                shadow.Stats.SetHealth(shadow.Stats.ActiveMaxHealth);
            }
            ConfigureTargeting(owner, shadow);
            // Clears any lock the summon came with, so the first ChooseTarget run picks a target
            // fresh.
            if (shadow.TargetingSystem != null) shadow.TargetingSystem.ReleaseTarget();
            _effects.StyleBoundShadow(shadow);

            BoundShadow state = new BoundShadow
            {
                Owner = owner,
                Shadow = shadow,
                ExpiresAt = now + 180f,
                NextTargetReview = now,
                FinalizeHealthAt = now + 0.75f
            };
            // Both maps are written together so TryGetOwner and End stay consistent.
            _byOwner[owner] = state;
            _ownersByShadow[shadow] = owner;
            bool success = _statuses.Replace(owner, owner, "Lamplighter Bound Shadow");
            _log.LogInfo("Cast Shadow: summon adopted for 180 seconds; owner timer applied: " + success + ".");
        }

        /// <summary>
        /// Builds the Shadow's targetable factions from the owner's list, leaving out the owner's
        /// own faction and any duplicates.
        /// </summary>
        private static void ConfigureTargeting(Character owner, Character shadow)
        {
            if (owner == null || shadow == null || shadow.TargetingSystem == null) return;
            List<Character.Factions> factions = new List<Character.Factions>();
            if (owner.TargetingSystem != null && owner.TargetingSystem.TargetableFactions != null)
            {
                Character.Factions[] targetable = owner.TargetingSystem.TargetableFactions;
                for (int i = 0; i < targetable.Length; i++)
                    if (targetable[i] != owner.Faction && !factions.Contains(targetable[i])) factions.Add(targetable[i]);
            }
            // If the owner gives nothing usable, every faction value from 1 through 9 except the
            // owner's is used instead.
            if (factions.Count == 0)
            {
                for (int value = 1; value <= 9; value++)
                {
                    Character.Factions faction = (Character.Factions)value;
                    if (faction != owner.Faction) factions.Add(faction);
                }
            }
            shadow.TargetingSystem.TargetableFactions = factions.ToArray();
        }

        /// <summary>
        /// Runs on each target review. The faction list is rebuilt every time, and a locked target
        /// that is still hostile to the owner is kept.
        /// </summary>
        private void ChooseTarget(BoundShadow state, IList<Character> characters)
        {
            Character shadow = state.Shadow;
            Character owner = state.Owner;
            if (shadow.TargetingSystem == null) return;
            ConfigureTargeting(owner, shadow);
            Character currentTarget = shadow.TargetingSystem.LockedCharacter;
            if (_world.IsHostile(owner, currentTarget)) return;

            Character nearest = null;
            // The best value starts as a squared distance of 900, so only hostile characters
            // within 30 units can be chosen. Example: a candidate 20 units away gives 400 and is
            // taken, while one 31 units away gives 961 and is ignored.
            float best = 900f;
            for (int i = 0; i < characters.Count; i++)
            {
                Character candidate = characters[i];
                if (!_world.IsHostile(owner, candidate)) continue;
                float distance = (candidate.CenterPosition - shadow.CenterPosition).sqrMagnitude;
                if (distance < best)
                {
                    nearest = candidate;
                    best = distance;
                }
            }

            // The old lock is released even when no new target is found, so a Shadow with no
            // hostile in range holds no lock.
            shadow.TargetingSystem.ReleaseTarget();
            if (nearest == null || nearest.LockingPoint == null) return;
            shadow.TargetingSystem.SetLockingPoint(nearest.LockingPoint);
            CharacterAI ai = shadow.GetComponent<CharacterAI>();
            // The AI is only pushed into combat when it is not already fighting. The first combat
            // state that is not a flee state gets the preferred target and becomes active.
            if (ai == null || ai.IsFighting || ai.AiStates == null) return;
            for (int i = 0; i < ai.AiStates.Length; i++)
            {
                AISCombat combat = ai.AiStates[i] as AISCombat;
                if (combat == null || combat is AISCombatFlee) continue;
                combat.SetPreferredTarget(nearest.LockingPoint, 0);
                ai.SwitchAiState(combat.StateID);
                break;
            }
        }

        /// <summary>
        /// Per-owner binding state. All the times in it are Time.time values taken at adoption.
        /// </summary>
        private sealed class BoundShadow
        {
            internal Character Owner;
            internal Character Shadow;
            internal float ExpiresAt;
            internal float NextTargetReview;
            internal float FinalizeHealthAt;
            internal bool HealthFinalized;
            internal bool ExpiryLogged;
        }

        /// <summary>
        /// A killed Shadow and the time at which its object should be destroyed.
        /// </summary>
        private sealed class PendingRemains
        {
            internal Character Shadow;
            internal float DestroyAt;
        }
    }
}
