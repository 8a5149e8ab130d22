/*
 * Checks the lightning spear skill 9106950 in CierzoTutorial. Most tests read one shared run,
 * Cast: learn the skill, wait, spawn a bandit 10 m ahead, cast, look at the spear in hand and the
 * arcs, wait, then look at the bandit and the arcs again. Index finds where log events fall in
 * that output so their order can be compared. The wall and integrity tests start their own runs;
 * the integrity test starts a host with an altered asset.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 005_CodexLancaTempestade: the lightning spear, cast by the player on a target 10 m ahead.
    public class LancaTempestadeTests
    {
        /// <summary>
        /// Lazy runs the script once, on the first Value. Every test reading Cast gets the same
        /// lines, so their results do not depend on the order tests run in.
        /// </summary>
        private static readonly Lazy<HostRun> Cast = new Lazy<HostRun>(() => HostRun.Start("CierzoTutorial",
            "learn 9106950", "wait 4", "spawn Bandit 0 0 10", "use 9106950",
            "show Tempestade_LancaNaMao", "show Tempestade_RaiosDuranteCast", "wait 3", "show Bandit", "show Tempestade_RaiosDuranteCast"));

        /// <summary>
        /// FindIndex returns -1 when no line contains the fragment.
        /// </summary>
        private static int Index(HostRun run, string fragment) { return Array.FindIndex(run.Lines, l => l.Contains(fragment)); }

        [Fact]
        public void SkillIsRegisteredWithTheShippedIcon()
        {
            HostRun run = Cast.Value;
            Assert.Contains(run.Lines, l => l.EndsWith("[LancaTempestade] PRONTO:9106950;Lanca da Tempestade;Human=True;single projectile;25vigor/40s;PENDING USER"));
            Assert.Contains("learned 9106950 Lanca da Tempestade", run.Lines);
            Assert.Equal(0, run.Count("ICON_FALLBACK"));
        }

        [Fact]
        public void MotionIsBoundToTheHumanPlayer()
        {
            HostRun run = Cast.Value;
            Assert.Equal(0, run.Count("AVATARREJECTED"));
            Assert.Contains("used 9106950 Lanca da Tempestade", run.Lines);
        }

        [Fact]
        public void ThrowClipPlaysThenTheOverridesAreRestored()
        {
            HostRun run = Cast.Value;
            int cast = Index(run, "[LancaTempestade] CAST;OverhandThrow;nativeAvatar=PlayerAvatar"), active = Index(run, "[LancaTempestade] EXTERNALACTIVE"),
                end = Index(run, "[LancaTempestade] NATIVEEND"), restored = Index(run, "[LancaTempestade] RESTORED;reason=native blend-out complete");
            // The chain needs cast to be at least 0 and each later index to be larger, so all four
            // events must be present and in order. On failure the whole output is printed.
            Assert.True(cast >= 0 && cast < active && active < end && end < restored, string.Join("\n", run.Lines));
            Assert.Equal(0, run.Count("FAILED"));
        }

        [Fact]
        public void SpearAndArcsShowDuringTheCastOnly()
        {
            HostRun run = Cast.Value;
            // Relative to the player at the origin, the spear is held at (0.70, 1.45, 0.00).
            Assert.Contains(run.After("show Tempestade_LancaNaMao"), l => l.StartsWith("Tempestade_LancaNaMao at (0.70, 1.45, 0.00)"));
            Assert.Equal("nothing named Tempestade_RaiosDuranteCast", run.After("show Tempestade_RaiosDuranteCast").First());
            // Takes the lines from the first arc show up to the wait 3 echo, that is, during the
            // cast. Twelve ArcoCorporal children must appear there.
            string[] during = run.Lines.SkipWhile(l => l != "> show Tempestade_RaiosDuranteCast").TakeWhile(l => l != "> wait 3").ToArray();
            Assert.Equal(12, during.Count(l => l.Contains("child ArcoCorporal_")));
        }

        [Fact]
        public void SpearHitsTheFirstEnemyForElectricDamage()
        {
            HostRun run = Cast.Value;
            // On release, the spear carries 150 Electric damage and 60 impact over a 35 m range,
            // with no lock-on.
            Assert.Contains(run.Lines, l => l.EndsWith("[LancaTempestade] RELEASE;150Electric/60impact;range35m;locked=False"));
            Assert.Contains(run.Lines, l => l.EndsWith("[LancaTempestade] HIT:Bandit;150Electric/60impact;no burst damage"));
            // The 150 damage takes the 100-health bandit down to 0.
            Assert.Contains(run.After("show Bandit"), l => l.StartsWith("Bandit ") && l.EndsWith("health=0.0/100.0"));
        }

        [Fact]
        public void WallStopsTheSpear()
        {
            // The wall is 4 by 3 by 0.5 and stands 5 m ahead, between the player and the bandit at
            // 10 m.
            HostRun run = HostRun.Start("CierzoTutorial", "learn 9106950", "wait 4", "spawn Bandit 0 0 10", "object Wall 0 1 5 4 3 0.5",
                "use 9106950", "wait 3", "show Bandit");
            Assert.Equal(1, run.Count("[LancaTempestade] WALL_IMPACT"));
            Assert.Equal(0, run.Count("[LancaTempestade] HIT:"));
            Assert.Contains(run.After("show Bandit"), l => l.EndsWith("health=100.0/100.0"));
        }

        [Fact]
        public void BundleOffItsPinLeavesNoSkill()
        {
            // The bundle is changed so its hash check fails. Start-up stops with the SHA256
            // mismatch, and the skill item is never registered.
            string output = AlteredHost.Start(Path.Combine("Assets", "codex_lanca_tempestade"), "CierzoTutorial", "learn 9106950");
            Assert.Contains("[LancaTempestade] INITFAILED:System.IO.InvalidDataException: Compiled punch SHA256 mismatch", output);
            Assert.Contains("no item 9106950", output);
        }
    }
}
