/*
 * Tests the Lamplighter lantern skills in Emercar_Dungeon4. Run writes a command script: learn
 * each skill, learn the lantern item and use it to light it, spawn a Bandit 3 m ahead, then run
 * the test's own commands. Tests read audit lines, health values, status lists and the objects
 * listed after a command. Skills are used by their negative ids. Lanterns are positive item ids;
 * 5100070 is the Frost Lantern, 5100010 the Candle Lantern and 5100110 the Copper Lantern, as
 * named in the city vendor's stock.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 019_Lamplighter: lantern skills run by the plug-in, on the pack's skills and statuses. The player stands at the origin
    // facing +z; a Frost Lantern is lit in the left hand; a bandit waits 3 m ahead.
    public class LamplighterTests
    {
        private const string Scene = "Emercar_Dungeon4";
        /// <summary>
        /// Ten consecutive ids from -59880 to -59889. Some tests write them as literals, for
        /// example "use -59880" for Flame.
        /// </summary>
        private const int Flame = -59880, Kindling = -59881, Dazzle = -59882, Tempered = -59883, Guiding = -59884,
            Beacon = -59885, Shadow = -59886, Brilliant = -59887, Sustained = -59888, Consume = -59889;

        // Learns the skills, lights the lantern, places the bandit, then runs the commands.
        private static HostRun Run(int[] skills, int lantern, params string[] commands)
        {
            // The lantern is learned before it is used, and the bandit is spawned before the test
            // commands. Using the lantern a second time puts it out (see
            // AnUnlitLanternGivesNoGlowAndNoFlame).
            var all = skills.Select(s => "learn " + s).Concat(new[] { "learn " + lantern, "use " + lantern, "spawn Bandit 0 0 3" }).Concat(commands);
            return HostRun.Start(Scene, all.ToArray());
        }

        private static string Line(HostRun run, string command, string label)
        {
            // First throws if no line after the command starts with the label, so a missing audit
            // line fails the test there.
            return run.After(command).First(l => l.StartsWith(label));
        }

        [Fact]
        public void StartsUp()
        {
            HostRun run = HostRun.Start(Scene);
            Assert.Equal(1, run.Count("[Info:Lamplighter] Lamplighter 0.9.30 initialized."));
        }

        [Fact]
        public void SkillIconsAreReadyOnceThePacksLoad()
        {
            HostRun run = HostRun.Start(Scene);
            // The 10/10 icon count matches the ten skill ids above.
            Assert.Equal(1, run.Count("Lamplighter authored assets: 10/10 skill icons, ethereal VFX=True, flame VFX=True, bolt VFX=True, layered Lantern Flame VFX=True (ready)."));
        }

        [Fact]
        public void FlameMaterialsUseThePngsAndTheIntendedShaders()
        {
            HostRun run = HostRun.Start(Scene);
            // One material line must match in full: shader, support flag, pass count, render
            // queue, texture name and 64x64 size.
            Assert.Equal(1, run.Count("role=body; material='Lamplighter Flame Body'; shader='Legacy Shaders/Particles/Additive'; shaderSupported=True; passes=1; renderQueue=2000; texture='lantern-flame-body-v2'; dimensions=64x64"));
            // Any fallback line means a material did not use its intended texture or shader.
            Assert.Equal(0, run.Count("used a fallback"));
        }

        [Fact]
        public void LanternFlameQueuesItsLayeredFlame()
        {
            HostRun run = Run(new[] { Flame }, 5100070, "use -59880", "wait 1", "list");
            // The layered flame effect is queued with a 0.5 s delay, so the one-second wait covers
            // it.
            Assert.Equal(1, run.Count("Lantern Flame VFX queued for activation after 0.5 second(s)."));
            Assert.Contains("cast movement=60%", Line(run, "wait 1", "[Info:Lamplighter] Lantern Flame audit:"));
            // The listed flame object is named after the lantern's element, here Frost.
            Assert.Contains(run.After("list"), l => l.StartsWith("object Lamplighter Lantern Flame V2 - Frost at "));
        }

        [Fact]
        public void LanternFlameHitsOnlyInsideItsCone()
        {
            // The wolf at (2, 0, 0) is to the side of the player, who faces +z. Only the bandit 3
            // m ahead is in the cone and drops from 100 to 84.
            HostRun run = Run(new[] { Flame, Brilliant }, 5100070, "spawn Wolf 2 0 0", "use -59880", "wait 1", "show Bandit", "show Wolf");
            Assert.Equal(1, run.Count("Lantern Flame audit: element=Frost"));
            Assert.Contains(" health=84.0/100.0", run.After("show Bandit")[0]);
            Assert.Contains(" health=100.0/100.0", run.After("show Wolf")[0]);
        }

        [Fact]
        public void BrilliantFlameReachesSixAndAHalfMetres()
        {
            // This bandit is 6 m ahead. Brilliant Flame extends the cone to 6.5 m, so the bandit
            // is hit for the same 16 damage.
            HostRun run = HostRun.Start(Scene, "learn -59880", "learn -59887", "learn 5100070", "use 5100070", "spawn Bandit 0 0 6", "use -59880", "wait 1", "show Bandit");
            Assert.Contains("Brilliant=True", run.Text);
            Assert.Contains("effective cone reach=6.5m", run.Text);
            Assert.Contains(" health=84.0/100.0", run.After("show Bandit")[0]);
        }

        [Fact]
        public void WithoutBrilliantFlameSixMetresIsOutOfReach()
        {
            // Without Brilliant Flame the same 6 m target gets no audit line and no damage, so the
            // plain reach is under 6 m.
            HostRun run = HostRun.Start(Scene, "learn -59880", "learn 5100070", "use 5100070", "spawn Bandit 0 0 6", "use -59880", "wait 1", "show Bandit");
            Assert.Equal(0, run.Count("Lantern Flame audit:"));
            Assert.Contains(" health=100.0/100.0", run.After("show Bandit")[0]);
        }

        [Fact]
        public void CopperLanternPlaysOnlyTheCopperFlameAndBleeds()
        {
            // With the Copper Lantern the flame is Physical and applies a buildup status. Only the
            // copper effect plays; the fire effect stays stopped.
            HostRun run = Run(new[] { Flame }, 5100110, "use -59880", "wait 0.6", "show FXCopper", "show FXFire");
            Assert.Contains("element=Physical", run.Text);
            Assert.Contains("native status path=runtime buildup accepted=True", run.Text);
            Assert.Contains("  ParticleSystem playing=True particles=0", run.After("show FXCopper"));
            Assert.Contains("  ParticleSystem playing=False particles=0", run.After("show FXFire"));
        }

        [Fact]
        public void ArcaneKindlingTurnsManaIntoTheFuelTheFlameSpent()
        {
            HostRun run = Run(new[] { Flame, Kindling }, 5100070, "use -59880", "wait 1", "use -59881");
            // Because the flame was cast first, fuel was spent: 8 Mana becomes 15 fuel, and no
            // combat effect is sent.
            Assert.Contains("[Info:Lamplighter] Arcane Kindling audit: converted 8 Mana into 15 lantern fuel; no combat effect dispatched.", run.After("use -59881"));
            Assert.Contains(run.After("use -59881"), l => l.StartsWith("[Sound] SFX_Burn_Stamina at "));
        }

        [Fact]
        public void ArcaneKindlingIsRefusedOnAFullLantern()
        {
            // Without a flame cast first, the lantern is still full and Kindling is refused.
            HostRun run = Run(new[] { Kindling }, 5100070, "use -59881");
            Assert.Contains("could not use -59881 Arcane Kindling", run.After("use -59881"));
        }

        [Fact]
        public void DazzlingFlashStaggersAndConfusesWithoutItsNativeHit()
        {
            // The bandit keeps full health, because the flash's native hit is not applied, and
            // Confusion is its first status.
            HostRun run = Run(new[] { Flame, Dazzle, Brilliant }, 5100070, "use -59882", "wait 1", "show Bandit");
            Assert.Contains("[Info:Lamplighter] Dazzling Flash audit: radius=6m horizontal, 1 unique hostile target(s), one impact each.", run.Lines);
            Assert.Contains(" health=100.0/100.0", run.After("show Bandit")[0]);
            Assert.StartsWith("  statuses: Confusion", Line(run, "show Bandit", "  statuses: "));
        }

        [Fact]
        public void BeaconCommitsItsCooldownThenShootsTheBandit()
        {
            // The cooldown line is logged during the use command itself, before the delayed beacon
            // placement.
            HostRun run = Run(new[] { Beacon, Brilliant }, 5100070, "use -59885", "wait 3", "show Bandit", "show Player", "list");
            Assert.Contains("[Info:Lamplighter] Beacon cooldown committed at button press: 60 second(s), before delayed placement.", run.After("use -59885"));
            // Three seconds later the beacon has shot the bandit from 100 to 75, weakened it, and
            // marked the player as having an active beacon.
            Assert.Contains(" health=75.0/100.0", run.After("show Bandit")[0]);
            Assert.Contains("Lamplighter Beacon Weaken", Line(run, "show Bandit", "  statuses: "));
            Assert.Contains("Lamplighter Beacon Active", Line(run, "show Player", "  statuses: "));
            Assert.Contains(run.After("list"), l => l.StartsWith("object Lamplighter Beacon at "));
        }

        [Fact]
        public void CastShadowBindsTheSummonFor180Seconds()
        {
            // The wait 180 after the summon must produce the expiry line.
            HostRun run = Run(new[] { Shadow }, 5100070, "use -59886", "wait 2", "show Ghost", "show Player", "wait 180");
            Assert.Contains("[Info:Lamplighter] Cast Shadow: summon adopted for 180 seconds; owner timer applied: True.", run.Lines);
            // The summon's health ends at 150/150, and the show confirms it.
            Assert.Contains("[Info:Lamplighter] Cast Shadow health finalized: 150/150.", run.Lines);
            Assert.Contains(" health=150.0/150.0", run.After("show Ghost")[0]);
            Assert.Contains("Lamplighter Bound Shadow", Line(run, "show Player", "  statuses: "));
            Assert.Contains("[Info:Lamplighter] Cast Shadow: 180-second summon duration expired.", run.After("wait 180"));
        }

        [Fact]
        public void ConsumeTheShadowKillsItAndGivesItsEssence()
        {
            // Consume runs two seconds after the summon. The following wait 6 covers the
            // five-second cleanup of the remains.
            HostRun run = Run(new[] { Shadow, Consume }, 5100070, "use -59886", "wait 2", "use -59889", "wait 6", "show Player", "list");
            Assert.Contains("[Info:Lamplighter] Consume the Shadow: ghost killed; detached remains scheduled for cleanup in 5 seconds.", run.Lines);
            Assert.Contains("[Info:Lamplighter] Consume the Shadow: five-second remains cleanup completed.", run.After("wait 6"));
            // The essence status shows its remaining time, 114.0 s at this point.
            Assert.Contains("Lamplighter Shadow Essence (114.0 s)", Line(run, "show Player", "  statuses: "));
            Assert.DoesNotContain(run.After("list"), l => l.StartsWith("character Ghost "));
        }

        [Fact]
        public void ConsumeTheShadowNeedsAShadow()
        {
            // No Cast Shadow came first, so there is no ghost to consume and the skill is refused.
            HostRun run = Run(new[] { Consume }, 5100070, "use -59889");
            Assert.Contains("could not use -59889 Consume the Shadow", run.After("use -59889"));
        }

        [Fact]
        public void GuidingLightKindlesAlliesButNotFoes()
        {
            // Guiding Light gives the Frost Living Flame to allies, the ghost and the player,
            // while the hostile bandit has no statuses.
            HostRun run = Run(new[] { Guiding, Shadow }, 5100070, "use -59886", "wait 3", "show Ghost", "show Bandit", "show Player");
            Assert.Contains("Lamplighter Living Flame (Frost)", Line(run, "show Ghost", "  statuses: "));
            Assert.Contains("Lamplighter Living Flame (Frost)", Line(run, "show Player", "  statuses: "));
            Assert.Equal("  statuses: none", Line(run, "show Bandit", "  statuses: "));
        }

        [Fact]
        public void TemperedGlowFollowsTheLanternsElement()
        {
            // Two separate runs. The Frost lantern gives a Heat glow and the Candle lantern a Cold
            // glow, so the glow's element is opposite to the lantern's.
            HostRun frost = Run(new[] { Tempered }, 5100070, "wait 2", "show Player");
            HostRun fire = Run(new[] { Tempered }, 5100010, "wait 2", "show Player");
            Assert.StartsWith("  statuses: Lamplighter Tempered Glow (Heat)", Line(frost, "show Player", "  statuses: "));
            Assert.StartsWith("  statuses: Lamplighter Tempered Glow (Cold)", Line(fire, "show Player", "  statuses: "));
        }

        [Fact]
        public void AnUnlitLanternGivesNoGlowAndNoFlame()
        {
            // This second use of 5100070 puts out the lantern that Run lit. After that the flame
            // is refused and the glow is gone.
            HostRun run = Run(new[] { Tempered, Flame }, 5100070, "use 5100070", "wait 2", "use -59880", "show Player");
            Assert.Contains("could not use -59880 Lantern Flame", run.After("use -59880"));
            Assert.Equal("  statuses: none", Line(run, "show Player", "  statuses: "));
        }

        [Fact]
        public void SustainedFlameRefuelsTheLitLantern()
        {
            HostRun run = Run(new[] { Flame, Kindling, Sustained }, 5100070, "use -59880", "wait 4", "use -59881", "show Player");
            // With Sustained Flame and a four-second wait, Kindling converts less: 7 Mana into 13
            // fuel, against 8 into 15 in the plain case.
            Assert.Contains("Arcane Kindling audit: converted 7 Mana into 13 lantern fuel", run.Text);
            Assert.Contains("Lamplighter Sustained Flame", Line(run, "show Player", "  statuses: "));
        }

        [Fact]
        public void CooldownHoldsFromTheButtonPressUntilItRunsOut()
        {
            // The second use, one second later, is refused. The third, twenty seconds after the
            // first, works, so the cooldown is longer than 1 s and no longer than 20 s.
            HostRun run = Run(new[] { Flame }, 5100070, "use -59880", "wait 1", "use -59880", "wait 19", "use -59880");
            Assert.Equal("could not use -59880 Lantern Flame", run.After("wait 1").First(l => l.Contains("-59880 Lantern Flame")));
            Assert.Equal("used -59880 Lantern Flame", run.After("wait 19").First(l => l.Contains("-59880 Lantern Flame")));
        }

        [Fact]
        public void TheFaceOfTheAncientsTrainerStaysAwayWhileTheCityHasIt()
        {
            // An UNPC_Researcher object is placed 5 m ahead. Three seconds later there is no
            // trainer log line and no Lamplighter's Beacon character in the list.
            HostRun run = HostRun.Start(Scene, "object UNPC_Researcher 0 0 5", "wait 3", "list");
            Assert.Equal(0, run.Count("Lamplighter trainer"));
            Assert.DoesNotContain(run.After("list"), l => l.StartsWith("character Lamplighter's Beacon "));
        }
    }
}
