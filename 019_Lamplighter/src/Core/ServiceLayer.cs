/*
 * Gives the rest of the code one entry point for status effects and character lookups.
 * StatusService looks up status prefabs by identifier name through ResourcesPrefabManager and
 * adds, refreshes, replaces, builds up, checks or removes them on a target. Its methods return
 * false when the target, its status manager, the prefab manager (except in Refresh) or the prefab
 * is missing. WorldQuery copies the registered characters into a new list, skipping null entries.
 * Its range queries filter a list the caller supplies, so a single snapshot can serve several
 * queries, and each query allocates a fresh result list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lamplighter.Core;

internal sealed class StatusService
{
    /// <summary>
    /// An existing effect with more than refreshBelowSeconds left is kept and counts as success.
    /// With a threshold of 5, an effect at 7 seconds is left alone, while one at 3 seconds is
    /// applied again. This returns true whatever AddStatusEffect returns, unlike Replace.
    /// </summary>
    internal bool Refresh(Character target, Character source, string identifier, float refreshBelowSeconds)
    {
        if (target == null || target.StatusEffectMngr == null)
        {
            return false;
        }

        StatusEffect existing = target.StatusEffectMngr.GetStatusEffectOfName(identifier);
        if (existing != null && existing.RemainingLifespan > refreshBelowSeconds)
        {
            return true;
        }

        // Unlike the other methods, this one tolerates a missing prefab manager by treating the
        // prefab as not found.
        StatusEffect prefab = ResourcesPrefabManager.Instance == null
            ? null
            : ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier);
        if (prefab == null)
        {
            return false;
        }

        target.StatusEffectMngr.AddStatusEffect(prefab, source);
        return true;
    }

    internal bool Replace(Character target, Character source, string identifier)
    {
        if (target == null || target.StatusEffectMngr == null || ResourcesPrefabManager.Instance == null)
        {
            return false;
        }

        StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier);
        if (prefab == null)
        {
            return false;
        }

        // The prefab is confirmed to exist before the old effect is removed, so an unknown
        // identifier leaves the current effect in place.
        StatusEffect existing = target.StatusEffectMngr.GetStatusEffectOfName(identifier);
        if (existing != null)
        {
            target.StatusEffectMngr.RemoveStatusWithIdentifierName(identifier);
        }
        return target.StatusEffectMngr.AddStatusEffect(prefab, source) != null;
    }

    /// <summary>
    /// Identifiers are tried in order, and only the first that has a prefab is applied. Later ones
    /// are skipped, and an empty sequence returns false.
    /// </summary>
    internal bool ApplyFirstAvailable(Character target, Character source, IEnumerable<string> identifiers)
    {
        if (target == null || target.StatusEffectMngr == null || ResourcesPrefabManager.Instance == null)
        {
            return false;
        }

        foreach (string identifier in identifiers)
        {
            StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier);
            if (prefab == null)
            {
                continue;
            }

            target.StatusEffectMngr.AddStatusEffect(prefab, source);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the same element-to-status table as BuildUpElementalHex, with Fire and unlisted
    /// elements mapping to Scorched. The 5-second threshold means a hex is reapplied only once it
    /// has 5 seconds or less remaining.
    /// </summary>
    internal bool ApplyElementalHex(Character target, Character source, LanternElement element)
    {
        string identifier;
        switch (element)
        {
            case LanternElement.Frost: identifier = LamplighterIds.BrilliantChilledStatus; break;
            case LanternElement.Electric: identifier = LamplighterIds.BrilliantDoomedStatus; break;
            case LanternElement.Ethereal: identifier = LamplighterIds.BrilliantHauntedStatus; break;
            case LanternElement.Decay: identifier = LamplighterIds.BrilliantCursedStatus; break;
            case LanternElement.Physical: identifier = LamplighterIds.BrilliantPainStatus; break;
            default: identifier = LamplighterIds.BrilliantScorchedStatus; break;
        }
        return Refresh(target, source, identifier, 5.0f);
    }

    internal bool BuildUpElementalHex(Character target, Character source, LanternElement element, float buildup)
    {
        string identifier;
        switch (element)
        {
            case LanternElement.Frost: identifier = LamplighterIds.BrilliantChilledStatus; break;
            case LanternElement.Electric: identifier = LamplighterIds.BrilliantDoomedStatus; break;
            case LanternElement.Ethereal: identifier = LamplighterIds.BrilliantHauntedStatus; break;
            case LanternElement.Decay: identifier = LamplighterIds.BrilliantCursedStatus; break;
            case LanternElement.Physical: identifier = LamplighterIds.BrilliantPainStatus; break;
            default: identifier = LamplighterIds.BrilliantScorchedStatus; break;
        }
        return BuildUp(target, source, identifier, buildup);
    }

    /// <summary>
    /// Goes through AddStatusEffectBuildUp, which ShadowStatusAdapter intercepts, so this can
    /// report true even when that prefix blocked the build-up.
    /// </summary>
    internal bool BuildUp(Character target, Character source, string identifier, float buildup)
    {
        if (target == null || target.StatusEffectMngr == null || ResourcesPrefabManager.Instance == null)
        {
            return false;
        }

        StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier);
        if (prefab == null)
        {
            return false;
        }

        target.StatusEffectMngr.AddStatusEffectBuildUp(prefab, buildup, source);
        return true;
    }

    internal bool Has(Character target, string identifier)
    {
        return target != null
            && target.StatusEffectMngr != null
            && target.StatusEffectMngr.GetStatusEffectOfName(identifier) != null;
    }

    internal void Remove(Character target, string identifier)
    {
        if (target != null && target.StatusEffectMngr != null)
        {
            target.StatusEffectMngr.RemoveStatusWithIdentifierName(identifier);
        }
    }
}

internal sealed class WorldQuery
{
    internal List<Character> Snapshot()
    {
        List<Character> snapshot = new List<Character>();
        if (CharacterManager.Instance == null || CharacterManager.Instance.Characters == null)
        {
            return snapshot;
        }

        foreach (Character character in CharacterManager.Instance.Characters.Values)
        {
            if (character != null)
            {
                snapshot.Add(character);
            }
        }
        return snapshot;
    }

    /// <summary>
    /// The owner counts as its own ally. Any living character of the same faction also counts.
    /// </summary>
    internal bool IsAlly(Character owner, Character candidate)
    {
        if (owner == null || candidate == null || candidate.IsDead)
        {
            return false;
        }
        return owner == candidate || owner.Faction == candidate.Faction;
    }

    /// <summary>
    /// Self, dead, quest-untargetable and invincible characters are excluded. Only AI characters of
    /// a different faction qualify, so a non-AI character of another faction is never hostile.
    /// </summary>
    internal bool IsHostile(Character owner, Character candidate)
    {
        if (owner == null || candidate == null || owner == candidate || candidate.IsDead || candidate.QuestNonTargetable || candidate.Invincible || candidate.QuestInvicibility)
        {
            return false;
        }
        return candidate.IsAI && owner.Faction != candidate.Faction;
    }

    internal List<Character> AlliesWithin(IList<Character> characters, Character owner, Vector3 center, float radius)
    {
        List<Character> results = new List<Character>();
        // Compares squared distances to avoid a square root, and the boundary is inclusive. With
        // radius 3 the limit is 9, so a candidate at offset (2, 2, 0), whose squared distance is
        // 8, is included.
        float radiusSqr = radius * radius;
        for (int index = 0; index < characters.Count; index++)
        {
            Character candidate = characters[index];
            if (!IsAlly(owner, candidate))
            {
                continue;
            }

            if ((candidate.CenterPosition - center).sqrMagnitude <= radiusSqr)
            {
                results.Add(candidate);
            }
        }
        return results;
    }

    internal List<Character> HostilesWithin(IList<Character> characters, Character owner, Vector3 center, float radius)
    {
        List<Character> results = new List<Character>();
        float radiusSqr = radius * radius;
        for (int index = 0; index < characters.Count; index++)
        {
            Character candidate = characters[index];
            if (!IsHostile(owner, candidate))
            {
                continue;
            }

            if ((candidate.CenterPosition - center).sqrMagnitude <= radiusSqr)
            {
                results.Add(candidate);
            }
        }
        return results;
    }

    /// <summary>
    /// Ignores height in both tests. If the centre point is out of range, it tries again with the
    /// closest point on the candidate's movement collider bounds, so a large body whose edge is
    /// within reach still counts. For example, with radius 2, a centre 3 m away whose bounds reach
    /// 1.5 m from the query point matches.
    /// </summary>
    internal List<Character> HostilesWithinHorizontal(IList<Character> characters, Character owner, Vector3 center, float radius)
    {
        List<Character> results = new List<Character>();
        float radiusSqr = radius * radius;
        for (int index = 0; index < characters.Count; index++)
        {
            Character candidate = characters[index];
            if (!IsHostile(owner, candidate))
            {
                continue;
            }

            Vector3 candidatePosition = candidate.CenterPosition;
            Vector3 delta = candidatePosition - center;
            delta.y = 0.0f;
            bool matched = delta.sqrMagnitude <= radiusSqr;
            if (!matched && candidate.CharMoveBlockCollider != null)
            {
                Vector3 candidateSurface = candidate.CharMoveBlockCollider.bounds.ClosestPoint(center);
                delta = candidateSurface - center;
                delta.y = 0.0f;
                matched = delta.sqrMagnitude <= radiusSqr;
            }

            if (matched)
            {
                results.Add(candidate);
            }
        }
        return results;
    }
}
