/*
 * Drives the host in the Fenda citadel scene to check the swamp's predatory plants. The tests
 * cover registration of the seven templates, where the seven plants grow on the Brejo_Chao floor,
 * waiting when no floor exists, the whip and seed attacks at set distances, death from native
 * damage, and F10 recreating only the nearest plant. Most tests add their own commands after the
 * shared swamp setup through Run.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Codex.Tests
{
    public class FlorPredadoraTests
    {
        private const string Scene = "OCK_codexfendacitadel";
        // The swamp floor under the seven lots, and the player 41 m from plant 1: out of every plant's reach, within 150 m of all lots.
        private static readonly string[] Swamp = { "object Brejo_Chao 282 254.5 1665 200 1 180", "player 318 255 1670", "wait 20" };

        /// <summary>
        /// Adds the test's own commands after the floor, the player position and the 20-second
        /// wait.
        /// </summary>
        private static HostRun Run(params string[] then) { return HostRun.Start(Scene, Swamp.Concat(then).ToArray()); }

        [Fact]
        public void SevenTemporaryTemplatesAreRegistered()
        {
            // Starting the scene with no commands is enough for the template banner to be printed.
            HostRun run = HostRun.Start(Scene);
            Assert.Contains(run.Lines, l => l.EndsWith("[FlorPredadora] 7templates temporarios preparados:6normais+1Rainha;UIDs exclusivos;sem loot/sem mob antigo reativado."));
        }

        [Fact]
        public void SixPlantsAndTheQueenGrowOnTheirLots()
        {
            HostRun run = Run("show Rainha Ambar do Brejo");
            // Cuts each line at "FLOR " so any prefix before the plant marker is left out of the
            // comparison.
            string[] ready = run.Lines.Where(l => l.Contains("[FlorPredadora] FLOR ")).Select(l => l.Substring(l.IndexOf("FLOR "))).ToArray();
            Assert.Equal(7, ready.Length);
            // Plant 1 stands at z=1628.7. The setup puts the player at z=1670, which is 41.3 m
            // away, matching the 41 m in the setup comment.
            Assert.StartsWith("FLOR 1 PRONTA: (318.00, 255.00, 1628.70);nome=Flor Predadora do Brejo;UID=codex.character.flor.predadora.brejo;apoio=Brejo_Chao;vida=260;escala=1;", ready[0]);
            // The seventh plant is the queen, with 1200 health and scale 3.2. The next line checks
            // that health through the show command.
            Assert.StartsWith("FLOR 7 PRONTA: (201.00, 255.00, 1652.70);nome=Rainha Ambar do Brejo;UID=codex.character.flor.predadora.rainha.ambar;apoio=Brejo_Chao;vida=1200;escala=3.2;", ready[6]);
            Assert.Equal(1200f, run.Health("show Rainha Ambar do Brejo"));
        }

        [Fact]
        public void WithoutAFloorEachPlantWaitsAndSaysWhy()
        {
            HostRun run = HostRun.Start(Scene, "player 318 255 1670", "wait 20");
            // Within the 20 s wait, plant 1 logs its waiting message, with the reason, twice.
            Assert.Equal(2, run.Count("[FlorPredadora] FLOR 1 AGUARDANDO piso/espaco real: Piso firme ausente"));
            Assert.Equal(0, run.Count(" PRONTA: "));
        }

        [Fact]
        public void TheWhipPoisonsAPlayerThreeMetresAway()
        {
            // At z=1631.7 the player is 3 m from plant 1 at z=1628.7. The whip takes health from
            // 100 to 76 and leaves a Poisoned status.
            HostRun run = Run("player 318 255 1631.7", "wait 1", "show Player");
            Assert.Equal(76f, run.Health("show Player"));
            Assert.StartsWith("  statuses: Poisoned (", run.After("show Player")[1]);
        }

        [Fact]
        public void SeedsReachAPlayerTwelveMetresAway()
        {
            // At z=1640.7 the player is 12 m from plant 1. The warning plus the flight takes 0.95
            // + 0.67 = 1.62 s, so the show at 1 s finds full health and the show at 2 s finds 84.
            HostRun run = Run("player 318 255 1640.7", "wait 1", "show Player", "wait 1", "show Player");
            // The warning takes 0.95 s; the middle seed flies the 12 m in 0.67 s and the side seeds pass by.
            Assert.Equal(new[] { "health=100.0/100.0", "health=84.0/100.0" }, run.Lines.Where(l => l.StartsWith("Player uid=")).Select(l => Regex.Match(l, @"health=[0-9.]+/[0-9.]+").Value));
            Assert.StartsWith("  statuses: Poisoned (", run.After("show Player")[1]);
        }

        [Fact]
        public void NativeDamageKillsThePlantWithoutADrop()
        {
            // A 260-point hit equals plant 1's vida=260.
            HostRun run = Run("hit Flor Predadora do Brejo 260");
            Assert.Contains(run.After("hit Flor Predadora do Brejo 260"), l => l.EndsWith("[FlorPredadora] MORTA por dano nativo;ataques/projeteis cancelados,sem drop;F10 perto recria somente a flor."));
        }

        [Fact]
        public void F10RecreatesOnlyTheNearestPlant()
        {
            // At z=1642 the player is 13.3 m from plant 1, which makes it the nearest plant when
            // F10 is pressed.
            HostRun run = Run("player 318 255 1642", "key F10", "wait 4");
            string[] after = run.After("key F10");
            Assert.Equal("[Message:Codex - Flor Predadora do Brejo] [FlorPredadora] F10 somente flor 1", after[0]);
            // Only one plant line follows the key press, so no other plant is recreated.
            Assert.Single(after, l => l.Contains("[FlorPredadora] FLOR "));
            Assert.Contains(after, l => l.Contains("[FlorPredadora] FLOR 1 PRONTA: (318.00, 255.00, 1628.70)"));
        }
    }
}
