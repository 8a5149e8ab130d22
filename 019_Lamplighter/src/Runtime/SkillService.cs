/*
 * Implements the Lamplighter skills' runtime rules: casting requirements, lantern fuel costs,
 * delayed activations, cooldown handling, and how hits and status build-ups from these skills are
 * filtered or rewritten. MeetsRequirements gates a cast, PrepareSkillUse and HandleSkillUse spend
 * fuel and queue work, and Tick later runs that work once its delay has passed. While a Lantern
 * Flame is in progress, its per-caster time window, stored in _lanternFlameWindows, is shared by
 * ProcessIncomingHit, ShouldAllowLanternFlameBuildUp and IsLanternFlameSource. The lantern, world,
 * status, effects, beacon and shadow services passed in do the actual lookups and spawning, so
 * this class holds only timing and bookkeeping state.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Lamplighter.Core;
using SideLoader;
using UnityEngine;

namespace Lamplighter.Runtime
{
    internal sealed class SkillService
    {
        /// <summary>
        /// Forward reach of the Lantern Flame cone in metres; IsWithinLanternFlameCone uses the
        /// brilliant value instead when the caster knows skill -59887.
        /// </summary>
        internal const float LanternFlameBaseRange = 5.0f;
        internal const float LanternFlameBrilliantRange = 6.5f;
        /// <summary>
        /// Full width of the cone at its far end; the allowed half-width narrows linearly to zero
        /// at the caster and is floored at 0.15.
        /// </summary>
        internal const float LanternFlameEndWidth = 1.5f;
        internal const float LanternFlameVisualOriginOffset = 0.5f;
        /// <summary>
        /// Horizontal radius that Dazzle uses to gather hostile targets.
        /// </summary>
        internal const float DazzlingFlashRadius = 6.0f;

        /// <summary>
        /// Private Skill fields reached by name through Harmony's AccessTools, so CommitCooldown
        /// and PreserveCommittedCooldown can read and overwrite the skill's cooldown state
        /// directly.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SkillRemainingCooldownField = AccessTools.Field(typeof(Skill), "m_remainingCooldownTime");
        private static readonly System.Reflection.FieldInfo SkillLastCooldownUpdateField = AccessTools.Field(typeof(Skill), "m_lastUpdateCooldownTime");
        private static readonly System.Reflection.FieldInfo SkillReceivedCooldownProgressField = AccessTools.Field(typeof(Skill), "m_lastReceivedCooldownProgress");
        private static readonly System.Reflection.FieldInfo SkillCooldownModifierField = AccessTools.Field(typeof(Skill), "m_cooldownModifierOnCast");
        private static readonly System.Reflection.FieldInfo SkillInProgressField = AccessTools.Field(typeof(Skill), "m_inProgress");

        /// <summary>
        /// The six skill item IDs this service treats as Lamplighter actives; every ID-specific
        /// branch below tests one of these.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> ActiveSkillIds = new System.Collections.Generic.HashSet<int>
        {
            -59880,
            -59881,
            -59882,
            -59885,
            -59886,
            -59889
        };

        /// <summary>
        /// Skills whose damage sources ProcessIncomingHit rejects outright. -59880 and -59886 are
        /// not in this set, so hits traced to them continue to the shadow and Lantern Flame
        /// handling.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> CodeDrivenNoHitIds = new System.Collections.Generic.HashSet<int>
        {
            -59881,
            -59882,
            -59885,
            -59889
        };

        private readonly LanternResolver _lanterns;
        private readonly WorldQuery _world;
        private readonly StatusService _statuses;
        private readonly EffectsFactory _effects;
        private readonly BeaconService _beacons;
        private readonly ShadowService _shadows;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Maps each caster to the Time.time at which their current Lantern Flame window ends;
        /// PrepareSkillUse opens it and Tick removes it once expired.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Character, float> _lanternFlameWindows = new System.Collections.Generic.Dictionary<Character, float>();
        /// <summary>
        /// Casters whose Lantern Flame audit line has already been logged in the current window, so
        /// each cast is logged on its first accepted hit only.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Character> _loggedLanternFlameCast = new System.Collections.Generic.HashSet<Character>();
        /// <summary>
        /// Work waiting for a delay to pass; QueueActivation keeps at most one entry per owner and
        /// skill ID.
        /// </summary>
        private readonly System.Collections.Generic.List<PendingActivation> _pendingActivations = new System.Collections.Generic.List<PendingActivation>();
        /// <summary>
        /// Skills whose cooldown CommitCooldown set at button press; PreserveCommittedCooldown
        /// drops each one once its remaining time reaches zero.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Skill> _committedCooldowns = new System.Collections.Generic.HashSet<Skill>();

        internal SkillService(LanternResolver lanterns, WorldQuery world, StatusService statuses, EffectsFactory effects,
            BeaconService beacons, ShadowService shadows, ManualLogSource log)
        {
            _lanterns = lanterns;
            _world = world;
            _statuses = statuses;
            _effects = effects;
            _beacons = beacons;
            _shadows = shadows;
            _log = log;
        }

        internal static bool IsLamplighterActive(int itemId)
        {
            return ActiveSkillIds.Contains(itemId);
        }

        /// <summary>
        /// Refines the game's own requirement check: a false originalResult is returned unchanged,
        /// and non-Lamplighter skills pass through unchanged. The fuel amounts checked here match
        /// what HandleSkillUse spends, so a cast that passes can pay its cost.
        /// </summary>
        internal bool MeetsRequirements(Skill skill, bool originalResult)
        {
            if (!originalResult || skill == null || !IsLamplighterActive(skill.ItemID))
            {
                return originalResult;
            }

            Character caster = skill.OwnerCharacter;
            if (caster == null)
            {
                return false;
            }
            // Checked before the lantern lookup, so this skill needs only an active shadow and no
            // lantern at all.
            if (skill.ItemID == -59889)
            {
                return _shadows.HasActiveShadow(caster);
            }

            LanternProfile profile;
            if (!_lanterns.TryResolve(caster, out profile))
            {
                return false;
            }

            // Checked before IsLit, so this skill works on an unlit lantern. It needs at least 1
            // mana, a lantern without infinite fuel, and durability below maximum, since
            // HandleSkillUse turns mana into durability.
            if (skill.ItemID == -59881)
            {
                return caster.Stats != null
                    && caster.Stats.CurrentMana >= 1.0f
                    && !profile.InfiniteFuel
                    && profile.Equipment.CurrentDurability < profile.Equipment.MaxDurability;
            }

            if (!_lanterns.IsLit(profile))
            {
                return false;
            }
            if (skill.ItemID == -59880)
            {
                return _lanterns.HasFuel(profile, 15.0f);
            }
            if (skill.ItemID == -59882)
            {
                // Also requires knowing skill -59880.
                return Knows(caster, -59880) && _lanterns.HasFuel(profile, 20.0f);
            }
            if (skill.ItemID == -59885)
            {
                // Refused while a beacon placement is still queued or a beacon is already active,
                // so only one beacon exists per caster.
                return !HasPending(caster, -59885) && !_beacons.IsActive(caster) && _lanterns.HasFuel(profile, 30.0f);
            }
            if (skill.ItemID == -59886)
            {
                return !_shadows.HasActiveShadow(caster) && _lanterns.HasFuel(profile, 25.0f);
            }
            return true;
        }

        /// <summary>
        /// Pays for and starts each skill, for the local player only. Unresolved lanterns and
        /// failed fuel spends end the branch without effect, and IDs without a branch do nothing.
        /// </summary>
        internal void HandleSkillUse(Skill skill)
        {
            if (skill == null || skill.OwnerCharacter == null || !skill.OwnerCharacter.IsLocalPlayer)
            {
                return;
            }

            Character caster = skill.OwnerCharacter;
            LanternProfile profile;
            if (skill.ItemID == -59880)
            {
                // Only fuel is spent here; the flame visual was already queued by PrepareSkillUse.
                if (_lanterns.TryResolve(caster, out profile))
                {
                    _lanterns.SpendFuel(profile, 15.0f);
                }
                return;
            }
            if (skill.ItemID == -59881)
            {
                if (_lanterns.TryResolve(caster, out profile) && caster.Stats != null)
                {
                    // Worked example: max 100, current 85 and 12.7 mana give missing 15, available
                    // 12, affordable ceil(7.5) = 8, spend min(10, 12, 8) = 8 mana, restored
                    // min(15, 16) = 15. Each mana buys 2 durability, capped at 10 mana per cast.
                    float missingDurability = Mathf.Max(0.0f, profile.Equipment.MaxDurability - profile.Equipment.CurrentDurability);
                    int availableMana = Mathf.FloorToInt(caster.Stats.CurrentMana);
                    int affordableFromFuel = Mathf.CeilToInt(missingDurability / 2.0f);
                    int manaToSpend = Mathf.Min(new[] { 10, availableMana, affordableFromFuel });
                    float restored = Mathf.Min(missingDurability, manaToSpend * 2.0f);
                    // Mana is deducted only after RestoreFuel reports success, so a failed restore
                    // costs nothing.
                    if (manaToSpend > 0 && restored > 0.0f && _lanterns.RestoreFuel(profile, restored))
                    {
                        caster.Stats.SetMana(caster.Stats.CurrentMana - manaToSpend);
                        PlaySkillSound(caster, GlobalAudioManager.Sounds.SFX_Burn_Stamina, 0.92f, 1.08f);
                        _effects.CreateKindlingFlame(caster, profile);
                        _log.LogInfo("Arcane Kindling audit: converted " + manaToSpend + " Mana into " + restored.ToString("0.##") + " lantern fuel; no combat effect dispatched.");
                    }
                }
                return;
            }
            if (skill.ItemID == -59882)
            {
                if (_lanterns.TryResolve(caster, out profile) && _lanterns.SpendFuel(profile, 20.0f))
                {
                    Dazzle(caster, profile);
                }
                return;
            }
            if (skill.ItemID == -59885)
            {
                if (!HasPending(caster, -59885) && _lanterns.TryResolve(caster, out profile) && _lanterns.SpendFuel(profile, 30.0f))
                {
                    // Fuel is paid now, but placement runs in Tick two seconds later.
                    QueueActivation(caster, profile, -59885, 2.0f);
                }
                return;
            }
            if (skill.ItemID == -59886)
            {
                if (_lanterns.TryResolve(caster, out profile) && _lanterns.SpendFuel(profile, 25.0f))
                {
                    // The fuel is spent here, and the shadow service is told to expect the coming
                    // summon for this caster.
                    _shadows.ExpectSummon(caster);
                }
                return;
            }
            if (skill.ItemID == -59889)
            {
                PlaySkillSound(caster, GlobalAudioManager.Sounds.SFX_SpellCastBlood, 0.96f, 1.04f);
                _shadows.Consume(caster);
            }
        }

        /// <summary>
        /// Starts the cooldown of a Lamplighter active at button press, for local players and
        /// positive base cooldowns. It scales the base by the owner's activation modifier, writes
        /// the result and reset values into the Skill's private fields, and clears the in-progress
        /// flag. Example: cooldown 40 with modifier 0.8 leaves 32 seconds.
        /// </summary>
        internal void CommitCooldown(Skill skill)
        {
            if (skill == null || !IsLamplighterActive(skill.ItemID) || skill.OwnerCharacter == null
                || !skill.OwnerCharacter.IsLocalPlayer || skill.Cooldown <= 0.0f)
            {
                return;
            }

            float modifier = skill.OwnerCharacter.GetCooldownModifierOnSkillActivation(skill.Cooldown);
            float remainingCooldown = Mathf.Max(0.0f, modifier * skill.Cooldown);
            SkillCooldownModifierField.SetValue(skill, modifier);
            SkillRemainingCooldownField.SetValue(skill, remainingCooldown);
            SkillLastCooldownUpdateField.SetValue(skill, -999.0f);
            SkillReceivedCooldownProgressField.SetValue(skill, -1.0f);
            SkillInProgressField.SetValue(skill, false);
            // Registers the skill so PreserveCommittedCooldown keeps treating its cooldown as
            // already committed.
            _committedCooldowns.Add(skill);

            if (skill.ItemID == -59885)
            {
                _log.LogInfo("Beacon cooldown committed at button press: " + remainingCooldown.ToString("0.##")
                    + " second(s), before delayed placement.");
            }
        }

        /// <summary>
        /// Returns true while a committed cooldown still has time left, clearing the in-progress
        /// flag each time. Once the stored remaining time reaches zero, the skill is forgotten and
        /// false is returned, as for skills that were never committed.
        /// </summary>
        internal bool PreserveCommittedCooldown(Skill skill)
        {
            if (skill == null || !_committedCooldowns.Contains(skill))
            {
                return false;
            }

            float remainingCooldown = (float)SkillRemainingCooldownField.GetValue(skill);
            if (remainingCooldown <= 0.0f)
            {
                _committedCooldowns.Remove(skill);
                return false;
            }

            SkillInProgressField.SetValue(skill, false);
            return true;
        }

        /// <summary>
        /// Runs for skill -59880 on the local player before the cast resolves. It sets cast
        /// movement to 80% with -59887 known (60% otherwise), opens a 3.75-second hit window,
        /// resets the once-per-cast audit flag, and queues the flame visual 0.5 seconds out.
        /// </summary>
        internal void PrepareSkillUse(Skill skill)
        {
            if (skill == null || skill.ItemID != -59880 || skill.OwnerCharacter == null || !skill.OwnerCharacter.IsLocalPlayer)
            {
                return;
            }
            LanternProfile profile;
            if (_lanterns.TryResolve(skill.OwnerCharacter, out profile))
            {
                Character caster = skill.OwnerCharacter;
                bool brilliant = Knows(caster, -59887);
                skill.MobileCastMovementMult = brilliant ? 0.8f : 0.6f;
                _lanternFlameWindows[caster] = Time.time + 3.75f;
                _loggedLanternFlameCast.Remove(caster);
                QueueActivation(caster, profile, -59880, 0.5f);
            }
        }

        /// <summary>
        /// Runs queued activations that are due and then expires finished Lantern Flame windows;
        /// now is compared with values built from Time.time.
        /// </summary>
        internal void Tick(float now)
        {
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = _pendingActivations.Count - 1; i >= 0; i--)
            {
                PendingActivation pending = _pendingActivations[i];
                if (pending == null || pending.Owner == null)
                {
                    _pendingActivations.RemoveAt(i);
                    continue;
                }
                if (now < pending.ExecuteAt)
                {
                    continue;
                }
                // Removed before running, so each entry fires at most once; entries whose owner
                // died are dropped without running.
                _pendingActivations.RemoveAt(i);
                if (pending.Owner.IsDead)
                {
                    continue;
                }
                if (pending.SkillId == -59880)
                {
                    BeginLanternFlame(pending.Owner, pending.Profile);
                }
                else if (pending.SkillId == -59882)
                {
                    Dazzle(pending.Owner, pending.Profile);
                }
                else if (pending.SkillId == -59885 && !_beacons.IsActive(pending.Owner))
                {
                    _beacons.Place(pending.Owner, pending.Profile);
                }
            }
            // Keys are collected first because a Dictionary cannot be changed while it is being
            // enumerated; a destroyed Unity character compares equal to null and is removed too.
            var expired = new System.Collections.Generic.List<Character>();
            foreach (var pair in _lanternFlameWindows)
            {
                if (pair.Key == null || now > pair.Value)
                {
                    expired.Add(pair.Key);
                }
            }
            for (int i = 0; i < expired.Count; i++)
            {
                _lanternFlameWindows.Remove(expired[i]);
                _loggedLanternFlameCast.Remove(expired[i]);
            }
        }

        /// <summary>
        /// Filters and rewrites incoming hits. It returns false for hits from code-driven skill
        /// sources, for shadow or Lantern Flame hits on allies, and for flame hits outside the
        /// cone. Shadow hits get fixed Ethereal damage, and flame hits get status build-ups, the
        /// brilliant multipliers and the flat-defense additions. Any other hit returns true
        /// untouched.
        /// </summary>
        internal bool ProcessIncomingHit(Character target, UnityEngine.Object damageSource, Character dealer, ref DamageList damage, ref float impact)
        {
            if (IsCodeDrivenNoHitSource(damageSource))
            {
                return false;
            }
            if (target == null || dealer == null)
            {
                return true;
            }
            Character owner;
            // A dealer owned by a shadow caster has its damage replaced entirely: 25 Ethereal, or
            // 27.5 when the dealer carries the Ethereal Living Flame status.
            if (_shadows.TryGetOwner(dealer, out owner))
            {
                if (_world.IsAlly(owner, target))
                {
                    return false;
                }
                float preMistShadowDamage = _statuses.Has(dealer, "Lamplighter Living Flame (Ethereal)") ? 27.5f : 25.0f;
                damage = new DamageList(DamageType.Types.Ethereal, preMistShadowDamage);
                return true;
            }
            if (!IsLanternFlameSource(damageSource, dealer))
            {
                return true;
            }
            if (_world.IsAlly(dealer, target))
            {
                return false;
            }

            bool brilliant = Knows(dealer, -59887);
            if (!IsWithinLanternFlameCone(dealer, target, brilliant))
            {
                return false;
            }

            LanternProfile profile;
            if (!_lanterns.TryResolve(dealer, out profile))
            {
                return true;
            }

            // Later steps change a damage entry in place, so they act on the cloned list that goes
            // back out through the ref parameter.
            if (damage != null)
            {
                damage = damage.Clone();
            }
            // Damage and impact are captured here, before brilliant scaling and defense additions,
            // as the baseline for the audit percentages.
            float declaredDamage = damage == null ? 0.0f : damage.TotalDamage;
            float declaredImpact = impact;
            bool mistActive = profile.Element == LanternElement.Ethereal && dealer.StatusEffectMngr != null && dealer.StatusEffectMngr.GetStatusEffectOfName("Mist") != null;

            string nativeElementalStatusName = null;
            bool nativeElementalStatusApplied = false;
            bool brilliantStatusApplied = false;
            string expectedStatus = GetExpectedNativeLanternFlameStatus(profile, brilliant);
            string expectedBrilliantStatus = brilliant ? GetExpectedBrilliantLanternFlameStatus(profile) : "none";
            // Copper (Physical) and Virgin (Decay) lanterns get their bleed or poison from a
            // runtime build-up of 15. For other elements, nativeElementalStatusName stays null and
            // the audit reports the skill-template build-up path.
            if (profile.Element == LanternElement.Physical)
            {
                nativeElementalStatusName = brilliant ? "Lamplighter Copper Extreme Bleeding" : "Lamplighter Copper Bleeding";
                nativeElementalStatusApplied = _statuses.BuildUp(target, dealer, nativeElementalStatusName, 15.0f);
            }
            else if (profile.Element == LanternElement.Decay)
            {
                nativeElementalStatusName = brilliant ? "Lamplighter Virgin Extreme Poison" : "Lamplighter Virgin Poison";
                nativeElementalStatusApplied = _statuses.BuildUp(target, dealer, nativeElementalStatusName, 15.0f);
            }
            // Brilliant multiplies damage by 1.6 and impact by 1.3; a 10-damage, 5-impact tick
            // becomes 16 and 6.5 before the defense additions.
            if (brilliant)
            {
                if (damage != null)
                {
                    damage = damage * 1.6f;
                }
                impact *= 1.3f;
                if (profile.Element == LanternElement.Physical)
                {
                    brilliantStatusApplied = false;
                }
                else if (profile.Element == LanternElement.Decay)
                {
                    // For Decay, the extreme poison build-up above already counts as the brilliant
                    // status, so its result is reused instead of stacking a second build-up.
                    brilliantStatusApplied = nativeElementalStatusApplied;
                }
                else if (profile.Element == LanternElement.Ethereal)
                {
                    brilliantStatusApplied = _statuses.BuildUp(target, dealer, "Lamplighter Brilliant Pain", 15.0f);
                }
                else
                {
                    // Elements not listed by name get an elemental hex build-up chosen from the
                    // lantern element.
                    brilliantStatusApplied = _statuses.BuildUpElementalHex(target, dealer, profile.Element, 15.0f);
                }
            }

            float preFlatDamage = damage == null ? 0.0f : damage.TotalDamage;
            float preFlatImpact = impact;
            float damageDefense;
            float impactDefense;
            // Must follow brilliant scaling, because the protection is added to the already-scaled
            // values.
            ApplyLanternFlameFlatDefenseBypass(target, profile, ref damage, ref impact, out damageDefense, out impactDefense);

            // Logs once per cast; PrepareSkillUse and Tick clear the flag when a new window opens
            // or the old one ends.
            if (!_loggedLanternFlameCast.Contains(dealer))
            {
                _loggedLanternFlameCast.Add(dealer);
                // These bonuses compare final values with the captured baseline, so they include
                // the defense additions as well as the brilliant multipliers.
                float brilliantDamageBonus = Mathf.Max(0.0f, (damage == null ? 0.0f : damage.TotalDamage) - declaredDamage);
                float brilliantImpactBonus = Mathf.Max(0.0f, impact - declaredImpact);
                float damageIncreasePercent = declaredDamage > 0.0001f ? brilliantDamageBonus / declaredDamage * 100.0f : 0.0f;
                float impactIncreasePercent = declaredImpact > 0.0001f ? brilliantImpactBonus / declaredImpact * 100.0f : 0.0f;
                _log.LogInfo("Lantern Flame audit: element=" + profile.Element + ", declared base tick=" + GetDeclaredTickDamage(profile).ToString("0.###")
                    + ", game-scaled input=" + declaredDamage.ToString("0.###") + ", Mist active=" + mistActive + ", Brilliant=" + brilliant
                    + ", intended pre-mitigation=" + preFlatDamage.ToString("0.###") + ", flat-defense compensated input=" + (damage == null ? 0.0f : damage.TotalDamage).ToString("0.###")
                    + ", ignored flat damage defense=" + damageDefense.ToString("0.###")
                    + ", Brilliant damage added=" + brilliantDamageBonus.ToString("0.###") + " (" + damageIncreasePercent.ToString("0.#") + "%)"
                    + ", declared impact=" + GetDeclaredImpact(profile).ToString("0.###") + ", game-scaled impact=" + declaredImpact.ToString("0.###")
                    + ", intended impact=" + preFlatImpact.ToString("0.###") + ", flat-defense compensated impact=" + impact.ToString("0.###")
                    + ", ignored flat impact defense=" + impactDefense.ToString("0.###")
                    + ", Brilliant impact added=" + brilliantImpactBonus.ToString("0.###") + " (" + impactIncreasePercent.ToString("0.#") + "%)"
                    + ", effective cone reach=" + GetLanternFlameRange(brilliant).ToString("0.##") + "m, end width=" + LanternFlameEndWidth.ToString("0.##") + "m, cast movement="
                    + GetLanternFlameMovementPercent(brilliant).ToString("0") + "%, expected native status=" + expectedStatus
                    + ", native status path=" + (nativeElementalStatusName == null ? "skill-template buildup" : "runtime buildup accepted=" + nativeElementalStatusApplied)
                    + ", expected Brilliant status=" + expectedBrilliantStatus + ", Brilliant buildup accepted=" + brilliantStatusApplied + ".");
            }
            return true;
        }

        /// <summary>
        /// Decides whether a status build-up from source may land. Outside that source's Lantern
        /// Flame window, or without a resolvable lantern, everything is allowed. Inside it,
        /// Physical and Decay lanterns allow their own Lamplighter bleed or poison and block the
        /// listed generic statuses; names are matched ignoring case.
        /// </summary>
        internal bool ShouldAllowLanternFlameBuildUp(StatusEffect status, Character source)
        {
            if (status == null || source == null)
            {
                return true;
            }
            float endTime;
            if (!_lanternFlameWindows.TryGetValue(source, out endTime) || Time.time > endTime)
            {
                return true;
            }
            LanternProfile profile;
            if (!_lanterns.TryResolve(source, out profile))
            {
                return true;
            }

            string name = status.IdentifierName;
            if (profile.Element == LanternElement.Physical)
            {
                if (MatchesStatus(name, "Lamplighter Copper Bleeding", "Lamplighter Copper Extreme Bleeding"))
                {
                    return true;
                }
                return !MatchesStatus(name, "Bleeding", "Bleeding +", "Poisoned", "Poisoned +", "Weaken", "Curse", "Cursed", "Lamplighter Brilliant Pain");
            }
            if (profile.Element == LanternElement.Decay)
            {
                if (MatchesStatus(name, "Lamplighter Virgin Poison", "Lamplighter Virgin Extreme Poison"))
                {
                    return true;
                }
                return !MatchesStatus(name, "Bleeding", "Bleeding +", "Poisoned", "Poisoned +", "Weaken", "Curse", "Cursed", "Lamplighter Brilliant Cursed");
            }
            return true;
        }

        internal static float GetLanternFlameRange(bool brilliant)
        {
            return brilliant ? LanternFlameBrilliantRange : LanternFlameBaseRange;
        }

        /// <summary>
        /// Tests a target against a flat cone on the ground plane. Height is ignored, and the cone
        /// runs along the owner's horizontal facing. Distance along the facing must be in (0,
        /// range], and sideways distance must be within a half-width growing from 0.15 to 0.75.
        /// Example: base range 5, target 2.5 m ahead, allowed half-width 1.5 * 0.5 * 2.5 / 5 =
        /// 0.375 m.
        /// </summary>
        internal static bool IsWithinLanternFlameCone(Character owner, Character target, bool brilliant)
        {
            if (owner == null || target == null)
            {
                return false;
            }
            Vector3 forward = owner.transform.forward;
            forward.y = 0.0f;
            // A facing that is nearly straight up or down has no usable horizontal direction, so
            // the target is rejected.
            if (forward.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            forward.Normalize();
            Vector3 toTarget = target.CenterPosition - owner.CenterPosition;
            toTarget.y = 0.0f;
            float forwardDistance = Vector3.Dot(toTarget, forward);
            float maximumRange = GetLanternFlameRange(brilliant);
            if (forwardDistance <= 0.0f || forwardDistance > maximumRange)
            {
                return false;
            }
            // The absolute 2D cross product of the offset with the unit forward vector equals the
            // perpendicular distance from the cone's centre line.
            float crossTrackDistance = Mathf.Abs((toTarget.x * forward.z) - (toTarget.z * forward.x));
            float allowedHalfWidth = Mathf.Max(
                0.15f,
                LanternFlameEndWidth * 0.5f * forwardDistance / maximumRange);
            return crossTrackDistance <= allowedHalfWidth;
        }

        private static float GetLanternFlameMovementPercent(bool brilliant)
        {
            return brilliant ? 80.0f : 60.0f;
        }

        /// <summary>
        /// Recognises Lantern Flame damage from the item itself, from a Blast whose parent effect
        /// belongs to that item, or from any component under that skill. As a last case, any Blast
        /// counts while the dealer is in the SpellInvoke35 cast type and inside an open flame
        /// window. Callers must pass a non-null dealer for that last check.
        /// </summary>
        internal bool IsLanternFlameSource(UnityEngine.Object damageSource, Character dealer)
        {
            Item item = damageSource as Item;
            if (item != null && item.ItemID == -59880)
            {
                return true;
            }
            Blast blast = damageSource as Blast;
            Item blastItem = blast == null || blast.ParentEffect == null ? null : blast.ParentEffect.ParentSynchronizer as Item;
            if (blastItem != null && blastItem.ItemID == -59880)
            {
                return true;
            }
            Component component = damageSource as Component;
            Skill skill = component == null ? null : component.GetComponentInParent<Skill>();
            if (skill != null && skill.ItemID == -59880)
            {
                return true;
            }
            float until;
            return blast != null && dealer.CurrentSpellCast == Character.SpellCastType.SpellInvoke35
                && _lanternFlameWindows.TryGetValue(dealer, out until) && Time.time <= until;
        }

        private void BeginLanternFlame(Character owner, LanternProfile profile)
        {
            _effects.CreateLanternFlame(owner, profile, Knows(owner, -59887));
        }

        /// <summary>
        /// Plays the cast sound and flash, then gives each hostile within the horizontal radius one
        /// zero-damage hit pushing it away from the owner, adding Confusion when skill -59887 is
        /// known.
        /// </summary>
        private void Dazzle(Character owner, LanternProfile profile)
        {
            PlaySkillSound(owner, GlobalAudioManager.Sounds.SFX_SpellCastBlood, 0.96f, 1.04f);
            _effects.CreateFlash(owner, profile);
            var characters = _world.Snapshot();
            var targets = _world.HostilesWithinHorizontal(characters, owner, owner.CenterPosition, DazzlingFlashRadius);
            // Deduplicates the target list so no character is hit twice by one flash.
            var impacted = new HashSet<Character>();
            bool brilliant = Knows(owner, -59887);
            for (int i = 0; i < targets.Count; i++)
            {
                Character target = targets[i];
                if (target == null || !impacted.Add(target))
                {
                    continue;
                }

                Vector3 push = target.CenterPosition - owner.CenterPosition;
                // A target at the owner's centre has no push direction, so world forward is used
                // instead.
                target.ReceiveHit(null, new DamageList(DamageType.Types.Physical, 0.0f), push.sqrMagnitude > 0.001f ? push.normalized : Vector3.forward,
                    target.CenterPosition, 0.0f, 0.0f, owner, 60.0f, true);
                if (brilliant)
                {
                    _statuses.ApplyFirstAvailable(target, owner, new[] { "Confusion" });
                }
            }
            _log.LogInfo("Dazzling Flash audit: radius=" + DazzlingFlashRadius.ToString("0.#") + "m horizontal, " + impacted.Count
                + " unique hostile target(s), one impact each.");
        }

        /// <summary>
        /// Adds the target's flat protection for the lantern's damage type, plus barrier for
        /// non-physical types, onto that type's entry in the list, and physical protection onto
        /// impact. Example: protection 5 and barrier 3 raise a Fire entry of 10 to 18. A list
        /// without that type's entry is left unchanged, and the amounts added are returned for the
        /// audit.
        /// </summary>
        private static void ApplyLanternFlameFlatDefenseBypass(Character target, LanternProfile profile,
            ref DamageList damage, ref float impact, out float damageDefense, out float impactDefense)
        {
            damageDefense = 0.0f;
            impactDefense = 0.0f;
            if (target == null || target.Stats == null || profile == null)
            {
                return;
            }

            if (damage != null)
            {
                damageDefense = Mathf.Max(0.0f, target.Stats.GetDamageProtection(profile.DamageType));
                if (profile.DamageType != DamageType.Types.Physical)
                {
                    damageDefense += Mathf.Max(0.0f, target.Stats.GetBarrier());
                }
                DamageType selected = damage[profile.DamageType];
                if (selected != null)
                {
                    selected.Damage += damageDefense;
                }
            }
            impactDefense = Mathf.Max(0.0f, target.Stats.GetDamageProtection(DamageType.Types.Physical));
            impact += impactDefense;
        }

        /// <summary>
        /// Adds a delayed activation unless owner or profile is null or the same owner already has
        /// one pending for this skill, which keeps at most one entry per pair.
        /// </summary>
        private void QueueActivation(Character owner, LanternProfile profile, int skillId, float delay)
        {
            if (owner == null || profile == null || HasPending(owner, skillId))
            {
                return;
            }
            _pendingActivations.Add(new PendingActivation
            {
                Owner = owner,
                Profile = profile,
                SkillId = skillId,
                ExecuteAt = Time.time + delay
            });
            string ability = skillId == -59885 ? "Beacon" : skillId == -59880 ? "Lantern Flame VFX"
                : "Dazzling Flash";
            _log.LogInfo(ability + " queued for activation after " + delay.ToString("0.0") + " second(s).");
        }

        private bool HasPending(Character owner, int skillId)
        {
            for (int i = 0; i < _pendingActivations.Count; i++)
            {
                PendingActivation pending = _pendingActivations[i];
                if (pending != null && pending.Owner == owner && pending.SkillId == skillId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reference values reported only in the audit log; they play no part in the damage
        /// calculation.
        /// </summary>
        private static float GetDeclaredTickDamage(LanternProfile profile)
        {
            if (profile == null) return 0.0f;
            switch (profile.Element)
            {
                case LanternElement.Electric: return 3.16f;
                case LanternElement.Ethereal: return 2.75f;
                case LanternElement.Physical: return 3.6f;
                default: return 2.75f;
            }
        }

        private static float GetDeclaredImpact(LanternProfile profile)
        {
            if (profile == null) return 0.0f;
            if (profile.Element == LanternElement.Ethereal) return 3.05f;
            if (profile.Element == LanternElement.Physical) return 3.4f;
            return 2.65f;
        }

        /// <summary>
        /// Status names used only in the audit text; other elements, including the default case,
        /// report Burning.
        /// </summary>
        private static string GetExpectedNativeLanternFlameStatus(LanternProfile profile, bool brilliant)
        {
            if (profile == null) return "none";
            switch (profile.Element)
            {
                case LanternElement.Frost: return "Slow Down";
                case LanternElement.Electric: return "Sapped";
                case LanternElement.Ethereal: return "Haunted";
                case LanternElement.Decay: return brilliant ? "Extreme Poison" : "Poison";
                case LanternElement.Physical: return brilliant ? "Extreme Bleeding" : "Bleeding";
                default: return "Burning";
            }
        }

        private static string GetExpectedBrilliantLanternFlameStatus(LanternProfile profile)
        {
            if (profile == null) return "none";
            switch (profile.Element)
            {
                case LanternElement.Frost: return "Chill";
                case LanternElement.Electric: return "Doomed";
                case LanternElement.Ethereal: return "Pain";
                case LanternElement.Decay: return "Extreme Poison replaces Poison";
                case LanternElement.Physical: return "Extreme Bleeding replaces Bleeding";
                default: return "Scorched";
            }
        }

        /// <summary>
        /// Case-insensitive equality against any identifier; null or empty candidates never match.
        /// </summary>
        private static bool MatchesStatus(string candidate, params string[] identifiers)
        {
            if (string.IsNullOrEmpty(candidate) || identifiers == null)
            {
                return false;
            }
            for (int i = 0; i < identifiers.Length; i++)
            {
                if (string.Equals(candidate, identifiers[i], System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static void PlaySkillSound(Character owner, GlobalAudioManager.Sounds sound, float minPitch, float maxPitch)
        {
            if (owner != null && Global.AudioManager != null)
            {
                Global.AudioManager.PlaySoundAtPosition(sound, owner.transform, 0.0f, 1.0f, 1.0f, minPitch, maxPitch);
            }
        }

        /// <summary>
        /// Checks the three shapes a damage source can take: the item, a Blast owned through its
        /// parent effect, or a component under an Effect whose synchronizer is the item. A source
        /// matches when that item's ID is in CodeDrivenNoHitIds.
        /// </summary>
        private static bool IsCodeDrivenNoHitSource(UnityEngine.Object damageSource)
        {
            Item item = damageSource as Item;
            // A source that is an Item is decided here alone; the Blast and Effect checks below
            // are not tried for it.
            if (item != null)
            {
                return CodeDrivenNoHitIds.Contains(item.ItemID);
            }
            Blast blast = damageSource as Blast;
            Item blastItem = blast == null || blast.ParentEffect == null ? null : blast.ParentEffect.ParentSynchronizer as Item;
            if (blastItem != null && CodeDrivenNoHitIds.Contains(blastItem.ItemID))
            {
                return true;
            }
            Component component = damageSource as Component;
            Effect effect = component == null ? null : component.GetComponentInParent<Effect>();
            Item effectItem = effect == null ? null : effect.ParentSynchronizer as Item;
            return effectItem != null && CodeDrivenNoHitIds.Contains(effectItem.ItemID);
        }

        /// <summary>
        /// False when any link from character to skill knowledge is null, so missing data counts as
        /// not learned.
        /// </summary>
        private static bool Knows(Character character, int skillId)
        {
            return character != null && character.Inventory != null && character.Inventory.SkillKnowledge != null && character.Inventory.SkillKnowledge.IsItemLearned(skillId);
        }

        /// <summary>
        /// One delayed activation, with its due time taken from Time.time when it was queued; the
        /// lantern profile resolved at queue time is the one used when it fires.
        /// </summary>
        private sealed class PendingActivation
        {
            internal Character Owner;
            internal LanternProfile Profile;
            internal int SkillId;
            internal float ExecuteAt;
        }
    }
}
