/*
 * Drives the host through the OCK_codexgraytest region and checks its residents from the printed
 * lines. Outside the region they only wait. Inside it, eight stand at their homes, and an occupied
 * home shifts one resident. Senna's talk loops until farewell, and walkers move while Senna stays
 * put. Maia's stock is listed, and travel removes every resident. Town seeds each run with the
 * same ground, floor and player position so placements compare. Place cuts a resident's
 * coordinates out of a list line for before-and-after checks.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class RuinasVivasTests
    {
        /// <summary>
        /// The region the residents are bound to; TemplatesWaitForTheRegion starts elsewhere and
        /// expects the wait message to name it.
        /// </summary>
        private const string Scene = "OCK_codexgraytest";
        private const string Senna = "Senna, Guardiã das Memórias";

        // The town's ground and the apothecary's stone floor, as the region's scene holds them.
        private static string[] Town(params string[] then)
        {
            // The stone floor sits at the apothecary's spot (105.4, 0.05, -56), where Maia is
            // expected at y 0.10; the player starts at the ground's centre.
            return new[] { "object OrganicWalkableGround 70 -0.5 25 440 1 440", "object StoneFloor 105.4 0.05 -56 8 0.1 8", "player 70 0 25" }
                .Concat(then).ToArray();
        }

        /// <summary>
        /// Takes the first character line printed after the command and returns its text from the
        /// opening parenthesis up to " d=", so two calls compare positions as plain strings; First
        /// throws if no line names the resident.
        /// </summary>
        private static string Place(HostRun run, string command, string name)
        {
            string line = run.After(command).First(l => l.StartsWith("character " + name + " "));
            return line.Substring(line.IndexOf(" at (") + 4, line.IndexOf(" d=") - line.IndexOf(" at (") - 4);
        }

        [Fact]
        public void TemplatesWaitForTheRegion()
        {
            HostRun run = HostRun.Start("CierzoTutorial", "object OrganicWalkableGround 70 -0.5 25 440 1 440", "player 70 0 25", "wait 5");
            // Exactly one wait message and no ready line: outside the region no resident is
            // placed.
            Assert.Equal(1, run.Count("[RuinasVivas] Aguardando a região OCK_codexgraytest"));
            Assert.Equal(0, run.Count(" pronto em "));
        }

        [Fact]
        public void EightResidentsStandAtHome()
        {
            HostRun run = HostRun.Start(Scene, Town("wait 20"));
            // Only lines with the tag and " pronto em (" count, so eight ready lines must appear
            // within 20 s.
            Assert.Equal(8, run.Lines.Count(l => l.Contains("] [RuinasVivas] ") && l.Contains(" pronto em (")));
            Assert.Contains(run.Lines, l => l.EndsWith("[RuinasVivas] " + Senna + " pronto em (-16.00, 0.00, 34.00)"));
            Assert.Contains(run.Lines, l => l.EndsWith("[RuinasVivas] Maia, Boticária pronto em (105.40, 0.10, -56.00)"));
        }

        [Fact]
        public void AnOccupiedHomeMovesTheResidentThreeMetresOver()
        {
            // A 1×2×1 box centred on Senna's home (-16, 1, 34) occupies it, and she is expected
            // three metres along x, at -13.
            HostRun run = HostRun.Start(Scene, "object OrganicWalkableGround 70 -0.5 25 440 1 440", "object Caixa -16 1 34 1 2 1", "player 70 0 25", "wait 6");
            Assert.Contains(run.Lines, l => l.EndsWith("[RuinasVivas] " + Senna + " pronto em (-13.00, 0.00, 34.00)"));
        }

        [Fact]
        public void SennaAnswersAndSaysGoodbye()
        {
            HostRun run = HostRun.Start(Scene, Town("wait 8", "talk " + Senna, "choose 1", "choose 3"));
            // Skip(1) passes the greeting line to reach the three numbered choices.
            Assert.Equal(new[] { "  1. O que aconteceu aqui?", "  2. Por que ficaram nas ruínas?", "  3. Até logo." }, run.After("talk " + Senna).Skip(1).Take(3));
            Assert.StartsWith(Senna + ": Uma tempestade de areia", run.After("choose 1")[0]);
            // Choice 1 answers and then reprints the menu, so the talk goes on until choice 3.
            Assert.Equal("  1. O que aconteceu aqui?", run.After("choose 1")[1]);
            Assert.Equal(new[] { Senna + ": Que os caminhos tragam você de volta.", "(dialogue ended)" }, run.After("choose 3").Take(2));
        }

        [Fact]
        public void WalkersLeaveTheirFirstStop()
        {
            HostRun run = HostRun.Start(Scene, Town("wait 20", "list", "wait 30", "list"));
            // Each of the four walkers must be somewhere else 30 s later, while Senna's position
            // string stays identical.
            foreach (string name in new[] { "Lia, Mensageira", "Tarek, Caravaneiro", "Nara, Moradora", "Bren, Artesão" })
                Assert.NotEqual(Place(run, "wait 20", name), Place(run, "wait 30", name));
            Assert.Equal(Place(run, "wait 20", Senna), Place(run, "wait 30", Senna));
        }

        [Fact]
        public void MaiaSellsTheInfirmaryPotions()
        {
            HostRun run = HostRun.Start(Scene, Town("wait 20", "show Maia, Boticária", "talk Maia"));
            // The second line after talking opens the shop, listing the same first item as the
            // stock shown below.
            Assert.StartsWith("(shop open for Player: 4300010 Health Potion x5, ", run.After("talk Maia")[1]);
            Assert.Contains("  shop: 4300010 Health Potion x5, 4300020 Stamina Potion x5, 4300030 Mana Potion x5, 4300240 Great Health Potion x2, "
                + "4300250 Great Stamina Potion x2, 4300260 Great Mana Potion x2, 9301001 Tonico da Ultima Vigilia x2, 9301002 Sangue de Brasa x2, "
                + "9301003 Folego Emprestado x2, 9301004 Elixir da Mente Aberta x2; silver=1000", run.After("show Maia, Boticária"));
        }

        [Fact]
        public void TravelRemovesTheResidents()
        {
            // After changing scene, the list that follows must contain no character lines.
            HostRun run = HostRun.Start(Scene, Town("wait 20", "scene CierzoTutorial", "wait 2", "list"));
            Assert.DoesNotContain(run.After("scene CierzoTutorial"), l => l.StartsWith("character "));
        }
    }
}
