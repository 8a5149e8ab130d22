/*
 * Builds four swamp tiles in the west field, places the player where they meet, switches to night
 * and checks the firefly swarms the plug-in builds there. AtNight holds the common setup. The
 * facts read the log lines and the Light and ParticleSystem lines the host prints to check what is
 * built, which lights are on, and the clean-up on day, on a scene change or on a missing tile.
 */
using System.Globalization;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class PantanoVagalumesTests
    {
        private const string Scene = "OCK_codexfendacitadel";

        // The four swamp tiles of the west field the ten groups stand on.
        private static readonly string[] Tiles =
        {
            "object Campo_Oeste_Setor_10_0 220.5 254.5 1609.2 125 1 125", "object Campo_Oeste_Setor_9_0 345.5 254.5 1609.2 125 1 125",
            "object Campo_Oeste_Setor_10_1 220.5 254.5 1734.2 125 1 125", "object Campo_Oeste_Setor_9_1 345.5 254.5 1734.2 125 1 125",
        };

        /// <summary>
        /// One show command for each light group, numbered 1 to 10.
        /// </summary>
        private static readonly string[] ShowLights = Enumerable.Range(1, 10).Select(i => "show Vagalumes_Luz_Grupo_" + i).ToArray();

        private static HostRun AtNight(params string[] then)
        {
            // Switches to night and waits 6 s before the test's own commands.
            return HostRun.Start(Scene, Tiles.Concat(new[] { "player 283 256 1666.7", "night", "wait 6" }).Concat(then).ToArray());
        }

        private static string[] LightLines(HostRun run) { return run.Lines.Where(l => l.StartsWith("  Light ")).ToArray(); }

        [Fact]
        public void SwarmsAreBuiltOnTheSwampTilesAtNight()
        {
            HostRun run = AtNight("show Codex_Pantano_Vagalumes_Noturnos");
            Assert.Contains(run.Lines, l => l.Contains("[Vagalumes]NOITE:acendendo;fonteTOD_Sky.IsNight;hora=23.00"));
            Assert.Contains(run.Lines, l => l.Contains("[Vagalumes]PRONTOS:10grupos/160pontos+halos64px;"));
            // Splitting "  child Name …" on spaces gives "", "", "child", "Name", so element 3 is
            // the child's name.
            string[] children = run.After("show Codex_Pantano_Vagalumes_Noturnos").Where(l => l.StartsWith("  child ")).Select(l => l.Split(' ')[3]).ToArray();
            // Substring(5) strips "show ", so the expected order is the cores, the halos, then
            // light groups 1 to 10.
            Assert.Equal(new[] { "Vagalumes_Nucleos", "Vagalumes_Halos" }.Concat(ShowLights.Select(s => s.Substring(5))), children);
        }

        [Fact]
        public void FliesAreDrawnAtNightAndFadeByDay()
        {
            HostRun run = AtNight(new[] { "show Vagalumes_Nucleos", "day", "wait 5", "show Vagalumes_Nucleos" });
            // The first show, at night, plays 160 particles. After day and 5 s of waiting it plays
            // none.
            Assert.Equal(new[] { "playing=True particles=160", "playing=False particles=0" },
                run.Lines.Where(l => l.StartsWith("  ParticleSystem ")).Select(l => l.Substring(l.IndexOf("playing="))));
            Assert.Contains(run.After("day"), l => l.Contains("[Vagalumes]DIA:apagando;fonteTOD_Sky.IsNight;hora=12.00"));
        }

        [Fact]
        public void OnlyTheFourNearestLightsShine()
        {
            HostRun run = AtNight(ShowLights);
            string[] on = LightLines(run).Where(l => l.EndsWith("enabled=True")).ToArray();
            Assert.Equal(4, on.Length);
            foreach (string l in on)
            {
                // Substring(10) strips "intensity=". The invariant culture reads the decimal point
                // whatever the machine's locale.
                float intensity = float.Parse(l.Split(' ').First(w => w.StartsWith("intensity=")).Substring(10), CultureInfo.InvariantCulture);
                // The allowed range is 2.2 × 0.82 ≈ 1.804 up to 2.2.
                Assert.InRange(intensity, 2.2f * 0.82f, 2.2f);
            }
        }

        [Fact]
        public void LeavingTheSceneRemovesTheSwarms()
        {
            HostRun run = AtNight("scene CierzoTutorial", "wait 1", "show Codex_Pantano_Vagalumes_Noturnos");
            Assert.Equal("nothing named Codex_Pantano_Vagalumes_Noturnos", run.After("show Codex_Pantano_Vagalumes_Noturnos")[0]);
        }

        [Fact]
        public void AMissingTileBuildsNothing()
        {
            // Take(3) leaves out Campo_Oeste_Setor_9_1, which group 4 is waiting for, so nothing
            // is built.
            HostRun run = HostRun.Start(Scene, Tiles.Take(3).Concat(new[] { "player 283 256 1666.7", "night", "wait 6", "show Codex_Pantano_Vagalumes_Noturnos" }).ToArray());
            Assert.Contains(run.Lines, l => l.EndsWith("[Vagalumes]Aguardando piso real;grupo=4"));
            Assert.Equal("nothing named Codex_Pantano_Vagalumes_Noturnos", run.After("show Codex_Pantano_Vagalumes_Noturnos")[0]);
        }
    }
}
