/*
 * Tests the two coliseum enemies in the frost outskirts scene. Run puts down the arena floor and
 * the player first, then waits. The tests check template names and health, spawn points on the
 * floor, the troll's four-blow damage chain, and that no one is attacked off the arena. They also
 * check a single legacy drop, cleanup on leaving, and retries when the troll's file lacks its last
 * attack clip.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace Codex.Tests
{
    public class ColiseumEnemiesTests
    {
        private const string Scene = "OCK_codexfrostoutskirts";
        /// <summary>
        /// The floor is centred at y -0.5 and 1 high, so its top is at 0. It spans z 80 to 160
        /// around z 120, and the player starts 10 m from its centre.
        /// </summary>
        private static readonly string[] Arena = { "object Coliseu_Chao 0 -0.5 120 80 1 80", "player 0 0 110", "wait 5" };

        private static HostRun Run(params string[] then) { return HostRun.Start(Scene, Arena.Concat(then).ToArray()); }

        [Fact]
        public void TemplatesCarryNameAndHealth()
        {
            // The templates spawn with their names and health even without the arena floor.
            HostRun run = HostRun.Start(Scene, "spawn codex.character.coliseum.troll 0 0 200", "spawn codex.character.coliseum.orc 5 0 200");
            Assert.Contains(run.Lines, l => l.StartsWith("spawned Troll do Coliseu ") && l.Contains(" health=500.0 "));
            Assert.Contains(run.Lines, l => l.StartsWith("spawned Orc do Machado ") && l.Contains(" health=350.0 "));
        }

        [Fact]
        public void TrollAndOrcSpawnOnTheArenaFloor()
        {
            HostRun run = Run("show Troll do Coliseu", "show Orc do Machado", "list");
            Assert.Equal(1, run.Count("[Coliseum] Troll do Coliseu pronto em (-16.00, 0.04, 124.00)"));
            Assert.Equal(1, run.Count("[Coliseum] Orc do Machado pronto em (16.00, 0.04, 124.00)"));
            Assert.Equal(500f, run.Health("show Troll do Coliseu"));
            Assert.Equal(350f, run.Health("show Orc do Machado"));
            // The model object sits at y 0.00 while the character is reported at 0.04.
            Assert.Contains(run.After("list"), l => l.StartsWith("object Codex_Coliseum_Troll at (-16.00, 0.00, 124.00)"));
        }

        [Fact]
        public void TrollSwingsItsFourBlowChain()
        {
            // Each swing lands at mid-clip (clips of 1 s) with 0.2 s between swings: 20, 22, 18, 30.
            HostRun run = Run("player -16 0 126", "wait 1.2", "show Player", "wait 1.2", "show Player", "wait 1.2", "show Player", "wait 1.2", "show Player");
            // Each value is the player's health from the i-th "show Player", read in order.
            Assert.Equal(new[] { 80f, 58f, 40f, 10f }, Enumerable.Range(0, 4).Select(i => run.Health("show Player", i)));
        }

        [Fact]
        public void OutsideTheArenaNobodyIsAttacked()
        {
            // z 160 is the floor's edge. Six seconds there leave the player's health untouched.
            HostRun run = Run("player -16 0 160", "wait 6", "show Player");
            Assert.Equal(100f, run.Health("show Player"));
        }

        [Fact]
        public void ADeadTrollDropsOneLegacyItem()
        {
            // 500 damage equals the troll's full health, so it dies and must drop exactly one
            // item.
            HostRun run = Run("hit Troll do Coliseu 500", "wait 1", "list");
            Assert.Equal(1, run.Count("[Coliseum] DROP OK:equipamento legado surpresa;uma unidade;UID="));
            Assert.Contains(run.After("list"), l => l.StartsWith("object ") && l.Contains("(Legacy) at "));
        }

        [Fact]
        public void LeavingTheRegionClearsBoth()
        {
            HostRun run = Run("scene OCK_codexfendacitadel", "wait 1", "list");
            Assert.DoesNotContain(run.After("list"), l => l.Contains("Codex_Coliseum_") || l.Contains("Troll do Coliseu") || l.Contains("Orc do Machado"));
        }

        [Fact]
        public void ATrollWithoutItsLastAttackIsRetried()
        {
            // Removes the Attack3 clip entry from the file's UTF-8 text and writes it back.
            HostRun run = AlteredRun.Start("coliseumtrollorc",
                b => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace(", \"Assets/Generated/ColiseumTrollOrc/Attack3.anim\"]", "]")),
                Scene, Arena.Concat(new[] { "wait 12" }).ToArray());
            // Across 17 s, the missing clip is reported twice, and the troll is never reported
            // ready.
            Assert.Equal(2, run.Count("Missing attack 3"));
            Assert.Equal(0, run.Count("Troll do Coliseu pronto"));
        }
    }
}
