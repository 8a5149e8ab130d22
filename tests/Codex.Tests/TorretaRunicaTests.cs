/*
 * Checks the rune turrets of the citadel arena through the host's printed lines. The checks cover
 * eight templates, construction on the arena floor, waiting without it, and beams against a player
 * inside the circle. They also cover wrecks left on destruction and F10 rebuilding a single slot.
 * Most cases lay Floor, start the player at Outside and wait 60 s for all eight turrets before
 * moving or acting.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class TorretaRunicaTests
    {
        private const string Arena = "OCK_codexfendacitadel";
        private const string Floor = "object CampoMecanico_Arena_Piso -17 254.5 1874.7 100 1 100";
        // Within 150 m of every slot but outside the arena circle, where no beam aims.
        private const string Outside = "player -17 256 1930";

        [Fact]
        public void EightTemplatesAreRegistered()
        {
            HostRun run = HostRun.Start(Arena);
            // Eight registrations are counted by their shared prefix, and no vibora template may
            // be among them.
            Assert.Equal(8, run.Count("] Template temporario registrado: codex.character.arena.torreta."));
            Assert.Contains(run.Lines, l => l.EndsWith("Template temporario registrado: codex.character.arena.torreta.aurora_leste; vida=60"));
            Assert.DoesNotContain(run.Lines, l => l.Contains("torreta.vibora"));
        }

        [Fact]
        public void TurretsAreBuiltOneAtATimeOnTheArenaFloorAndSpareAPlayerOutside()
        {
            HostRun run = HostRun.Start(Arena, Floor, Outside, "wait 60", "show Player", "list");
            // Each of the eight builds names the arena floor as its support, with eight markers.
            Assert.Equal(8, run.Count("apoio=CampoMecanico_Arena_Piso; camada=Default; marcos=8;"));
            Assert.Contains(run.Lines, l => l.Contains("[ArenaTorretas:Brasa - leste] PRONTA em (15.00, 255.00, 1881.70)"));
            // Standing outside the circle for 60 s, the player keeps full health.
            Assert.Contains("health=100.0/100.0", run.After("show Player")[0]);
            Assert.Equal(8, run.After("list").Count(l => l.StartsWith("object Codex_Arena_Torreta_")));
        }

        [Fact]
        public void WithoutTheFloorEachSlotWaits()
        {
            HostRun run = HostRun.Start(Arena, "player -17 256 1874.7", "wait 16");
            // Without the floor a slot logs the missing floor, and none becomes ready in 16 s.
            Assert.Contains(run.Lines, l => l.Contains("Aguardando em local(-1832,57): Piso da arena ausente"));
            Assert.Equal(0, run.Count("PRONTA em"));
        }

        [Fact]
        public void BeamsHurtAndPoisonAPlayerInsideTheArena()
        {
            // Moving to z 1845 puts the player about 30 m from the floor's centre at z 1874.7
            // instead of about 55 m, inside the circle.
            HostRun run = HostRun.Start(Arena, Floor, Outside, "wait 60", "player -17 256 1845", "wait 2", "show Player");
            string[] shown = run.After("show Player");
            // shown[0] is the Player line and shown[1] its statuses line.
            Assert.DoesNotContain("health=100.0/100.0", shown[0]);
            Assert.Contains("Poisoned", shown[1]);
            Assert.Contains("Burning", shown[1]);
        }

        [Fact]
        public void ADestroyedTurretStaysAsAWreck()
        {
            // A 1-point hit disables this training sentinel, yet its object stays in the list.
            HostRun run = HostRun.Start(Arena, Floor, Outside, "wait 60", "hit Sentinela Runica de Treino - oeste 1", "wait 1", "list");
            Assert.Contains(run.Lines, l => l.Contains("[ArenaTorretas:Sentinela Runica de Treino - oeste] DESATIVADA por dano nativo; vida=0."));
            Assert.Contains(run.After("list"), l => l.StartsWith("object Codex_Arena_Torreta_azul_oeste "));
        }

        [Fact]
        public void F10RebuildsOnlyTheNearestSlot()
        {
            // At x -49 the player is 32 m west of the floor's centre x -17, beside the west
            // sentinel, which is the only slot rebuilt.
            HostRun run = HostRun.Start(Arena, Floor, Outside, "wait 60", "player -49 256 1845", "key F10", "wait 8");
            string[] after = run.After("key F10");
            Assert.Contains(after, l => l.EndsWith("[ArenaTorretas:Sentinela Runica de Treino - oeste] Recriacao solicitada por F10."));
            Assert.Single(after, l => l.Contains("PRONTA em"));
            Assert.Contains(after, l => l.Contains("[ArenaTorretas:Sentinela Runica de Treino - oeste] PRONTA em"));
        }
    }
}
