/*
 * Checks the sword dash against targets 5 m and 9 m ahead. The tests cover registration with its
 * icon, the cast sequence ending after 3 m of travel, the contact strike on the near target, the
 * blade wave on the far one, the sword requirement, a wall stopping the dash, and the icon
 * fallback. Most tests read one shared run. Three tests start their own host: one without a sword,
 * one with a wall, and one without the icon file.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 004_CodexInvestidaCarmesim: the sword dash, by a player holding a sword, at targets 5 m and 9 m ahead.
    public class InvestidaCarmesimTests
    {
        /// <summary>
        /// Learns the dash and arms the player through item 2000050. DashNeedsASword shows the dash
        /// fails without that item.
        /// </summary>
        private static readonly string[] Armed = { "learn 9106920", "learn 2000050", "use 2000050", "wait 4" };

        /// <summary>
        /// Lazy makes the class's tests read the same single run: Near at z=5, Far at z=9, then the
        /// dash, a 3-second wait, the list and both targets shown.
        /// </summary>
        private static readonly Lazy<HostRun> Dash = new Lazy<HostRun>(() => HostRun.Start("CierzoTutorial",
            Armed.Concat(new[] { "spawn Near 0 0 5", "spawn Far 0 0 9", "use 9106920", "wait 3", "list", "show Near", "show Far" }).ToArray()));

        /// <summary>
        /// Gives the first line containing the fragment, or -1 if there is none. The ordering test
        /// compares these indices.
        /// </summary>
        private static int Index(HostRun run, string fragment) { return Array.FindIndex(run.Lines, l => l.Contains(fragment)); }

        [Fact]
        public void SkillIsRegisteredWithTheShippedIcon()
        {
            HostRun run = Dash.Value;
            Assert.Contains(run.Lines, l => l.EndsWith("[InvestidaCarmesim] PRONTO:9106920;Resvaldo Lunar;Human=True;one source strike;24vigor/40s;visual USER APPROVED"));
            Assert.Contains("learned 9106920 Resvaldo Lunar", run.Lines);
            Assert.Equal(0, run.Count("ICON_FALLBACK"));
        }

        [Fact]
        public void MotionIsBoundToTheHumanPlayer()
        {
            HostRun run = Dash.Value;
            Assert.Equal(0, run.Count("AVATARREJECTED"));
            Assert.Contains("used 9106920 Resvaldo Lunar", run.Lines);
        }

        [Fact]
        public void DashClipCarriesThePlayerThreeMetres()
        {
            HostRun run = Dash.Value;
            int cast = Index(run, "[InvestidaCarmesim] CAST;Sword_Dash;nativeAvatar=PlayerAvatar"), active = Index(run, "[InvestidaCarmesim] EXTERNALACTIVE"),
                end = Index(run, "[InvestidaCarmesim] NATIVEEND"), restored = Index(run, "[InvestidaCarmesim] RESTORED;reason=native blend-out complete;travel=3");
            // cast >= 0 makes sure the first line was found. A missing later line gives -1 and
            // breaks the ordering. On failure the whole log is shown.
            Assert.True(cast >= 0 && cast < active && active < end && end < restored, string.Join("\n", run.Lines));
            // The dash moves the player from z=0 to z=3, matching travel=3 in the restore line.
            Assert.Contains("scene CierzoTutorial; player at (0.00, 0.00, 3.00)", run.Lines);
            Assert.Equal(0, run.Count("DASHSTOP"));
        }

        [Fact]
        public void ContactStrikesTheNearTarget()
        {
            HostRun run = Dash.Value;
            // Contact kills Near, and nothing blocks the strike.
            Assert.Equal(1, run.Count("[InvestidaCarmesim] CONTACT:1;Near"));
            Assert.Equal(0, run.Count("BLOCKED"));
            Assert.Contains(run.After("show Near"), l => l.StartsWith("Near ") && l.EndsWith("health=0.0/100.0"));
        }

        [Fact]
        public void BladeWaveStrikesTheFarTargetOnly()
        {
            HostRun run = Dash.Value;
            // Single-strike dedup keeps the wave from hitting Near again, which contact has
            // already struck.
            Assert.Contains(run.Lines, l => l.EndsWith("[InvestidaCarmesim] RELEASE:1/1;straightBlade;diagonal=32;range8m;single-strike dedup"));
            Assert.Equal(1, run.Count("[InvestidaCarmesim] WAVE:"));
            // From z=3, Far at z=9 is 6 m away, inside the wave's 8 m range.
            Assert.Equal(1, run.Count("[InvestidaCarmesim] WAVE:1;Far;100Decay/15impact"));
            Assert.Contains(run.After("show Far"), l => l.StartsWith("Far ") && l.EndsWith("health=0.0/100.0"));
        }

        [Fact]
        public void DashNeedsASword()
        {
            // Without item 2000050 the use fails and no cast is logged.
            HostRun run = HostRun.Start("CierzoTutorial", "learn 9106920", "wait 4", "use 9106920");
            Assert.Contains("could not use 9106920 Resvaldo Lunar", run.Lines);
            Assert.Equal(0, run.Count("[InvestidaCarmesim] CAST"));
        }

        [Fact]
        public void WallStopsTheDash()
        {
            // A wall at z=2.2 stands in the dash's 3 m path.
            HostRun run = HostRun.Start("CierzoTutorial", Armed.Concat(new[] { "object Wall 0 1 2.2 4 3 0.5", "use 9106920", "wait 3", "list" }).ToArray());
            Assert.Equal(1, run.Count("[InvestidaCarmesim] DASHSTOP;wall/ledge/slope"));
            string at = run.Lines.Single(l => l.StartsWith("scene CierzoTutorial; player at"));
            // Reads z, the number after the last comma in "player at (x, y, z)".
            float z = float.Parse(at.Substring(at.LastIndexOf(',') + 1).TrimEnd(')'), System.Globalization.CultureInfo.InvariantCulture);
            // The player stops between 1 and 1.5, short of the wall at 2.2.
            Assert.InRange(z, 1f, 1.5f);
        }

        [Fact]
        public void MissingIconFallsBackToTheDrawnOne()
        {
            // Deletes the shipped skill icon before the host starts.
            string output = AlteredHost.Start(Path.Combine("UI", "skill-icon.png"), File.Delete, "CierzoTutorial", "learn 9106920");
            Assert.Contains("[Warning:Codex - Resvaldo Lunar] ICON_FALLBACK:", output);
            // Even without the icon file, the skill can still be learned.
            Assert.Contains("learned 9106920 Resvaldo Lunar", output);
        }
    }
}
