/*
 * Runs the ice prison and ash ritual skills against a Bandit 6 m ahead and checks the log for
 * registration, the cast-and-restore sequence, the prison's stalagmites and lifetime, and the fire
 * ticks. Most tests read one shared run. Two tests start their own host: one casts with no target,
 * and one runs with the bundle altered.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 002_CodexGeloCinzas: the ice prison, then the ash ritual, cast by the player at a target 6 m ahead.
    public class GeloCinzasTests
    {
        /// <summary>
        /// Lazy makes every test in the class read the same single run. In that run the player
        /// learns both skills, a Bandit is spawned 6 m ahead, the ice prison is cast and inspected,
        /// the list is taken after 5 s, and then the ash ritual is cast and followed for 9 s.
        /// </summary>
        private static readonly Lazy<HostRun> Casts = new Lazy<HostRun>(() => HostRun.Start("CierzoTutorial",
            "learn 9106980", "learn 9106990", "wait 4", "spawn Bandit 0 0 6", "use 9106980", "wait 0.5", "show Codex_Prisao_Gelo",
            "show Bandit", "wait 5", "list", "use 9106990", "wait 9", "show Bandit"));

        /// <summary>
        /// Gives the first line containing the fragment, or -1 if there is none. The ordering test
        /// compares these indices.
        /// </summary>
        private static int Index(HostRun run, string fragment) { return Array.FindIndex(run.Lines, l => l.Contains(fragment)); }

        [Fact]
        public void BothSkillsAreRegistered()
        {
            HostRun run = Casts.Value;
            Assert.Contains(run.Lines, l => l.EndsWith("[GeloCinzas] PRONTO:9106980/9106990;Human=True;ice5s;ash8s/15FirePerSecond"));
            Assert.Contains("learned 9106980 Prisao de Gelo", run.Lines);
            Assert.Contains("learned 9106990 Ritual das Cinzas", run.Lines);
        }

        [Fact]
        public void MotionIsBoundToTheHumanPlayer()
        {
            HostRun run = Casts.Value;
            Assert.Equal(0, run.Count("AVATARREJECTED"));
            Assert.Contains("used 9106980 Prisao de Gelo", run.Lines);
        }

        [Fact]
        public void CastClipPlaysThenTheOverridesAreRestored()
        {
            HostRun run = Casts.Value;
            int cast = Index(run, "[GeloCinzas] CAST:9106980;Human=True;nativeAvatar=PlayerAvatar"), active = Index(run, "[GeloCinzas] EXTERNALACTIVE:9106980"),
                release = Index(run, "[GeloCinzas] RELEASE:9106980;point=(0.00, 0.00, 6.00)"), restored = Index(run, "[GeloCinzas] RESTORED;reason=native blend-out complete");
            // cast >= 0 makes sure the first line was found. A missing later line gives -1 and
            // breaks the ordering. On failure the whole log is shown.
            Assert.True(cast >= 0 && cast < active && active < release && release < restored, string.Join("\n", run.Lines));
            Assert.Equal(0, run.Count("FAILED"));
        }

        [Fact]
        public void IcePrisonRingsTheTargetForFiveSeconds()
        {
            HostRun run = Casts.Value;
            string[] prison = run.After("show Codex_Prisao_Gelo").TakeWhile(l => !l.StartsWith("> ")).ToArray();
            // The prison object has 14 stalagmite children.
            Assert.Equal(14, prison.Count(l => l.Contains("child Gelo_Estalagmite_")));
            Assert.Equal(1, run.Count("[Sound] SwordSlam_HighPitch at (0.00, 0.00, 6.00)"));
            // No damage: the target keeps its health; the prison is gone once its five seconds are over.
            Assert.EndsWith("health=100.0/100.0", run.Lines.SkipWhile(l => l != "> show Bandit").ElementAt(1));
            // The list taken after the 5-second wait must no longer contain the prison.
            Assert.DoesNotContain(run.After("list").TakeWhile(l => !l.StartsWith("> ")), l => l.Contains("Codex_Prisao_Gelo"));
        }

        [Fact]
        public void AshRitualBurnsTheTargetEverySecond()
        {
            HostRun run = Casts.Value;
            // The ash ritual spawns three native FireLinger instances.
            Assert.Contains(run.Lines, l => l.EndsWith("[GeloCinzas] NATIVE_FIRE;prefab=FireLinger;instances=3;BurningBlast=True"));
            Assert.Equal(1, run.Count("[Sound] Drake_Eruption"));
            // 15 Fire a second: the 100-health target falls on the seventh tick.
            for (int tick = 1; tick <= 7; tick++) Assert.Equal(1, run.Count("[GeloCinzas] CINZAS_TICK:" + tick + ";hits=1"));
            // Six ticks give 90 of the target's 100 health and seven give 105, so the eighth tick
            // finds no living target.
            Assert.Equal(1, run.Count("[GeloCinzas] CINZAS_TICK:8;hits=0"));
            Assert.Contains(run.After("show Bandit"), l => l.StartsWith("Bandit ") && l.EndsWith("health=0.0/100.0"));
        }

        [Fact]
        public void IcePrisonNeedsATarget()
        {
            // The first use comes before any Bandit exists. The second use has a Bandit, but the
            // 500-point hit kills it before the release point.
            HostRun run = HostRun.Start("CierzoTutorial", "learn 9106980", "wait 4", "use 9106980", "spawn Bandit 0 0 6", "use 9106980", "hit Bandit 500", "wait 1");
            Assert.Contains("could not use 9106980 Prisao de Gelo", run.Lines);
            // The target died before the clip reached its release point.
            Assert.Equal(1, run.Count("[GeloCinzas] TARGET_LOST;no prison"));
            Assert.Equal(0, run.Count("RELEASE:9106980"));
        }

        [Fact]
        public void BundleOffItsPinLeavesNoSkill()
        {
            // Runs the host with the codex_prisao_gelo bundle changed, so its SHA check fails
            // during init.
            string output = AlteredHost.Start(Path.Combine("Assets", "codex_prisao_gelo"), "CierzoTutorial", "learn 9106990");
            Assert.Contains("[GeloCinzas] INITFAILED:System.IO.InvalidDataException: External Humanoid bundle SHA mismatch: codex_prisao_gelo", output);
            // Because init failed, item 9106990 is never registered and learning it fails.
            Assert.Contains("no item 9106990", output);
        }
    }
}
