/*
 * Declares the frog's two attack kinds and the phases of its action cycle.
 */
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace CodexSapoBrejo
{
internal enum FrogAttack { Tongue, Venom }
internal enum FrogPhase { Idle, Warning, Extend, Retract, Spit, Recovery, Dead }
}
