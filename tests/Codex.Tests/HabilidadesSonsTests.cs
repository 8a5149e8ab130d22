/*
 * Checks that the native sounds are played by the skills of several packs. Each test learns and
 * uses one skill in the tutorial scene and compares the "[Sound] " lines the host prints, without
 * that prefix. The first test checks, in order, the seven skill methods that get audio hooks.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 034_CodexHabilidadesSons: native sounds on the skills of 004, 005, 009, 010 and 030.
    public class HabilidadesSonsTests
    {
        private static HostRun Cast(int id, params string[] after)
        {
            // First learns and uses item 2000050, the same item the dash tests use to arm the
            // player. Then it learns the skill, waits 4 s and uses it.
            return HostRun.Start("CierzoTutorial", new[] { "learn 2000050", "use 2000050", "learn " + id, "wait 4", "use " + id }.Concat(after).ToArray());
        }

        /// <summary>
        /// Strips the 8-character "[Sound] " prefix.
        /// </summary>
        private static string[] Sounds(HostRun run) { return run.Lines.Where(l => l.StartsWith("[Sound] ")).Select(l => l.Substring(8)).ToArray(); }

        [Fact]
        public void SevenSkillMethodsAreHooked()
        {
            HostRun run = HostRun.Start("CierzoTutorial");
            // The expected list is compared in order, so both the set and the order of the seven
            // hooks are checked.
            Assert.Equal(new[] { "CodexComboRubro.ComboAttack.Release", "CodexInvestidaCarmesim.DashAttack.Release", "CodexSaltoTempestade.TempestAttack.Release",
                "CodexLancaTempestade.SpearAttack.Release", "CodexLancaTempestade.SpearVisual.Burst", "CodexUivoLoucura.UivoMotion.Begin", "CodexUivoLoucura.UivoBuff.Apply" },
                run.Lines.Where(l => l.Contains("[HabilidadesSons] Audio ligado: ")).Select(l => l.Substring(l.IndexOf(": ") + 2)));
        }

        [Fact]
        public void EachComboStrikeSounds()
        {
            HostRun run = Cast(9106910, "wait 6");
            string[] pair = { "LocalPlayer_Magic_GreatRune_Launch_04 at (0.00, 0.00, 0.00) volume=1.00", "LocalPlayer_Magic_GhostWeapon_MoveLoop_01 at (0.00, 0.00, 0.00) volume=0.48" };
            // Four copies of the launch/loop pair give eight sounds, one pair for each combo
            // strike, with the loop at volume 0.48.
            Assert.Equal(Enumerable.Repeat(pair, 4).SelectMany(p => p), Sounds(run));
        }

        [Fact]
        public void DashStrikeSounds()
        {
            HostRun run = Cast(9106920, "wait 3");
            // Only the names are compared, because the explosion's position is not fixed. Its
            // volume is checked on its own.
            Assert.Equal(new[] { "LocalPlayer_Magic_GreatRune_Launch_04", "LocalPlayer_Magic_GreatRune_EarthMine_Explosion" }, Sounds(run).Select(s => s.Split(' ')[0]));
            Assert.EndsWith("volume=0.60", Sounds(run)[1]);
        }

        [Fact]
        public void LandingSounds()
        {
            HostRun run = Cast(9106930, "wait 2");
            Assert.Equal(new[] { "LocalPlayer_Magic_Wall_Summon_01 at (0.00, 0.00, 0.00) volume=1.00", "LocalPlayer_Magic_GreatRune_EarthMine_AirBurst at (0.00, 0.00, 0.00) volume=0.80" }, Sounds(run));
        }

        [Fact] // the throw at the thrower, the impact where the spear strikes
        public void SpearThrowAndImpactSound()
        {
            // A wall at z=12 gives the thrown spear a surface to strike.
            HostRun run = HostRun.Start("CierzoTutorial", "object Muro 0 1 12 6 4 1", "learn 9106950", "wait 4", "use 9106950", "wait 4");
            // The throw sound is compared in full. The impact sound is compared by name only,
            // since it plays where the spear hits.
            Assert.Equal(new[] { "LocalPlayer_Magic_GhostWeapon_HolySpray_Impact at (0.00, 0.00, 0.00) volume=1.00", "LocalPlayer_Magic_GhostWeapon_HolySpray_Low_Impact" }, Sounds(run).Select((s, i) => i == 1 ? s.Split(' ')[0] : s));
            Assert.Contains(run.Lines, l => l.EndsWith("[LancaTempestade] WALL_IMPACT"));
        }

        [Fact] // a roar at the start of the howl and a cry 0.45 s into it
        public void HowlRoars()
        {
            HostRun run = HostRun.Start("CierzoTutorial", "learn 9106960", "wait 4", "use 9106960", "wait 1");
            // The first sound is the roar at volume 0.60.
            Assert.Equal(new[] { "Character_Monster_Troll_Roar at (0.00, 0.00, 0.00) volume=0.60" }, Sounds(run).Take(1));
            // After the 1-second wait, only the second cry is printed, at volume 1.00.
            Assert.Equal(new[] { "Character_Monster_Fetid_Troll_Roar_2 at (0.00, 0.00, 0.00) volume=1.00" }, run.After("wait 1").Where(l => l.StartsWith("[Sound] ")).Select(l => l.Substring(8)));
        }

        [Fact]
        public void MadnessBuffSounds()
        {
            HostRun run = HostRun.Start("CierzoTutorial", "learn 9106960", "wait 4", "use 9106960", "wait 6");
            // After the 6-second wait, the last sound is the buff's, which confirms the buff was
            // actually applied.
            Assert.Equal("LocalPlayer_Magic_GreatRune_EarthMine_HardPlant at (0.00, 0.00, 0.00) volume=0.90", Sounds(run).Last());
            Assert.Contains(run.Lines, l => l.Contains("[UivoLoucura] BUFF_APPLIED;"));
        }
    }
}
