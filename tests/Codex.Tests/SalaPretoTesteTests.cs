/*
 * Checks the residents of the citadel in OCK_codexfendacitadel. The prebuilt complex is found
 * once, and only in the citadel. Three glacial residents are placed and speak a one-choice line,
 * while village residents stand on the west field with a looping three-choice talk. Placed visuals
 * are lifted, and absent glacial residents are reported on a timer. With builds every run the same
 * way: scenery objects, then one spawn per given uid at the complex's root, the player on the
 * field, and finally the test's own commands.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class SalaPretoTesteTests
    {
        private const string Scene = "OCK_codexfendacitadel";

        // The scene content the citadel's residents are bound to: the prebuilt root and a west-field sector under it.
        private static readonly string[] Citadel =
        {
            "object Codex_Complexo_Negro_Teste 1783 255 1796.7",
            "object Campo_Oeste_Setor_1_2 1345.5 254.5 1859.2 125 1 125 parent=Codex_Complexo_Negro_Teste",
        };

        private static string[] With(string[] spawns, params string[] then)
        {
            // Every spawn lands at the root (1783, 256, 1796.7); the expected positions of Lyra
            // and Tomas differ from it, so the tests see the mod moving them.
            return Citadel.Concat(spawns.Select(uid => "spawn " + uid + " 1783 256 1796.7")).Concat(new[] { "player 1333 256 1841.7" }).Concat(then).ToArray();
        }

        /// <summary>
        /// Glacial[0] is Lyra and Village[1] is Tomas, as the later tests rely on.
        /// </summary>
        private static readonly string[] Glacial = { "codex.character.cidadela.lyra", "codex.character.cidadela.oren", "codex.character.cidadela.mira" };
        private static readonly string[] Village = { "codex.character.aldeia.alma", "codex.character.aldeia.tomas", "codex.character.aldeia.brena" };

        [Fact]
        public void FindsThePrebuiltComplexInTheCitadelOnly()
        {
            // The run switches to CierzoTutorial afterwards, yet the scenery message counts once,
            // so leaving the citadel does not bind again.
            HostRun run = HostRun.Start(Scene, With(new string[0], "wait 3", "scene CierzoTutorial", "wait 3"));
            Assert.Contains(run.Lines, l => l.EndsWith("[Cidadela] v1.53.0: moradores da regiao independente; sem construtor/portal do tutorial."));
            Assert.Equal(1, run.Count("[Cidadela] Cenografia pronta pelo OCK; vinculando apenas os oito moradores nativos."));
        }

        [Fact]
        public void GlacialResidentsArePlacedAndSayTheirLine()
        {
            HostRun run = HostRun.Start(Scene, With(Glacial, "wait 3", "show Lyra do Gelo", "talk Lyra", "choose 1"));
            // Three spawned glacial uids give three placement messages.
            Assert.Equal(3, run.Count("[SalaPreta] Habitante glacial posicionado: "));
            Assert.StartsWith("Lyra do Gelo uid=codex.character.cidadela.lyra at (1891.00, 255.42, 1850.70)", run.After("show Lyra do Gelo")[0]);
            Assert.Equal(new[] { "Lyra do Gelo: O gelo nao pune a fraqueza. Ele apenas revela o que ja estava quebrado.", "  1. Vou me lembrar disso." },
                run.After("talk Lyra").Take(2));
            Assert.Equal(new[] { "Lyra do Gelo: Que o frio mantenha seus sentidos despertos.", "(dialogue ended)" }, run.After("choose 1").Take(2));
        }

        [Fact]
        public void VillageResidentsStandOnTheFieldWithAThreeChoiceTalk()
        {
            // choose 4 is out of range on the three-choice menu and is refused without ending the
            // talk, so choose 1 still gets an answer.
            HostRun run = HostRun.Start(Scene, With(Village, "wait 5", "talk Tomas", "choose 4", "choose 1", "choose 3"));
            Assert.Contains(run.Lines, l => l.EndsWith("[Aldeia] Morador com dialogo e apoio real pronto: Tomas em (1341.0, 255.1, 1841.7)"));
            string[] menu = { "  1. Que trabalho voce faz?", "  2. De onde vem a madeira?", "  3. Até mais." };
            Assert.Equal(new[] { "Tomas: Cuidado com as tabuas soltas; ainda estou terminando aquele telhado." }.Concat(menu), run.After("talk Tomas").Take(4));
            Assert.Equal("no choice 4", run.After("choose 4")[0]);
            // The first answers loop back to the menu; the farewell ends the talk.
            Assert.Equal(new[] { "Tomas: Sou o carpinteiro. Casas, cercas e carrocas passam todas pelas minhas maos." }.Concat(menu), run.After("choose 1").Take(4));
            Assert.Equal(new[] { "Tomas: Que seu caminho seja tranquilo.", "(dialogue ended)" }, run.After("choose 3").Take(2));
        }

        [Fact]
        public void PlacedResidentsAreLiftedAndHiddenBelowThePocket()
        {
            // Tomas is shown while the player stands at y 200, and Lyra after the player is back
            // at 256; the first is expected hidden and the second visible.
            HostRun run = HostRun.Start(Scene, With(new[] { Glacial[0], Village[1] }, "wait 5", "player 1333 200 1841.7", "wait 1", "show Tomas",
                "player 1333 256 1841.7", "wait 1", "show Lyra do Gelo"));
            // One lift line per placed resident, with two different offsets, 0.16 m and 0.08 m.
            Assert.Equal(1, run.Count("[SalaPreta] Visual do NPC elevado em 0.16 m."));
            Assert.Equal(1, run.Count("[SalaPreta] Visual do NPC elevado em 0.08 m."));
            Assert.EndsWith("visible=False", run.After("show Tomas")[0]);
            Assert.EndsWith("visible=True", run.After("show Lyra do Gelo")[0]);
        }

        [Fact]
        public void AMissingGlacialResidentIsReportedEvery45Seconds()
        {
            // Only two of the three glacial uids are spawned; over 100 s the not-yet-born message
            // appears twice, matching a 45 s period (45 and 90).
            HostRun run = HostRun.Start(Scene, With(new[] { Glacial[0], Glacial[1] }, "wait 100"));
            Assert.Equal(2, run.Count("[SalaPreta] Habitante glacial posicionado: "));
            Assert.Equal(2, run.Count("[SalaPreta] Habitantes glaciais ainda nao nasceram; mantendo a rotina de acabamento ativa."));
        }
    }
}
