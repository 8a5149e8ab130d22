/*
 * Runs the host to check the Uivo da Loucura howl, skill 9106960. The tests cover its
 * registration, its refusal when its asset bundle is altered, the cast with its aura, the timed
 * madness status and the extra damage. Most runs learn, wait and use the skill through Howl before
 * running their own commands.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 030_CodexUivoLoucura: the howl Uivo da Loucura (9106960) and its madness buff.
    public class UivoLoucuraTests
    {
        private static readonly string[] Howl = { "learn 9106960", "wait 4", "use 9106960" };

        /// <summary>
        /// Prepends Howl, so the waits and shows passed in are timed from the use of the skill.
        /// </summary>
        private static HostRun Run(params string[] after) { return HostRun.Start("CierzoTutorial", Howl.Concat(after).ToArray()); }

        [Fact]
        public void SkillAndStatusAreRegisteredAndTheDriverBinds()
        {
            // There is no use here, because learning and waiting is enough for the ready line.
            HostRun run = HostRun.Start("CierzoTutorial", "learn 9106960", "wait 4");
            Assert.Contains(run.Lines, l => l.Contains("[UivoLoucura] PRONTO:9106960;Human=True;"));
            Assert.Contains("learned 9106960 Uivo da Loucura", run.Lines);
            // Neither a rejected avatar nor a failed init may appear in this run.
            Assert.DoesNotContain(run.Lines, l => l.Contains("AVATARREJECTED") || l.Contains("INITFAILED"));
        }

        [Fact] // the clip bundle is pinned: off the pin, neither skill nor status
        public void ChangedBundleIsRefused()
        {
            // Starts the host with the named bundle altered. The skill is then never registered,
            // so learn answers that there is no item.
            string output = AlteredHost.Start("Assets/codex_uivo_loucura", "CierzoTutorial", "learn 9106960");
            Assert.Contains("[UivoLoucura] INITFAILED:System.IO.InvalidDataException: Compiled punch SHA256 mismatch", output);
            Assert.Contains("no item 9106960", output);
        }

        [Fact]
        public void HowlPlaysTheExternalAgonyWithItsAura()
        {
            // Shows the aura one second after the use, while the cast is still running.
            HostRun run = Run("wait 1", "show Loucura_AuraDuranteCast", "wait 5");
            Assert.Contains(run.Lines, l => l.EndsWith("[UivoLoucura] CAST;Agony;nativeAvatar=PlayerAvatar;30vigor/50s"));
            Assert.Contains(run.Lines, l => l.EndsWith("[UivoLoucura] EXTERNALACTIVE;Human=True;AvatarUNCHANGED"));
            Assert.Contains(run.Lines, l => l.StartsWith("Loucura_AuraDuranteCast at "));
            Assert.Contains(run.Lines, l => l.Contains("[UivoLoucura] NATIVEEND;"));
            Assert.Contains(run.Lines, l => l.EndsWith("[UivoLoucura] RESTORED;reason=native blend-out complete;AvatarUNCHANGED"));
        }

        [Fact] // the buff comes with the completed howl, repaints the player and ends after 30 s
        public void CompletedHowlGivesTheMadnessBuff()
        {
            // Shows the player 6 s after the use, while buffed, and again 31 s later, after the 30
            // s buff has ended.
            HostRun run = Run("wait 6", "show Player", "wait 31", "show Player");
            Assert.Contains(run.Lines, l => l.Contains("[UivoLoucura] BUFF_FINISH;") && l.EndsWith("eligible=True"));
            Assert.Contains(run.Lines, l => l.Contains("[UivoLoucura] BUFF_APPLIED;30s;"));
            Assert.Contains(run.Lines, l => l.EndsWith("[UivoLoucura] TRANSFORM;skinSlots=2;whiteHairSlots=1;armor unchanged"));
            // Expects two statuses lines: the first lists Codex.Loucura.Transfiguracao and the
            // second does not.
            Assert.Equal(new[] { true, false }, run.Lines.Where(l => l.StartsWith("  statuses:")).Select(l => l.Contains("Codex.Loucura.Transfiguracao")));
        }

        [Fact]
        public void BuffedPlayerDealsHalfAgainAsMuch()
        {
            // Alvo is spawned before the howl, and the same 20-damage hit is dealt once inside the
            // buff and once after it.
            HostRun run = HostRun.Start("CierzoTutorial", new[] { "spawn Alvo 0 0 3" }.Concat(Howl).Concat(new[] { "wait 6", "hit Alvo 20", "wait 31", "hit Alvo 20" }).ToArray());
            // Takes the first word after the comma in each hit line. It reads 30 while buffed (20
            // × 1.5) and 20 once the buff has ended.
            Assert.Equal(new[] { "30", "20" }, run.Lines.Where(l => l.StartsWith("hit Alvo:")).Select(l => l.Split(", ")[1].Split(' ')[0]));
        }
    }
}
