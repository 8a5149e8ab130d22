/*
 * Checks the sword skill Marca do Carrasco (9106970) in CierzoNewTerrain. Run adds the test's
 * commands after the Armed prefix, which learns and uses item 2000050, learns the skill, and waits
 * past the driver's attach pass. Tests check that a target ahead is needed, that the mark is
 * followed by three cuts, that nothing happens when the target is lost, that a second cast is
 * refused while the first holds its override, and that the animation overrides are restored after
 * blend-out or shutdown.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 014_CodexMarcaCarrasco: the sword skill Marca do Carrasco (9106970).
    public class MarcaCarrascoTests
    {
        /// <summary>
        /// The 4 s wait is longer than the 3 s pass after loading, so the driver is attached before
        /// any test command runs.
        /// </summary>
        private static readonly string[] Armed = { "learn 2000050", "use 2000050", "learn 9106970", "wait 4" };

        private static HostRun Run(params string[] commands) { return HostRun.Start("CierzoNewTerrain", Armed.Concat(commands).ToArray()); }

        [Fact]
        public void SkillIsRegisteredFromTheNativeTechnique()
        {
            HostRun run = HostRun.Start("CierzoNewTerrain", "learn 9106970");
            Assert.Contains(run.Lines, l => l.Contains("[MarcaCarrasco] PRONTO:9106970;Marca do Carrasco;"));
            Assert.Contains("learned 9106970 Marca do Carrasco", run.Lines);
        }

        [Fact] // the driver is attached on the 3 s pass after loading; before it the skill is refused
        public void DriverIsAttachedOnItsPass()
        {
            HostRun run = HostRun.Start("CierzoNewTerrain", "learn 2000050", "use 2000050", "spawn Alvo 0 0 8", "learn 9106970", "use 9106970", "wait 4", "use 9106970");
            // The filter keeps the refusal and success lines for this skill. The first use, before
            // the wait, is refused; the one after wait 4 succeeds.
            Assert.Equal(new[] { "could not use 9106970 Marca do Carrasco", "used 9106970 Marca do Carrasco" }, run.Lines.Where(l => l.EndsWith("use 9106970 Marca do Carrasco") || l.StartsWith("used 9106970")));
            Assert.DoesNotContain(run.Lines, l => l.Contains("AVATARREJECTED"));
        }

        [Fact] // a target ahead is needed; the external clip replaces the native cast pose
        public void CastNeedsATargetAhead()
        {
            // The first cast has only a target 8 m behind and is refused. After Alvo appears 8 m
            // ahead, the cast goes through with target=Alvo.
            HostRun run = Run("spawn Atras 0 0 -8", "use 9106970", "spawn Alvo 0 0 8", "use 9106970");
            Assert.Contains("could not use 9106970 Marca do Carrasco", run.Lines);
            Assert.Contains(run.Lines, l => l.EndsWith("[MarcaCarrasco] CAST;Sword_Regular_A+Rec;target=Alvo;nativeAvatar=PlayerAvatar"));
            Assert.Contains(run.Lines, l => l.EndsWith("[MarcaCarrasco] EXTERNALACTIVE;Human=True;AvatarUNCHANGED"));
        }

        [Fact]
        public void MarkThenThreeBlades()
        {
            HostRun run = Run("spawn Alvo 0 0 8", "use 9106970", "wait 1", "list", "wait 3", "show Alvo");
            Assert.Contains(run.Lines, l => l.Contains("[MarcaCarrasco] MARCADA;"));
            Assert.Contains("[Sound] MagicJudgmentCutGlyph at (0.00, 0.00, 8.00) volume=1.00", run.Lines);
            Assert.Contains(run.After("list"), l => l.StartsWith("object MarcaCarrasco_TresLaminas at (0.00, 0.12, 8.00)"));
            // Substring drops everything before "CORTE:". Exactly three cuts must follow, numbered
            // 1/3 to 3/3, each hitting once.
            Assert.Equal(new[] { "CORTE:1/3;hits=1", "CORTE:2/3;hits=1", "CORTE:3/3;hits=1" }, run.Lines.Where(l => l.Contains("[MarcaCarrasco] CORTE:")).Select(l => l.Substring(l.IndexOf("CORTE:"))));
            // One death sound per cut, all at the target's position.
            Assert.Equal(3, run.Count("[Sound] MagicDeath at (0.00, 0.00, 8.00)"));
            Assert.Contains(run.Lines, l => l.StartsWith("Alvo ") && l.Contains("health=0.0/100.0"));
        }

        [Fact] // the target dies before the mark
        public void LostTargetLeavesNoMark()
        {
            // A 200 hit kills the 100-health target before the mark lands, so no mark and no cuts
            // follow.
            HostRun run = Run("spawn Alvo 0 0 8", "use 9106970", "hit Alvo 200", "wait 3");
            Assert.Contains(run.Lines, l => l.EndsWith("[MarcaCarrasco] TARGET_LOST;no mark"));
            Assert.DoesNotContain(run.Lines, l => l.Contains("MARCADA") || l.Contains("CORTE:"));
        }

        [Fact] // the skill itself is refused while its override is held
        public void SecondCastRefusedWhileHeld()
        {
            HostRun run = Run("spawn Alvo 0 0 8", "use 9106970", "wait 0.2", "use 9106970");
            // Last picks the final line about this skill after the use commands, which must be the
            // refusal of the second cast.
            Assert.Equal("could not use 9106970 Marca do Carrasco", run.After("use 9106970").Last(l => l.Contains("9106970")));
        }

        [Fact]
        public void OverridesAreRestoredAfterTheBlendOut()
        {
            HostRun run = Run("spawn Alvo 0 0 8", "use 9106970", "wait 3");
            Assert.Equal(1, run.Count("[MarcaCarrasco] RESTORED;reason=native blend-out complete;AvatarUNCHANGED"));
        }

        [Fact] // quitting mid-cast
        public void QuittingMidCastRestores()
        {
            HostRun run = Run("spawn Alvo 0 0 8", "use 9106970");
            // The script ends during the cast, so the last non-empty line must be the restore
            // logged at shutdown.
            Assert.Equal("[Message:Codex - Marca do Carrasco] [MarcaCarrasco] RESTORED;reason=shutdown;AvatarUNCHANGED", run.Lines.Last(l => l.Length > 0));
        }
    }
}
