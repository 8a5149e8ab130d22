/*
 * Checks the Lamplighter trainer, the lantern stall and its vendor in the Fenda citadel scene.
 * Most tests start a HostRun with the Floor box and the Arrive position, wait eight seconds, and
 * then read the printed lines or ask the host to show one object. Said picks the one message line
 * the city plug-in logs for an event, so a test fails if that event is logged twice or not at all.
 * The last test changes scene and checks that all three objects are gone.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 022_CodexLamplighterCidade: the Lamplighter trainer and a lantern stall with its vendor in the city. The city floor is the
    // collider 011 builds; here a plain box stands in for it.
    public class LamplighterCidadeTests
    {
        private const string Scene = "OCK_codexfendacitadel";
        /// <summary>
        /// The last three numbers are the box size (500 by 1 by 500), so the box covers a wide
        /// square around the arrival point.
        /// </summary>
        private const string Floor = "object Piso_Principal_Colisor 1783 254.5 1796.7 500 1 500";
        /// <summary>
        /// The player starts at y 256, above the floor. NothingIsBuiltUntilThePlayerIsUpInTheCity
        /// puts the player at y 200 instead, and nothing is built.
        /// </summary>
        private const string Arrive = "player 1753 256 1806.7";

        private static string Said(HostRun run, string what)
        {
            // Single throws when no line or more than one line starts with the message header, the
            // plug-in tag and the event text, so a repeated event also fails the test.
            return run.Lines.Single(l => l.StartsWith("[Message:Codex - Lanternas da Cidade] [LanternasCidade] " + what));
        }

        [Fact]
        public void LoadsInPlaceOfTheFaceOfTheAncientsTrainer()
        {
            HostRun run = HostRun.Start(Scene);
            // Exactly one load line is expected. It also states that the Face of the Ancients
            // trainer is turned off.
            Assert.Equal(1, run.Count("[LanternasCidade] Treinador Lamplighter na praca; vendedor no mercado; Face of the Ancients desativada."));
        }

        [Fact]
        public void TrainerStandsOnTheSquareAndTakesNoHits()
        {
            // The hit command deals 50 Physical damage to the trainer by its display name.
            HostRun run = HostRun.Start(Scene, Floor, Arrive, "wait 8", "hit Lamplighter's Beacon 50");
            // From the arrival point (1753, 256, 1806.7), the trainer is 2 m further along x and
            // 18 m further along z, at y 255.
            Assert.EndsWith("Treinador pronto em (1755.00, 255.00, 1824.70)", Said(run, "Treinador pronto"));
            // The trainer takes 0 of the 50 damage and keeps 500.0 of 500.0 health.
            Assert.Equal("hit Lamplighter's Beacon: 50 Physical dealt, 0 taken; health=500.0/500.0", run.After("hit Lamplighter's Beacon 50")[0]);
        }

        [Fact]
        public void ABlockedSpotSendsTheTrainerToTheNextOne()
        {
            // The Caixa box sits exactly on the trainer's first spot, (1755, 256, 1824.7). The
            // trainer is then placed at (1756, 255, 1823.7), one metre up in x and one down in z.
            HostRun run = HostRun.Start(Scene, Floor, "object Caixa 1755 256 1824.7 1 2 1", Arrive, "wait 8");
            Assert.EndsWith("Treinador pronto em (1756.00, 255.00, 1823.70)", Said(run, "Treinador pronto"));
        }

        [Fact]
        public void NothingIsBuiltUntilThePlayerIsUpInTheCity()
        {
            HostRun run = HostRun.Start(Scene, Floor, "player 1753 200 1806.7", "wait 8");
            // The stall logs "pronta em" and the trainer and vendor log "pronto em", so two zero
            // counts cover all three.
            Assert.Equal(0, run.Count("pronta em"));
            Assert.Equal(0, run.Count("pronto em"));
        }

        [Fact]
        public void StallIsBuiltOfItsParts()
        {
            HostRun run = HostRun.Start(Scene, Floor, Arrive, "wait 8", "show Codex_Lanternas_Banca");
            Assert.EndsWith("Banca pronta em (1732.00, 255.00, 1789.70)", Said(run, "Banca pronta"));
            // A child line looks like "  child <name> ...". Splitting on spaces gives "", "",
            // "child", name, so index 3 is the child's name.
            string[] parts = run.After("show Codex_Lanternas_Banca").Where(l => l.StartsWith("  child ")).Select(l => l.Split(' ')[3]).ToArray();
            // Order matters: four posts, the counter, two feet, the awning, then three lanterns,
            // each as base, light and top.
            Assert.Equal(new[] { "Lanternas_Poste", "Lanternas_Poste", "Lanternas_Poste", "Lanternas_Poste", "Lanternas_Balcao", "Lanternas_Pe", "Lanternas_Pe", "Lanternas_Toldo",
                "Lanternas_Lanterna_Base", "Lanternas_Lanterna_Lume", "Lanternas_Lanterna_Topo", "Lanternas_Lanterna_Base", "Lanternas_Lanterna_Lume", "Lanternas_Lanterna_Topo",
                "Lanternas_Lanterna_Base", "Lanternas_Lanterna_Lume", "Lanternas_Lanterna_Topo" }, parts);
        }

        [Fact]
        public void VendorStandsAtTheStall()
        {
            HostRun run = HostRun.Start(Scene, Floor, Arrive, "wait 8");
            // The vendor stands at the stall's x and y, 2.3 m lower in z than the stall (1789.7 to
            // 1787.4).
            Assert.EndsWith("Mercadora pronto em (1732.00, 255.00, 1787.40)", Said(run, "Mercadora pronto"));
        }

        [Fact]
        public void VendorSellsTheFixedLanternStock()
        {
            HostRun run = HostRun.Start(Scene, Floor, Arrive, "wait 8", "show Liora, Mercadora de Lanternas");
            // The whole shop line is compared, so item order, repeated entries, quantities and the
            // 1000 silver must all match.
            Assert.Equal("  shop: 5100010 Candle Lantern x1, 5100010 Candle Lantern x1, 5100000 Old Lantern x1, 5100000 Old Lantern x1, 5100100 Glass Lantern x1, "
                + "5100100 Glass Lantern x1, 5100090 Electric Lantern x1, 5100080 Soul Lantern x1, 5100110 Copper Lantern x1, 5100070 Frost Lantern x1, 5100070 Frost Lantern x1, "
                + "6600070 Lantern Oil x8, 6200150 Copper Coil x2; silver=1000", run.After("show Liora, Mercadora de Lanternas").Single(l => l.StartsWith("  shop: ")));
        }

        [Fact]
        public void LeavingTheCityClearsTrainerVendorAndStall()
        {
            // Each show after the scene change must get only a "nothing named" answer.
            HostRun run = HostRun.Start(Scene, Floor, Arrive, "wait 8", "scene Emercar_Dungeon4", "show Lamplighter's Beacon", "show Liora, Mercadora de Lanternas", "show Codex_Lanternas_Banca");
            Assert.Equal("nothing named Lamplighter's Beacon", run.After("show Lamplighter's Beacon")[0]);
            Assert.Equal("nothing named Liora, Mercadora de Lanternas", run.After("show Liora, Mercadora de Lanternas")[0]);
            Assert.Equal("nothing named Codex_Lanternas_Banca", run.After("show Codex_Lanternas_Banca")[0]);
        }
    }
}
