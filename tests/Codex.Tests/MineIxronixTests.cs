/*
 * Runs the frozen-mine scene with a floor and the player placed in the hall, then checks the
 * Ixronix boss through its log lines and the health and position lines the host prints. Hall keeps
 * the player within reach of the boss's attacks, while Above lifts the player out of the damage
 * band but not out of targeting, for the slow tests. The last fact feeds the host a changed asset
 * file with one animation entry removed.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace Codex.Tests
{
    // 028_CodexColiseumEnemies: the Ixronix boss of the frozen mine.
    public class MineIxronixTests
    {
        private const string Mine = "OCK_codexfrozenmine";
        private const string Boss = "Ixronix da Geada";
        /// <summary>
        /// Lays a 48 × 64 m floor centred at (-4, -0.5, 134), puts the player at z 125 on it, and
        /// waits 5 s before the test's own commands.
        /// </summary>
        private static readonly string[] Hall = { "object MineContinuousWalkableFloor_A -4 -0.5 134 48 1 64", "player -4 0 125", "wait 5" };
        // 10 m above the floor the player is still a target (12 m band) but out of the boss's damage band (8 m).
        private static readonly string[] Above = { "object MineContinuousWalkableFloor_A -4 -0.5 134 48 1 64", "player -4 10 125", "wait 5" };

        /// <summary>
        /// Appends the test's commands after the setup commands, keeping their order.
        /// </summary>
        private static HostRun Run(string[] start, params string[] then) { return HostRun.Start(Mine, start.Concat(then).ToArray()); }

        [Fact]
        public void HittingTheBossSkipsTheMissingNativeAiMonitorOnce()
        {
            HostRun run = Run(Hall, "hit " + Boss + " 50", "hit " + Boss + " 50");
            // Two hits, but the skip message must appear only once.
            Assert.Equal(1, run.Count("[MineIxronix] Skipped missing native AI monitor for Ixronix da Geada; engagement and native hit/lock receivers retained."));
        }

        [Fact]
        public void TheTemplateIsRegistered()
        {
            HostRun run = HostRun.Start(Mine, "spawn codex.character.mine.ixronix 0 0 200");
            Assert.Contains(run.Lines, l => l.StartsWith("spawned Ixronix da Geada ") && l.Contains(" health=2000.0 ") && l.Contains(" faction=Bandits"));
        }

        [Fact]
        public void TheBossSpawnsAtItsAnchorWith2000Health()
        {
            HostRun run = Run(Hall, "show " + Boss, "list");
            // Anchor at x -4, z 135, which is 10 m past the player's z 125.
            Assert.Equal(1, run.Count("[MineIxronix] Ixronix pronta em (-4.00, 0.04, 135.00)"));
            Assert.Equal(2000f, run.Health("show " + Boss));
            Assert.Contains(run.After("list"), l => l.StartsWith("object Codex_MineIxronix at "));
        }

        [Fact]
        public void LanceLanceBombThenFan()
        {
            HostRun run = Run(Hall, "wait 5", "show Player", "wait 8", "show Player", "wait 8", "show Player", "wait 9");
            // Each show reads 26 or 34 less than the one before: 100 − 26 = 74, 74 − 26 = 48, 48 −
            // 34 = 14. This matches two lances and then the orb.
            Assert.Equal(new[] { 74f, 48f, 14f }, Enumerable.Range(0, 3).Select(i => run.Health("show Player", i)));
            // Cuts each cast line after the 14-character "[MineIxronix] " marker, so only the cast
            // text is compared, in the order it was logged.
            string[] casts = run.Lines.Where(l => l.Contains("[MineIxronix] ") && (l.Contains("GELO:") || l.Contains("ORBE"))).Select(l => l.Substring(l.IndexOf("[MineIxronix] ") + 14)).ToArray();
            Assert.Equal(new[] { "LANCA DE GELO:26Frost/20impacto.", "LANCA DE GELO:26Frost/20impacto.", "ORBE EXPLOSIVO:34Frost/30impacto/3m,efeito nativo.", "RAJADA DE GELO:3x14Frost/12impacto." }, casts);
        }

        [Fact]
        public void BelowHalfHealthTheBossKeepsItsDistance()
        {
            // It closes to 4.5 m of the player at z 125, then, hurt below half, backs off to 8 m.
            HostRun run = Run(Above, "show " + Boss, "hit " + Boss + " 1001", "wait 4", "show " + Boss);
            // Before the hit the boss stands at z 129.5, which is 4.5 m from the player at z 125.
            Assert.Contains(" at (-4.00, 0.00, 129.50) ", run.Shown("show " + Boss, 0));
            // A hit of 1001 leaves 999 of 2000, which is below half, and the boss backs off to z
            // 133, which is 8 m away.
            Assert.Contains(" at (-4.00, 0.00, 133.00) ", run.Shown("show " + Boss, 1));
        }

        [Fact]
        public void AfterSixtyCombatSecondsTheBossHealsToFull()
        {
            // Above keeps the player out of the boss's damage band while 70 s pass, more than the
            // 60 combat seconds the heal waits for.
            HostRun run = Run(Above, "hit " + Boss + " 100", "wait 70", "show " + Boss);
            Assert.Equal(1, run.Count("[MineIxronix] AUTOCURA completa: 2000HP; proxima apos60s de combate."));
            Assert.Equal(2000f, run.Health("show " + Boss));
        }

        [Fact]
        public void TheDeadBossDropsOnePeacemakerElixir()
        {
            // A hit of 2000 matches the boss's full health.
            HostRun run = Run(Hall, "hit " + Boss + " 2000", "wait 1");
            Assert.Equal(1, run.Count("[MineIxronix] DROP OK:1xPeacemaker Elixir4300270;UID="));
        }

        [Fact]
        public void LeavingTheMineClearsTheBoss()
        {
            HostRun run = Run(Hall, "scene OCK_codexfrostoutskirts", "list");
            Assert.DoesNotContain(run.After("list"), l => l.Contains("Ixronix"));
        }

        [Fact]
        public void ABossWithoutItsHealClipIsRetried()
        {
            // Removes the Heal.anim entry from the list in the file named "minekadita" before the
            // host reads it.
            HostRun run = AlteredRun.Start("minekadita",
                b => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace(", \"Assets/Generated/MineIxronix/Heal.anim\"]", "]")),
                Mine, Hall.Concat(new[] { "wait 12" }).ToArray());
            // Within the 5 s plus 12 s of waiting, the missing clip is reported twice and the boss
            // never reports ready.
            Assert.Equal(2, run.Count("Missing Ixronix animation Heal"));
            Assert.Equal(0, run.Count("Ixronix pronta"));
        }
    }
}
