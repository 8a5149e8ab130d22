/*
 * Tests the Combo Rubro sword skill through host runs in CierzoNewTerrain. Run joins command
 * groups in order, so each test prepends Armed and Cast as needed. The checks cover registration,
 * the driver attaching after its timed pass, and four strikes with other skills refused meanwhile.
 * They also cover contact hits ahead only, a wave that spares struck targets and stops at walls,
 * bleeding, visual effects, restoring on shutdown, and refusing a changed clip bundle.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 009_CodexComboRubro: the sword skill Combo Rubro (9106910).
    public class ComboRubroTests
    {
        /// <summary>
        /// Every cast test learns and uses item 2000050 before the skill.
        /// </summary>
        private static readonly string[] Armed = { "learn 2000050", "use 2000050" };
        /// <summary>
        /// The 4 s wait covers the 3 s pass after which the driver is attached, so the use that
        /// follows is accepted.
        /// </summary>
        private static readonly string[] Cast = { "learn 9106910", "wait 4", "use 9106910" };

        private static HostRun Run(params string[][] parts) { return HostRun.Start("CierzoNewTerrain", parts.SelectMany(p => p).ToArray()); }

        [Fact]
        public void SkillIsRegisteredFromTheNativeTechnique()
        {
            // Learning the skill is enough to register it and print its ready line.
            HostRun run = Run(new[] { "learn 9106910" });
            Assert.Contains(run.Lines, l => l.Contains("[ComboRubro] PRONTO:9106910;Combo Rubro;"));
            Assert.Contains("learned 9106910 Combo Rubro", run.Lines);
        }

        [Fact] // the driver is attached on the 3 s pass after loading; before it the native start is refused
        public void DriverIsAttachedToThePlayerOnItsPass()
        {
            // The first use comes before the driver is attached and is refused. The use after 4 s
            // starts exactly one cast.
            HostRun run = Run(Armed, new[] { "learn 9106910", "use 9106910", "wait 4", "use 9106910" });
            Assert.Equal(1, run.Count("[ComboRubro] CAST;externalHeavy4;nativeAvatar=PlayerAvatar"));
            Assert.DoesNotContain(run.Lines, l => l.Contains("AVATARREJECTED"));
            // Picks only the use results for the skill, so their order is refused, then used.
            Assert.Equal(new[] { "could not use 9106910 Combo Rubro", "used 9106910 Combo Rubro" }, run.Lines.Where(l => l.EndsWith("9106910 Combo Rubro") && l.Contains("use")));
        }

        [Fact] // the external clip plays four strikes; other sword skills are refused while it holds the override
        public void CastPlaysFourStrikesAndRestores()
        {
            // The Weapon Technique and a second Combo Rubro are tried 0.2 s into the cast. The 6 s
            // wait lets the whole combo finish.
            HostRun run = Run(Armed, new[] { "learn 8200310" }, Cast, new[] { "wait 0.2", "use 8200310", "use 9106910", "wait 6" });
            Assert.Contains(run.Lines, l => l.EndsWith("[ComboRubro] EXTERNALACTIVE;Human=True;AvatarUNCHANGED"));
            Assert.Contains("could not use 8200310 Weapon Technique", run.Lines);
            Assert.Contains("could not use 9106910 Combo Rubro", run.Lines);
            // A line like "[Message:Codex - Combo Rubro] [ComboRubro] RELEASE:1/4;..." splits on
            // ':' into three parts. The third part, cut at ';', is "1/4".
            Assert.Equal(new[] { "1/4", "2/4", "3/4", "4/4" }, run.Lines.Where(l => l.Contains("[ComboRubro] RELEASE:")).Select(l => l.Split(':')[2].Split(';')[0]));
            Assert.Contains(run.Lines, l => l.Contains("[ComboRubro] NATIVEEND;hits=1"));
            Assert.Contains(run.Lines, l => l.EndsWith("[ComboRubro] RESTORED;reason=native blend-out complete;hits=4"));
        }

        [Fact] // a contact strike hits only what stands within reach ahead
        public void ContactStrikeHitsTheTargetAhead()
        {
            // Alvo stands 2 m ahead and Atras 2 m behind. Only Alvo may be hit, from 100 down to
            // 20.
            HostRun run = Run(Armed, new[] { "spawn Alvo 0 0 2", "spawn Atras 0 0 -2" }, Cast, new[] { "wait 0.5", "show Alvo", "show Atras" });
            Assert.Contains(run.Lines, l => l.EndsWith("[ComboRubro] CONTACT:1;Alvo"));
            Assert.Contains(run.Lines, l => l.StartsWith("Alvo ") && l.Contains("health=20.0/100.0"));
            Assert.Contains(run.Lines, l => l.StartsWith("Atras ") && l.Contains("health=100.0/100.0"));
        }

        [Fact] // the wave flies on and skips what the contact already struck
        public void WaveHitsFartherTargetsOnce()
        {
            // Longe, 6 m ahead, is hit by the wave, which deals the same 80 as the contact strike.
            // Alvo is not hit a second time.
            HostRun run = Run(Armed, new[] { "spawn Alvo 0 0 2", "spawn Longe 0 0 6" }, Cast, new[] { "wait 1", "show Longe" });
            Assert.Equal(1, run.Count("[ComboRubro] WAVE:1;Longe;80Decay/8impact"));
            Assert.Equal(0, run.Count("WAVE:1;Alvo"));
            Assert.Contains(run.Lines, l => l.StartsWith("Longe ") && l.Contains("health=20.0/100.0"));
        }

        [Fact] // an environment wall stops the wave
        public void WallStopsTheWave()
        {
            // The wall at z 4 lies between the player and Longe, so the strike is released but no
            // wave hits.
            HostRun run = Run(Armed, new[] { "object Muro 0 1 4 4 3 0.5", "spawn Longe 0 0 6" }, Cast, new[] { "wait 1", "show Longe" });
            Assert.Contains(run.Lines, l => l.Contains("[ComboRubro] RELEASE:1/4"));
            Assert.Equal(0, run.Count("WAVE:"));
            Assert.Contains(run.Lines, l => l.StartsWith("Longe ") && l.Contains("health=100.0/100.0"));
        }

        [Fact]
        public void HitAddsNativeExtremeBleeding()
        {
            HostRun run = Run(Armed, new[] { "spawn Alvo 0 0 2" }, Cast, new[] { "wait 0.5", "show Alvo" });
            // The bleeding status appears on the target after the hit.
            Assert.Contains(run.After("show Alvo"), l => l.Contains("statuses: Bleeding +"));
        }

        [Fact]
        public void StrikesLeaveBladeAndSparks()
        {
            HostRun run = Run(Armed, new[] { "spawn Alvo 0 0 2" }, Cast, new[] { "wait 0.5", "list" });
            Assert.Contains(run.Lines, l => l.StartsWith("object ComboRubro_Feixe_1 "));
            // The sparks appear 1 m up at the target's spot, (0, 2).
            Assert.Contains(run.Lines, l => l.StartsWith("object Rubro_Impacto_Faiscas at (0.00, 1.00, 2.00)"));
        }

        [Fact]
        public void QuittingMidCastRestores()
        {
            // The run ends right after the cast starts, so the last non-empty line must be the
            // shutdown restore with no hits.
            HostRun run = Run(Armed, Cast);
            Assert.Equal("[Message:Codex - Combo Rubro] [ComboRubro] RESTORED;reason=shutdown;hits=0", run.Lines.Last(l => l.Length > 0));
        }

        [Fact] // the clip bundle is pinned: a changed byte builds no skill
        public void ChangedBundleIsRefused()
        {
            // The default alter appends one byte to the bundle. The hash check then fails, and the
            // skill's item never exists.
            string output = AlteredHost.Start("Assets/codex_combo_rubro", "CierzoNewTerrain", "learn 9106910");
            Assert.Contains("[ComboRubro] INITFAILED:System.IO.InvalidDataException: Compiled combo SHA256 mismatch", output);
            Assert.Contains("no item 9106910", output);
        }
    }
}
