/*
 * Tests the three-form Regent of the Furnace through the host's printed lines. Approach and Forms
 * are Lazy, so each scripted run starts once, on first use, and is shared by every test reading
 * it; tests needing other positions start their own run. Answer slices the output after the n-th
 * echo "> command" up to the next echo. PlayerHealth parses the number before the slash in the
 * n-th shown Player line, so readings can be subtracted.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 013_CodexSteamBoss: the three-form Regent of the Furnace in the steam district.
    public class SteamBossTests
    {
        private const string Boss = "Regente da Fornalha";

        // The player wakes the boss and lets it close in and shoot.
        private static readonly Lazy<HostRun> Approach = new Lazy<HostRun>(() => HostRun.Start("OCK_codexsteamdistrict",
            "player 0 0 64", "wait 3", "list", "wait 10", "list", "show Player"));

        // The player breaks each form with 1500 from afar and stands in the new form's reach between blows, then leaves.
        private static readonly Lazy<HostRun> Forms = new Lazy<HostRun>(() => HostRun.Start("OCK_codexsteamdistrict",
            "player 0 0 64", "wait 3", "player 0 0 40", "hit " + Boss + " 1500", "wait 4", "player 0 0 76", "wait 5", "show Player",
            "player 0 0 40", "hit " + Boss + " 1500", "wait 4", "player 0 0 60", "wait 6", "show Player",
            "hit " + Boss + " 1500", "wait 2", "scene CierzoNewTerrain", "wait 1", "list"));

        // What the host printed after the n-th (0-based) echo of the command, up to the next command.
        private static string[] Answer(HostRun run, string command, int n = 0)
        {
            // Indexes of every echo of the command; an n beyond their count makes at[n] throw.
            int[] at = Enumerable.Range(0, run.Lines.Length).Where(i => run.Lines[i] == "> " + command).ToArray();
            // Collection stops at the next line starting with "> ", which is the next echoed
            // command.
            return run.Lines.Skip(at[n] + 1).TakeWhile(l => !l.StartsWith("> ")).ToArray();
        }

        // The player's health in the n-th `show Player`.
        private static float PlayerHealth(HostRun run, int n)
        {
            string line = Answer(run, "show Player", n).First(l => l.StartsWith("Player "));
            // The +7 skips "health=", so "health=86.0/100.0" leaves "86.0/100.0", parsed up to the
            // slash as 86.
            string value = line.Substring(line.IndexOf("health=") + 7);
            // InvariantCulture keeps "." as the decimal separator whatever the machine's culture.
            return float.Parse(value.Substring(0, value.IndexOf('/')), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void BossTemplateIsRegistered()
        {
            HostRun run = HostRun.Start("CierzoNewTerrain", "spawn codex.character.steam.regent 0 0 5");
            Assert.Contains(run.Lines, l => l.EndsWith("[SteamRegent] Regente0.2.1:3000HP totais;LightAssault -> Robot -> Cyborg. Somente OCK_codexsteamdistrict"));
            Assert.Contains(run.Lines, l => l.StartsWith("spawned Regente da Fornalha uid=codex.character.steam.regent") && l.EndsWith("health=3000.0 faction=Boss"));
        }

        [Fact]
        public void BossRisesWhenThePlayerComesNear()
        {
            // At z 64 the player is 20 m from the boss's spawn at z 84.
            Assert.Contains(Answer(Approach.Value, "wait 3"), l => l.Contains("[SteamRegent] SPAWN_READY (0.00, 0.03, 84.00);3000HP;3formas;receiver="));
            Assert.Contains(Answer(Approach.Value, "list", 0), l => l.StartsWith("object Codex_Regente_Fornalha at (0.00, 0.00, 84.00)"));
        }

        [Fact]
        public void DamageStopsAtEachFormAndTheBossTransforms()
        {
            Assert.Contains(Forms.Value.Lines, l => l.Contains("[SteamRegent] TRANSITION_BEGIN phase=0 hp=2000"));
            // A 1500 hit on 3000 health deals only 1000, because damage stops at the form's 2000
            // threshold.
            Assert.Contains(Answer(Forms.Value, "hit " + Boss + " 1500", 0), l => l == "hit Regente da Fornalha: 1500 Physical dealt, 1000 taken; health=2000.0/3000.0");
            Assert.Contains(Answer(Forms.Value, "wait 4", 0), l => l.Contains("[SteamRegent] PHASE_ACTIVE 1 hp=2000/3000"));
            // The second wait 4 follows the second 1500 hit, which stops at 1000 and activates
            // form 2.
            Assert.Contains(Answer(Forms.Value, "wait 4", 1), l => l.Contains("[SteamRegent] PHASE_ACTIVE 2 hp=1000/3000"));
        }

        [Fact]
        public void BossClosesInOnThePlayer()
        {
            string near = Answer(Approach.Value, "list", 1).First(l => l.StartsWith("character Regente da Fornalha "));
            // Reads the distance after d= from the second list, 10 s after the first.
            float d = float.Parse(near.Substring(near.LastIndexOf("d=") + 2), CultureInfo.InvariantCulture);
            Assert.InRange(d, 10f, 14.5f);
        }

        [Fact]
        public void EnergyBoltsTake14()
        {
            // Approach's player starts at 100, so the loss must be a positive multiple of 14.
            float taken = 100f - PlayerHealth(Approach.Value, 0);
            Assert.True(taken > 0 && taken % 14f == 0f, "taken " + taken);
        }

        [Fact]
        public void RobotMeleeHitsInReach()
        {
            // Form 1 at arm's length: 15 twice or 22 once (its bolts would take 14 a release).
            float taken = 100f - PlayerHealth(Forms.Value, 0);
            // The allowed set also accepts a single 15 landing before the reading.
            Assert.Contains(taken, new[] { 15f, 22f, 30f });
        }

        [Fact]
        public void DischargePulseTakes18InReach()
        {
            // The player steps to z 80, 4 m from the spawn point, and stays; health reads 30 after
            // 6 s and 12 after 4 more, the pulse's 18.
            HostRun run = HostRun.Start("OCK_codexsteamdistrict", "player 0 0 64", "wait 3", "player 0 0 80", "wait 6", "show Player", "wait 4", "show Player");
            // Two bolts at once, then one bolt released three times, then the pulse.
            Assert.Equal(30f, PlayerHealth(run, 0));
            Assert.Equal(12f, PlayerHealth(run, 1));
        }

        [Fact]
        public void CyborgLaserTakes22()
        {
            // The laser's 22 and the fan bolts' 11 each.
            float taken = PlayerHealth(Forms.Value, 0) - PlayerHealth(Forms.Value, 1);
            // This is the difference between Forms' two readings; for example, the laser plus two
            // fan bolts would give 22 + 11 + 11 = 44.
            Assert.True(taken >= 22f && (taken - 22f) % 11f == 0f, "taken " + taken);
        }

        [Fact]
        public void AttacksAreWarnedAndHeard()
        {
            // A windup warning object must exist in the second list, and a sound line anywhere in
            // the run.
            Assert.Contains(Answer(Approach.Value, "list", 1), l => l.StartsWith("object Regent_Windup_Warning "));
            Assert.Contains(Approach.Value.Lines, l => l.StartsWith("[Sound] RegentTech0 at "));
        }

        [Fact]
        public void TheThirdBreakKillsTheBoss()
        {
            // The third 1500 hit on the remaining 1000 kills the boss in phase 2.
            Assert.Contains(Answer(Forms.Value, "hit " + Boss + " 1500", 2), l => l.Contains("[SteamRegent] BOSS_DEAD phase=2;one native receiver;no new loot configured"));
        }

        [Fact]
        public void LeavingTheDistrictRemovesTheBoss()
        {
            string[] list = Answer(Forms.Value, "list");
            // Forms' only list comes after the scene change, so its first line names the new
            // scene.
            Assert.StartsWith("scene CierzoNewTerrain;", list[0]);
            Assert.DoesNotContain(list, l => l.Contains(Boss) || l.Contains("Codex_Regente_Fornalha") || l.Contains("Regent_"));
        }

        [Fact]
        public void WithoutItsBundleTheBossWaits()
        {
            // Returning null for the bundle removes it; within 21 s there must be at least two
            // missing messages and no spawn.
            HostRun run = AlteredRun.Start("steamregent", b => null, "OCK_codexsteamdistrict", "player 0 0 64", "wait 21");
            Assert.True(run.Count("steamregent bundle missing") >= 2);
            Assert.Equal(0, run.Count("SPAWN_READY"));
        }
    }
}
