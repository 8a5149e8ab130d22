/*
 * Tests the artificial sun over the arena, using scripted runs in the OCK_codexfendacitadel scene.
 * Each test places the arena floor and the player, then reads the printed lines. The sun must be
 * built with one point light and three children, and it must go inactive when the player moves
 * away. It must also be gone after a scene change, and it must not be built at all when the floor
 * sits low.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class ArenaSolTests
    {
        private const string Scene = "OCK_codexfendacitadel";
        /// <summary>
        /// A floor centred at y 254.5 and 1 high has its top at 255. With the banner's 18 m that
        /// gives the centre y of 273.00 asserted in the ready line.
        /// </summary>
        private const string Floor = "object CampoMecanico_Arena_Piso -17 254.5 1874.7 84 1 84";
        /// <summary>
        /// Puts the player just above the floor top, so there is a viewer over the arena.
        /// </summary>
        private const string Up = "player -17 256 1874.7";

        [Fact]
        public void TheSunIsBuiltOverTheArenaFloor()
        {
            HostRun run = HostRun.Start(Scene, Floor, Up, "wait 1", "show Codex_Arena_Sol_Artificial");
            Assert.Contains(run.Lines, l => l.EndsWith("[ArenaSol] 1.0.0;sol sempre aceso,18m acima do piso,alcance60m;sem alterar cidade/combate/ciclo de horario."));
            Assert.Contains(run.Lines, l => l.Contains("[ArenaSol] PRONTO;centro=(-17.00, 273.00, 1874.70);piso=CampoMecanico_Arena_Piso;"));
            string[] shown = run.After("show Codex_Arena_Sol_Artificial");
            Assert.Contains(shown, l => l.StartsWith("  Light type=Point range=60 intensity=3.2 "));
            // Child lines read "  child Name ...". Splitting on spaces gives "", "", "child",
            // "Name", so index 3 is the name, and the order must match exactly.
            Assert.Equal(new[] { "ArenaSol_Nucleo", "ArenaSol_Aro_Interior", "ArenaSol_Aro_Exterior" },
                shown.Where(l => l.StartsWith("  child ")).Select(l => l.Split(' ')[3]));
        }

        [Fact]
        public void TheSunHidesWithoutAViewerAboveByDayOrNight()
        {
            // The first check is by day with the player far away at the origin. The second is at
            // night with the player back above the floor, so night alone does not hide the sun.
            HostRun run = HostRun.Start(Scene, Floor, Up, "wait 1", "player 0 5 0", "wait 1", "show Codex_Arena_Sol_Artificial",
                "night", Up, "wait 1", "show Codex_Arena_Sol_Artificial");
            // The last space-separated token of each "at" line is the active flag, in the order of
            // the two show commands.
            Assert.Equal(new[] { "active=False", "active=True" },
                run.Lines.Where(l => l.StartsWith("Codex_Arena_Sol_Artificial at ")).Select(l => l.Substring(l.LastIndexOf(' ') + 1)));
        }

        [Fact]
        public void LeavingTheSceneTearsTheSunDown()
        {
            HostRun run = HostRun.Start(Scene, Floor, Up, "wait 1", "scene CierzoTutorial", "wait 1", "show Codex_Arena_Sol_Artificial");
            // After the scene change, the first line printed for the show command is the not-found
            // message.
            Assert.Equal("nothing named Codex_Arena_Sol_Artificial", run.After("show Codex_Arena_Sol_Artificial")[0]);
        }

        [Fact]
        public void AFloorBelowThePocketIsNoSupport()
        {
            // Only one line carries the tag, the version banner, so no PRONTO line appears. The
            // floor at y 0 does not count as support, even after the player moves up to the usual
            // spot.
            HostRun run = HostRun.Start(Scene, "object CampoMecanico_Arena_Piso -17 0 1874.7 84 1 84", "player -17 1 1874.7", "wait 3", Up, "wait 3");
            Assert.Equal(1, run.Count("[ArenaSol]"));
        }
    }
}
