/*
 * Gives the spawning code a default route: nearest-player, nearest-opponent and message calls are
 * handed to helpers from other plugins, with messages reported under "Mare".
 */
using UnityEngine;
using CodexColossoFloresta;
using CodexValePrismatico;
using CodexFendaHostil;

namespace CodexLoboGelo
{
internal sealed class Plugin
{
    internal static readonly Plugin Instance = new Plugin();
    internal static Character NearestPlayer(Vector3 p, float r) { return CodexValePrismatico.Plugin.NearestPlayer(p, r, r <= 40f); }
    internal static Character NearestOpponent(Vector3 p, float r) { return SummonCombat.NearestOpponent(p, r); }
    internal void Message(string s) { CodexValePrismatico.Plugin.Report("Mare", s); }
}
}
