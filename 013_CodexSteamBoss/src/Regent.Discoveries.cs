/*
 * Holds the health-phase gate and the boss's tuning tables. PhaseGate splits a fixed maximum
 * health into three phases and decides how much of each hit applies. BossRules gives heights,
 * speeds and attack timings indexed by phase and action.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AI;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace CodexSteamBoss
{
    // A strike may damage only up to the active boundary and enters exactly one transition
    // at that boundary, without duplicating a completion or exiting while it is pending.
    internal sealed class PhaseGate
    {
        internal readonly float Maximum;
        internal int Phase { get; private set; }
        internal bool Pending { get; private set; }

        internal PhaseGate(float maximum)
        {
            if (float.IsNaN(maximum) || float.IsInfinity(maximum) || maximum <= 0f) throw new ArgumentOutOfRangeException("maximum");
            Maximum = maximum;
        }

        /// <summary>
        /// With a 3000 maximum this is 2000 in phase 0, 1000 in phase 1 and 0 in phase 2.
        /// </summary>
        internal float Boundary { get { return Maximum*(2-Phase)/3f; } }

        // Returns the amount of damage to apply. Damage reaching the boundary is clamped there
        // and arms exactly one transition.
        internal float Damage(float health, float incoming)
        {
            if (float.IsNaN(incoming) || float.IsInfinity(incoming)) return 0f;
            if (incoming <= 0f) return incoming;
            if (Pending) return 0f; // absorbed while a transition is pending
            if (Phase >= 2) return incoming;
            // For example, in phase 0 with 2100 health, a 300 hit gives floor 100, so 100 applies
            // and the transition arms, while a 50 hit applies in full.
            var floor = Math.Max(0f,health-Boundary);
            if (incoming >= floor) { Pending = true; return floor; }
            return incoming;
        }

        /// <summary>
        /// Returns false and changes nothing unless a transition is pending below phase 2.
        /// </summary>
        internal bool Complete()
        {
            if (!Pending || Phase >= 2) return false;
            Phase++; Pending = false; return true;
        }
    }

    internal static class BossRules
    {
        internal const float Health = 3000f;
        internal const float TransitionSeconds = 2.8f;
        internal const float SwapSeconds = 1.4f;
        internal const float Leash = 18f;
        internal const float DamageRadius = 26.0f;
        internal const float AttackTempo = 1.12f;
        internal const float MovementTempo = 1.15f;
    internal static readonly float[] Heights=new[]{4.2f,3.6f,3.4f};
    internal static readonly float[] Speeds=new[]{2.6f*MovementTempo,3.7f*MovementTempo,3.1f*MovementTempo};
    /// <summary>
    /// True inside a horizontal circle of radius 26 around x 0, z 84, within 10 of zero height.
    /// </summary>
    internal static bool Inside(float x,float y,float z) { return x*x+(z-84f)*(z-84f)<676f && Math.Abs(y)<10f; }
    internal static bool Contacts(int phase,int action) { return phase==1 && (action==0 || action==1); }
    /// <summary>
    /// Hit times divided by AttackTempo: phase 0 action 1 fires at about 0.80, 1.05 and 1.30, phase
    /// 1 action 0 at about 0.58 and 1.0, and everything else once.
    /// </summary>
    internal static float[] Releases(int phase,int action)
    {
        if(phase==0 && action==1) return new[]{.9f/AttackTempo,1.18f/AttackTempo,1.46f/AttackTempo};
        if(phase==1 && action==0) return new[]{.65f/AttackTempo,1.12f/AttackTempo};
        return new[]{(action==2?1.48f:phase==2?1.08f:.88f)/AttackTempo};
    }
    internal static float Duration(int action) { return (action==1?2.2f:action==0?1.8f:2.6f)/AttackTempo; }
    internal static float Recovery(int phase) { return (phase==1?1.35f:phase==0?1.65f:1.6f)*.85f; }
    internal static int Action(int phase,int sequence,float distance)
    {
        // Beyond 5 in phase 1, actions alternate 1 and 2 by sequence parity; otherwise they cycle
        // 0, 1, 2.
        if(phase==1 && distance>5f) return sequence%2!=0?2:1;
        return sequence%3;
    }
    }

}
