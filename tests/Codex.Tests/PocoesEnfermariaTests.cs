/*
 * Runs the host in a gray test scene and checks the four infirmary potions: that they are built
 * once, that nothing is made without their art sheet, and what each one does to health, statuses
 * and inventory over time. Holding picks one labelled line, such as "statuses" or "inventory",
 * from the output after a command.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class PocoesEnfermariaTests
    {
        private const string Scene = "OCK_codexgraytest";

        /// <summary>
        /// After spans later commands, so Holding(run, "wait 29", "statuses") reads the statuses of
        /// the "show Player" that follows the wait.
        /// </summary>
        private static string Holding(HostRun run, string command, string label)
        {
            return run.After(command).First(l => l.StartsWith("  " + label + ": "));
        }

        [Fact]
        public void BuildsTheStatusesAndPotionsOnceAndWatchesThePlayer()
        {
            // The scene change and return still produce only one build message.
            HostRun run = HostRun.Start(Scene, "wait 1", "scene CierzoTutorial", "wait 1");
            Assert.Equal(1, run.Count("[PocoesEnfermaria] Quatro poções prontas com animação de beber nativa."));
            Assert.Equal(0, run.Count("Falha ao criar itens"));
            Assert.Equal(0, run.Count("Nenhum jogador local para monitorar efeitos de pos-uso."));
        }

        [Fact]
        public void WithoutTheSheetNothingIsMade()
        {
            // The sheet's bytes are replaced through a transform that returns null. The build then
            // fails and item 9301001 does not exist.
            HostRun run = AlteredRun.Start("potions-sheet.png", data => null, Scene, "learn 9301001");
            Assert.Contains(run.Lines, l => l.EndsWith("[PocoesEnfermaria] Falha ao criar itens: System.IO.FileNotFoundException: Arte das poções ausente"));
            Assert.Equal("no item 9301001", run.After("learn 9301001")[0]);
        }

        [Fact]
        public void BloodDrainsTwoHealthASecondAfterTheFirstSecond()
        {
            HostRun run = HostRun.Start(Scene, "learn 9301002", "use 9301002", "wait 5", "show Player");
            // After 5 s, 100 − 2 × 4 = 92: nothing drains in the first second, then 2 per second
            // for four seconds.
            Assert.Contains(" health=92.0/100.0", run.After("show Player")[0]);
            Assert.StartsWith("  statuses: Codex.Potions.Blood (40.0 s)", Holding(run, "show Player", "statuses"));
        }

        [Fact]
        public void TonicHealsFullyThenLeavesFragile()
        {
            // Blood drains to 92 first, so the full 100 shows that the tonic healed.
            HostRun run = HostRun.Start(Scene, "learn 9301002", "use 9301002", "wait 5", "learn 9301001", "use 9301001", "show Player");
            Assert.Contains(" health=100.0/100.0", run.After("show Player")[0]);
            Assert.Contains("Codex.Potions.Fragile (60.0 s)", Holding(run, "show Player", "statuses"));
            // Both potions were used up, leaving an empty inventory.
            Assert.Equal("  inventory: none; silver=0", Holding(run, "show Player", "inventory"));
        }

        [Fact]
        public void BreathEndsInAFreshExhaustion()
        {
            HostRun run = HostRun.Start(Scene, "learn 9301003", "use 9301003", "wait 29", "show Player", "wait 2", "show Player");
            // 29 s into the breath, 1.0 s of it remains.
            Assert.Equal("  statuses: Codex.Potions.Breath (1.0 s)", Holding(run, "wait 29", "statuses"));
            // At 31 s the breath has ended at 30 s, and exhaustion already shows 59.0 of its 60 s.
            Assert.Equal("  statuses: Codex.Potions.Exhausted (59.0 s)", run.Lines.Last(l => l.StartsWith("  statuses: ")));
        }

        [Fact]
        public void MindLeavesMind()
        {
            // Learned twice and used once, one elixir remains.
            HostRun run = HostRun.Start(Scene, "learn 9301004", "learn 9301004", "use 9301004", "show Player");
            Assert.Equal("  statuses: Codex.Potions.Mind (40.0 s)", Holding(run, "show Player", "statuses"));
            Assert.Equal("  inventory: 9301004 Elixir da Mente Aberta x1; silver=0", Holding(run, "show Player", "inventory"));
        }
    }
}
