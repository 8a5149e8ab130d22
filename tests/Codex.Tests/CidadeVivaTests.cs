/*
 * Tests the living city in the Fenda citadel scene. City builds each command list in a fixed
 * order: the prebuilt complex and its floors, any extra objects, the player at the centre, then
 * the test's own commands. The checks cover resident templates and spawning, walking routes,
 * Caio's trip to Vale Manso, the dialogue options, the landmarks and how occupied space holds them
 * back, finds near the player, and cleanup on travel. Place reads a resident's position from a
 * list.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class CidadeVivaTests
    {
        private const string Scene = "OCK_codexfendacitadel";
        private const string Dalia = "Dalia, Guardiã das Memórias";
        private const string Nessa = "Nessa, Intendente do Mercado";

        // 011's prebuilt complex, its main floor and a west-field sector under it (the floors WorldGround reads).
        private static string[] City(string[] before, params string[] then)
        {
            // The extra objects come before the player, so they already stand in the city when the
            // player arrives.
            return new[]
            {
                "object Codex_Complexo_Negro_Teste 1783 255 1796.7",
                "object Piso_Principal_Colisor 1783 254.5 1796.7 500 1 500 parent=Codex_Complexo_Negro_Teste",
                "object Campo_Oeste_Setor_0 1408 254.5 1796.7 250 1 500 parent=Codex_Complexo_Negro_Teste",
            }.Concat(before).Concat(new[] { "player 1783 256 1796.7" }).Concat(then).ToArray();
        }

        /// <summary>
        /// The overload without extra objects passes an empty array as the objects to place before
        /// the player.
        /// </summary>
        private static string[] City(params string[] then) { return City(new string[0], then); }

        private static string Place(HostRun run, string command, string name)
        {
            string line = run.After(command).First(l => l.StartsWith("character " + name + " "));
            // IndexOf(" at (") + 4 points at "(". The length runs up to " d=", so the result is
            // the "(x, y, z)" text.
            return line.Substring(line.IndexOf(" at (") + 4, line.IndexOf(" d=") - line.IndexOf(" at (") - 4);
        }

        [Fact]
        public void ResidentTemplatesAreRegistered()
        {
            // Spawning from the template works in another scene, with no city present.
            HostRun run = HostRun.Start("CierzoTutorial", "spawn codex.character.cidade.viva.ruan 0 0 0");
            Assert.StartsWith("spawned Ruan, Vigia da Passagem uid=", run.After("spawn codex.character.cidade.viva.ruan 0 0 0")[0]);
            // The spawn line must end with 500 health and no faction.
            Assert.EndsWith(" health=500.0 faction=NONE", run.After("spawn codex.character.cidade.viva.ruan 0 0 0")[0]);
        }

        [Fact]
        public void FourResidentsSpawnOnTheMainFloor()
        {
            // 20 s gives all four residents time to appear; each must report the main floor.
            HostRun run = HostRun.Start(Scene, City("wait 20"));
            foreach (string name in new[] { Nessa, "Ruan, Vigia da Passagem", Dalia, "Caio, Mensageiro de Vale Manso" })
                Assert.Contains(run.Lines, l => l.Contains("[CidadeViva]NPC PRONTO " + name + ";uid=") && l.Contains(";piso=Piso_Principal_Colisor;"));
        }

        [Fact]
        public void ResidentsWalkBetweenTheirStops()
        {
            // The second list comes 21 s after the first. Both Nessa and Dalia must have moved,
            // and no route may have been left waiting.
            HostRun run = HostRun.Start(Scene, City("wait 20", "list", "wait 21", "list"));
            Assert.NotEqual(Place(run, "wait 20", Nessa), Place(run, "wait 21", Nessa));
            Assert.NotEqual(Place(run, "wait 20", Dalia), Place(run, "wait 21", Dalia));
            Assert.Equal(0, run.Count("ROTA AGUARDANDO"));
        }

        [Fact]
        public void CaioReachesValeManso()
        {
            // 300 s leaves time for Caio to leave the first stretch and arrive.
            HostRun run = HostRun.Start(Scene, City("wait 300"));
            Assert.Contains(run.Lines, l => l.Contains("[CidadeViva]CAIO TRECHO 0->1;"));
            Assert.Contains(run.Lines, l => l.EndsWith("[CidadeViva]CAIO CHEGOU Vale Manso;pausa18s."));
        }

        [Fact]
        public void NessaOffersFourTopicsAndSaysGoodbye()
        {
            HostRun run = HostRun.Start(Scene, City("wait 20", "talk " + Nessa, "choose 4"));
            // The first line after the talk command is skipped. The next four must be the options,
            // in this order.
            Assert.Equal(new[] { "  1. Onde ficam os pontos da cidade?", "  2. Como passa o seu dia?", "  3. O que se comenta por aqui?", "  4. Até mais." },
                run.After("talk " + Nessa).Skip(1).Take(4));
            // Option 4 prints the farewell and then ends the dialogue.
            Assert.Equal(new[] { Nessa + ": Boa viagem, líder. Esta cidade espera sua volta.", "(dialogue ended)" }, run.After("choose 4").Take(2));
        }

        [Fact]
        public void DaliaLightsTheReturnLight()
        {
            HostRun run = HostRun.Start(Scene, City("wait 20", "talk " + Dalia, "choose 4"));
            // Dalia has five options, so the fifth sits at index 5. Her option 4 is the one that
            // lights the return light.
            Assert.Equal("  5. Até mais.", run.After("talk " + Dalia)[5]);
            Assert.Contains(run.After("choose 4"), l => l.EndsWith("[CidadeViva]LUZ DO RETORNO:pedido de Dalia;36partículas/3s,sem dano ou recompensa."));
        }

        [Fact]
        public void LandmarksStandInTheCity()
        {
            HostRun run = HostRun.Start(Scene, City("wait 5", "show Codex_Cidade_Viva_Marcos"));
            Assert.Contains(run.Lines, l => l.EndsWith("[CidadeViva]MARCOS PRONTOS:mercado/praça/entrada/sede;colisões locais,sem trocar piso."));
            string[] shown = run.After("show Codex_Cidade_Viva_Marcos");
            // The awning stands at (1740, 1789.7), 43 m west of the centre. This is the spot the
            // barrel blocks in the next test.
            Assert.Contains("  child CidadeViva_Toldo_Mercado at (1740.00, 255.00, 1789.70)", shown);
            Assert.Contains("  child CidadeViva_Praça_Memorial_Coluna at (1762.00, 256.15, 1826.70)", shown);
            Assert.Contains("  child CidadeViva_Entrada_Gelo_Poste at (1832.00, 257.00, 1830.70)", shown);
        }

        [Fact]
        public void AnOccupiedLotHoldsTheLandmarksBack()
        {
            // A 1-sized barrel is placed on the awning's spot before the player arrives.
            HostRun run = HostRun.Start(Scene, City(new[] { "object Barril 1740 256 1789.7 1 1 1" }, "wait 20"));
            // The waiting message repeats while the spot stays occupied; two or three repeats fit
            // in 20 s. No landmark set may be reported as ready.
            Assert.InRange(run.Count("[CidadeViva]MARCO aguardando espaço ocupado: Barril"), 2, 3);
            Assert.Equal(0, run.Count("MARCOS PRONTOS"));
        }

        [Fact]
        public void FindsAppearNearThePlayer()
        {
            // Ten seconds after arrival, the boots must be created and then rest on the main
            // floor.
            HostRun run = HostRun.Start(Scene, City("wait 10"));
            Assert.Contains(run.Lines, l => l.Contains("[CidadeViva]ACHADO CRIADO Crimson Plate Boots;item=3100092;"));
            Assert.Contains(run.Lines, l => l.Contains("[CidadeViva]ACHADO APOIADO codex.finds.v1.neve.boots;item=3100092;") && l.Contains(";piso=Piso_Principal_Colisor;"));
            // The Jade-Lich find must not appear in this run.
            Assert.Equal(0, run.Count("ACHADO CRIADO Jade-Lich"));
        }

        [Fact]
        public void TravelRemovesResidentsAndLandmarks()
        {
            // After travel, no character lines may follow the scene change, and the landmark root
            // must be gone.
            HostRun run = HostRun.Start(Scene, City("wait 20", "scene CierzoTutorial", "wait 1", "list", "show Codex_Cidade_Viva_Marcos"));
            Assert.DoesNotContain(run.After("scene CierzoTutorial"), l => l.StartsWith("character "));
            Assert.Equal("nothing named Codex_Cidade_Viva_Marcos", run.After("show Codex_Cidade_Viva_Marcos")[0]);
        }
    }
}
