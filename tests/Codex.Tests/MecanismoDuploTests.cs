/*
 * Checks the seven two-element mechanism items and their vendor Breno in the steam district. The
 * registration test learns one item in CierzoTutorial. The failure test uses AlteredRun to return
 * null for one icon file, and the whole build fails. The other tests wait in the district scene
 * for Breno, read his shop stock and walk through his dialogue.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class MecanismoDuploTests
    {
        private const string Scene = "OCK_codexsteamdistrict";
        private const string Breno = "Breno, Artifice das Engrenagens";
        /// <summary>
        /// One stock string serves both the show output and the line logged when the shop opens:
        /// seven items, five of each, and 1000 silver.
        /// </summary>
        private const string Stock = "9301200 Choque Termico x5, 9301210 Bobina de Tempestade x5, 9301220 Chama Espectral x5, 9301230 Tempestade Glacial x5, "
            + "9301240 Geada Corrompida x5, 9301250 Condutor Espectral x5, 9301260 Veu da Ruina x5; silver=1000";

        [Fact]
        public void RegistersSevenTwoElementMechanisms()
        {
            HostRun run = HostRun.Start("CierzoTutorial", "learn 9301260");
            Assert.Equal(7, run.Count("[Mecanismos] ITEM_READY "));
            Assert.Contains(run.Lines, l => l.EndsWith("[Mecanismos] ITEM_READY choque-termico;id=9301200;+35 fogo e +35 gelo;60s"));
            Assert.Contains(run.Lines, l => l.EndsWith("[Mecanismos] ITEM_READY veu-ruina;id=9301260;+40 etereo e +50 deterioracao;60s"));
            Assert.Equal(1, run.Count("[Mecanismos] READY seven mechanisms;"));
            // Learning the item adds it to the inventory, and the first reply reports one held.
            Assert.Equal("received 9301260 Veu da Ruina; held 1", run.After("learn 9301260")[0]);
        }

        [Fact]
        public void AMissingIconStopsTheWholeBuild()
        {
            // Returning null for veu-ruina.png makes that icon missing. The build then fails with
            // FileNotFoundException, no item is registered and Breno never appears.
            HostRun run = AlteredRun.Start("UI/veu-ruina.png", data => null, Scene, "wait 6", "list");
            Assert.Contains(run.Lines, l => l.EndsWith("[Mecanismos] BUILD_FAILED System.IO.FileNotFoundException: Arte ausente"));
            Assert.Equal(0, run.Count("ITEM_READY"));
            Assert.DoesNotContain(run.After("list"), l => l.StartsWith("character " + Breno));
        }

        [Fact]
        public void BrenoStandsAtTheWorkshopUntilTheSceneGoes()
        {
            HostRun run = HostRun.Start(Scene, "wait 6", "list", "scene CierzoTutorial", "wait 1", "list");
            Assert.Contains(run.Lines, l => l.EndsWith("[Mecanismos] VENDOR_READY (-5.00, 0.00, -55.00);seven items;five each;base30silver"));
            // The vendor line gives y 0.00, but the listed character stands at y 0.12.
            Assert.Contains(run.After("wait 6"), l => l.StartsWith("character " + Breno + " ") && l.Contains(" at (-5.00, 0.12, -55.00)"));
            Assert.DoesNotContain(run.After("scene CierzoTutorial"), l => l.StartsWith("character " + Breno));
        }

        [Fact]
        public void BrenoSellsFiveOfEachAndOpensHisShop()
        {
            // "choose 2" asks how the items work, then "choose 1" opens the shop.
            HostRun run = HostRun.Start(Scene, "wait 6", "show " + Breno, "talk Breno", "choose 2", "choose 1");
            Assert.Equal(1, run.Count("[Mecanismos] SHOP_STOCK_READY seven variants/five units/base30silver/no auto gifts"));
            Assert.Contains("  shop: " + Stock, run.After("show " + Breno));
            Assert.Equal(new[] { Breno + ": Bem-vindo a oficina. Cada mecanismo une dois elementos na sua lamina por um minuto.",
                "  1. Quero ver os mecanismos.", "  2. Como funcionam?", "  3. Ate mais." }, run.After("talk Breno").Take(4));
            Assert.StartsWith(Breno + ": Aplique na arma", run.After("choose 2")[0]);
            // Choosing the shop opens it for the player with the full stock and ends the dialogue.
            Assert.Equal(new[] { "(shop open for Player: " + Stock + ")", "(dialogue ended)" }, run.After("choose 1").Take(2));
        }
    }
}
