/*
 * Drives the host through scripted CierzoTutorial runs and checks the printed lines for the
 * trainer Iria. The tests cover her template registration, where she appears near the player, her
 * dialogue menus, teaching a skill only once, and her removal on a scene change. Most tests share
 * one lazily started run, and its command order matters because Answer picks replies by counting
 * echoes of the same command. The other tests start their own runs to block her spot or keep the
 * player away.
 */
using System;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 016_CodexTreinadorHabilidades: Iria, who teaches the Codex skills by dialogue on the walls of CierzoTutorial.
    public class TreinadorHabilidadesTests
    {
        /// <summary>
        /// Floor object placed before the player in every CierzoTutorial run of this class that
        /// needs her to appear.
        /// </summary>
        private const string Floor = "object Piso_Muralha 1751 254.5 1816 20 1 20";

        // The player walks up to the walls, learns the spear from Iria twice, then leaves the scene.
        private static readonly Lazy<HostRun> Visit = new Lazy<HostRun>(() => HostRun.Start("CierzoTutorial",
            Floor, "player 1751 255 1808", "wait 4", "talk Iria, Mestra de Armas", "choose 1", "choose 5", "choose 2", "choose 1",
            "choose 1", "choose 5", "choose 3", "list", "scene CierzoNewTerrain", "wait 1", "list"));

        // What the host printed after the n-th (0-based) echo of the command, up to the next command.
        private static string[] Answer(HostRun run, string command, int n)
        {
            // Collects the index of every echoed line equal to "> " plus the command. In the
            // visit, "choose 1" is echoed three times: for the combat submenu, for teaching Lanca
            // da Tempestade, and for the repeated pick.
            int[] at = Enumerable.Range(0, run.Lines.Length).Where(i => run.Lines[i] == "> " + command).ToArray();
            // Skips past the n-th echo and stops at the next echo. An n beyond the echoes found
            // makes at[n] throw.
            return run.Lines.Skip(at[n] + 1).TakeWhile(l => !l.StartsWith("> ")).ToArray();
        }

        [Fact]
        public void TemplateIsRegisteredAtStart()
        {
            // Spawns her in CierzoNewTerrain, yet the template line still names CierzoTutorial, so
            // registration is checked apart from her own scene.
            HostRun run = HostRun.Start("CierzoNewTerrain", "spawn codex.character.cidade.treinador.habilidades 0 0 5");
            Assert.Contains(run.Lines, l => l.EndsWith("[Treinador] Iria em CierzoTutorial;8 habilidades por dialogo;sem aprendizagem automatica;sem custo."));
            Assert.Contains(run.Lines, l => l.StartsWith("spawned Iria, Mestra de Armas uid=codex.character.cidade.treinador.habilidades") && l.EndsWith("health=500.0 faction=NONE"));
        }

        [Fact]
        public void TrainerStandsOnTheFirstSpotWhenThePlayerComes()
        {
            HostRun run = Visit.Value;
            // The player stands at z 1808, and the first spot puts her at z 1818.70 on the same x
            // and height.
            Assert.Contains(run.Lines, l => l.EndsWith("[Treinador] NPC PRONTO uid=codex.character.cidade.treinador.habilidades;pos=(1751.00, 255.00, 1818.70);dialogo=8 habilidades"));
            // Exactly one ready line is expected, even though the run keeps talking and changes
            // scene afterwards.
            Assert.Equal(1, run.Count("NPC PRONTO"));
        }

        [Fact]
        public void MenuOffersCombatAndMagic()
        {
            // The greeting and the three numbered options must come first and in this order.
            string[] talk = Visit.Value.After("talk Iria, Mestra de Armas");
            Assert.Equal(new[] { "Iria, Mestra de Armas: Lider, posso ensinar os golpes e rituais que reunimos em nossas jornadas. Qual deles voce quer praticar?",
                "  1. Tecnicas de combate.", "  2. Rituais e magia.", "  3. Volto depois." }, talk.Take(4));
            // The first choose 1 opens the combat list. Choose 5 then goes back, so the following
            // choose 2 opens the magic list.
            Assert.Equal(new[] { "  1. Combo Rubro", "  2. Resvaldo Lunar", "  3. Salto da Tempestade", "  4. Marca do Carrasco", "  5. Voltar." },
                Answer(Visit.Value, "choose 1", 0));
            Assert.Equal(new[] { "  1. Lanca da Tempestade", "  2. Uivo da Loucura", "  3. Prisao de Gelo", "  4. Ritual das Cinzas", "  5. Voltar." },
                Answer(Visit.Value, "choose 2", 0));
        }

        [Fact]
        public void ChosenSkillIsTaughtOnceAndTheSubmenuReturns()
        {
            HostRun run = Visit.Value;
            // The second choose 1 is made inside the magic submenu, where option 1 is Lanca da
            // Tempestade.
            string[] taught = Answer(run, "choose 1", 1);
            Assert.Contains(taught, l => l.EndsWith("[Treinador] APRENDIDA uid=codex.local.player;id=9106950;nome=Lanca da Tempestade"));
            Assert.Contains("Iria, Mestra de Armas: Treinamento concluido: Lanca da Tempestade. A habilidade agora esta disponivel no seu livro.", taught);
            // The last line starting with option 1 shows the magic submenu is printed again after
            // teaching.
            Assert.Equal("  1. Lanca da Tempestade", taught.Last(l => l.StartsWith("  1.")));
            // The third choose 1 repeats the pick and gets a refusal instead of a second
            // APRENDIDA.
            Assert.Equal("Iria, Mestra de Armas: Voce ja domina Lanca da Tempestade.", Answer(run, "choose 1", 2).First());
        }

        [Fact]
        public void TrainerLeavesWithTheScene()
        {
            HostRun run = Visit.Value;
            // Choose 3 closes the dialogue, and the list that follows still shows her in the
            // tutorial scene.
            Assert.Contains(run.After("choose 3"), l => l.StartsWith("character Iria, Mestra de Armas"));
            // The list after the scene change has no Iria.
            Assert.DoesNotContain(run.After("scene CierzoNewTerrain"), l => l.StartsWith("character Iria"));
        }

        [Fact]
        public void BlockedSpotMovesHerToTheNextOne()
        {
            // A crate at the first spot's x and z (1751, 1818.7) blocks that spot.
            HostRun run = HostRun.Start("CierzoTutorial", Floor, "object Caixote 1751 256 1818.7 1 2 1", "player 1751 255 1808", "wait 4");
            // The next spot is 3 less on x and 2 less on z, giving 1748.00 and 1816.70.
            Assert.Contains(run.Lines, l => l.Contains("[Treinador] NPC PRONTO") && l.Contains("pos=(1748.00, 255.00, 1816.70)"));
        }

        [Fact]
        public void NobodySpawnsWhileThePlayerIsFarOrBelow()
        {
            // The player is placed first at height 230, below the floor's 254.5, and then at x
            // 1500, z 1600, away from the walls, with four waits at each position.
            HostRun run = HostRun.Start("CierzoTutorial", Floor, "player 1751 230 1808", "wait 4", "player 1500 255 1600", "wait 4", "list");
            Assert.Equal(0, run.Count("NPC PRONTO"));
            // The final list confirms that no Iria character exists.
            Assert.DoesNotContain(run.After("list"), l => l.StartsWith("character Iria"));
        }
    }
}
