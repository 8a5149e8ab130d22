/*
 * Exercises the Salto da Tempestade sword skill in CierzoNewTerrain through the host's printed
 * lines. The checks cover its registration after the speed buff and its refusal of a wrong-sized
 * texture. They also cover the delayed attach of its drivers, the visual lift, the landing strike,
 * the movement buff and the restore on shutdown. Leap is the shared preamble: it learns and uses
 * 2000050, learns 9106930, waits 4 s for the drivers, then casts. Run puts the test's setup
 * commands before Leap and its checks after.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 010_CodexSaltoTempestade: the sword skill Salto da Tempestade (9106930) and its speed buff.
    public class SaltoTempestadeTests
    {
        /// <summary>
        /// Without the 4 s wait the cast is refused, as DriversAreAttachedOnTheirPass shows.
        /// </summary>
        private static readonly string[] Leap = { "learn 2000050", "use 2000050", "learn 9106930", "wait 4", "use 9106930" };

        private static HostRun Run(string[] before, params string[] after) { return HostRun.Start("CierzoNewTerrain", before.Concat(Leap).Concat(after).ToArray()); }

        [Fact]
        public void SkillIsRegisteredFromTheNativeTechnique()
        {
            HostRun run = HostRun.Start("CierzoNewTerrain", "learn 9106930");
            Assert.Contains(run.Lines, l => l.Contains("[SaltoTempestade] PRONTO:9106930;Salto da Tempestade;"));
            Assert.Contains("learned 9106930 Salto da Tempestade", run.Lines);
        }

        [Fact]
        public void SpeedBuffIsRegisteredBeforeTheSkill()
        {
            HostRun run = HostRun.Start("CierzoNewTerrain");
            // FindIndex gives -1 for an absent line, so the range check fails if either line is
            // missing or the buff comes after the skill's ready line.
            int buff = Array.FindIndex(run.Lines, l => l.Contains("[SaltoTempestade] BUFF_READY;30percentMovementSpeed/30s"));
            Assert.InRange(buff, 0, Array.FindIndex(run.Lines, l => l.Contains("[SaltoTempestade] PRONTO:9106930")));
        }

        [Fact] // the lightning texture must be 2048x512: another size builds neither skill nor buff
        public void WrongLightningSizeBuildsNothing()
        {
            // A test asset image replaces Assets/lightning.png before start, so the texture no
            // longer has the required 2048x512 size.
            string frame = Path.Combine(AppContext.BaseDirectory, "Assets", "Blue Ring Explosion1.png");
            string output = AlteredHost.Start("Assets/lightning.png", f => File.Copy(frame, f, true), "CierzoNewTerrain", "learn 9106930");
            Assert.Contains("[SaltoTempestade] INITFAILED:System.IO.InvalidDataException: Lightning texture must be 2K2048x512", output);
            Assert.DoesNotContain("BUFF_READY", output);
            // With initialisation failed, item 9106930 is never registered, so learning it fails.
            Assert.Contains("no item 9106930", output);
        }

        [Fact] // the drivers are attached on the 3 s pass after loading; before it the leap is refused
        public void DriversAreAttachedOnTheirPass()
        {
            // The first use comes before the 4 s wait and is refused; the same use after the wait
            // succeeds.
            HostRun run = HostRun.Start("CierzoNewTerrain", "learn 2000050", "use 2000050", "learn 9106930", "use 9106930", "wait 4", "use 9106930");
            // The filter keeps both the refusal and the success lines in output order, so exactly
            // those two must appear, refusal first.
            Assert.Equal(new[] { "could not use 9106930 Salto da Tempestade", "used 9106930 Salto da Tempestade" }, run.Lines.Where(l => l.EndsWith("use 9106930 Salto da Tempestade") || l.StartsWith("used 9106930")));
            Assert.DoesNotContain(run.Lines, l => l.Contains("AVATARREJECTED"));
        }

        [Fact] // the visual container rises with the air aura while the body stays on the ground
        public void LeapLiftsTheVisualsWithTheAirAura()
        {
            // The aura and player are shown 0.3 s after the cast, mid-leap.
            HostRun run = Run(new string[0], "wait 0.3", "show Tempestade_AirAura", "show Player", "wait 3");
            Assert.Contains(run.Lines, l => l.Contains("[SaltoTempestade] CAST;NinjaJump;"));
            // The aura stands 2.30 m up while the Player line still reads the origin.
            Assert.Contains(run.Lines, l => l.StartsWith("Tempestade_AirAura at (0.00, 2.30, 0.00)"));
            Assert.Contains(run.Lines, l => l.StartsWith("Player ") && l.Contains(" at (0.00, 0.00, 0.00)"));
            Assert.Contains(run.Lines, l => l.EndsWith("[SaltoTempestade] RESTORED;native blend-out complete"));
        }

        [Fact]
        public void LandingStrikesAroundTheEpicentre()
        {
            // Alvo stands 4 m and Longe 8 m from the landing at the origin; only Alvo falls within
            // the strike, hence hits=1.
            HostRun run = Run(new[] { "spawn Alvo 0 0 4", "spawn Longe 0 0 8" }, "wait 1.5", "list", "show Alvo", "show Longe");
            Assert.Contains(run.Lines, l => l.Contains("[SaltoTempestade] LANDING;hits=1;120Electric/40impact"));
            Assert.Contains(run.Lines, l => l.StartsWith("object Tempestade_LandingBurst "));
            // Alvo's 100 health drops to 0 while Longe keeps 100.
            Assert.Contains(run.Lines, l => l.StartsWith("Alvo ") && l.Contains("health=0.0/100.0"));
            Assert.Contains(run.Lines, l => l.StartsWith("Longe ") && l.Contains("health=100.0/100.0"));
        }

        [Fact] // no ground under the landing, no strike
        public void NoGroundNoStrike()
        {
            // Lifting the player to y 10 just 0.1 s after the cast leaves no ground under the
            // landing point.
            HostRun run = Run(new string[0], "wait 0.1", "player 0 10 0", "wait 2");
            Assert.Contains(run.Lines, l => l.Contains("[SaltoTempestade] NO_GROUND"));
            Assert.DoesNotContain(run.Lines, l => l.Contains("LANDING;"));
        }

        [Fact] // a step covers 0.13 m before the leap and 0.17 m (+30 %) under the buff
        public void BuffFollowsTheLandingAndSpeedsThePlayer()
        {
            // The first key W gives the baseline step to z 0.13; the second, under the buff, moves
            // from 0.13 to 0.31, which is 0.18 after two-decimal printing.
            HostRun run = Run(new[] { "key W" }, "wait 1.5", "show Player", "wait 2", "show Player", "key W", "show Player", "show Tempestade_ChargedAura");
            // From the landing wait up to the next echoed command no CargaAzul appears; it is only
            // expected after the 2 s wait.
            Assert.DoesNotContain(run.After("wait 1.5").TakeWhile(l => l != "> wait 2"), l => l.Contains("CargaAzul"));
            Assert.Contains(run.Lines, l => l.EndsWith("[SaltoTempestade] BUFF_APPLIED;30percentMovementSpeed;30s;refreshed not stacked"));
            Assert.Contains(run.After("wait 2"), l => l.Contains("statuses: Codex.Tempestade.CargaAzul"));
            Assert.StartsWith("Player uid=codex.local.player at (0.00, 0.00, 0.13)", run.After("wait 2").First(l => l.StartsWith("Player ")));
            Assert.StartsWith("Player uid=codex.local.player at (0.00, 0.00, 0.31)", run.After("key W").First(l => l.StartsWith("Player ")));
            // The charged aura follows the player to z 0.31, 1 m above the ground.
            Assert.Contains(run.Lines, l => l.StartsWith("Tempestade_ChargedAura at (0.00, 1.00, 0.31)"));
        }

        [Fact]
        public void QuittingMidLeapRestores()
        {
            HostRun run = HostRun.Start("CierzoNewTerrain", Leap);
            // The run ends right after the cast, mid-leap, so the last non-empty line must be the
            // shutdown restore.
            Assert.Equal("[Message:Codex - Salto da Tempestade] [SaltoTempestade] RESTORED;shutdown", run.Lines.Last(l => l.Length > 0));
        }
    }
}
