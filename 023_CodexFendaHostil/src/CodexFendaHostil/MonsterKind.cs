/*
 * Lists the four kinds of monster the mod distinguishes.
 */
using BepInEx;
using UnityEngine;

namespace CodexFendaHostil
{
    internal enum MonsterKind
    {
        Stone, Fire, Ice, Forest
    }
}
