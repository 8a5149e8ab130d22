/*
 * Runs the host through the sun-ruins scene with scripted commands and checks its printed log for
 * the Academias residents. It covers their spawn templates, where they stand, what the master
 * teaches, the directions the residents give, and their removal on a scene change. Most tests
 * share one lazily started run, Visit, and read slices of its output through Answer, which cuts
 * the log at each echoed "> command" line. Visit runs once for the class, so the order of its
 * commands decides which echo index each test must read.
 */
using System;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 017_CodexAcademias: the masters and informants of the four regions, here the sun ruins (OCK_codexgraytest).
    public class AcademiasTests
    {
        private const string Branna = "Branna, Mestra dos Colossos";

        // The player learns the troll form from Branna, asks her and then Tália for directions, and leaves the ruins.
        private static readonly Lazy<HostRun> Visit = new Lazy<HostRun>(() => HostRun.Start("OCK_codexgraytest",
            "wait 7", "player -12 0 12", "talk " + Branna, "choose 1", "choose 1", "choose 3", "player -12 0 2", "choose 2",
            "player -12 0 12", "choose 4", "talk Tália, Informante das Ruínas", "choose 2", "choose 6", "list",
            "scene CierzoTutorial", "wait 1", "list"));

        // What the host printed after the n-th (0-based) echo of the command, up to the next command.
        private static string[] Answer(HostRun run, string command, int n)
        {
            // These are the indexes of the command's echoes. If the command was echoed n times or
            // fewer, at[n] throws IndexOutOfRangeException instead of giving an empty answer.
            int[] at = Enumerable.Range(0, run.Lines.Length).Where(i => run.Lines[i] == "> " + command).ToArray();
            // For "choose 1" with n = 1, this takes the lines after the second echo, Branna's
            // "already" reply, up to the echo of "choose 3".
            return run.Lines.Skip(at[n] + 1).TakeWhile(l => !l.StartsWith("> ")).ToArray();
        }

        [Fact]
        public void ResidentTemplatesAreRegistered()
        {
            // This spawns the residents by template id in a scene other than the ruins.
            HostRun run = HostRun.Start("CierzoTutorial", "spawn codex.character.academias.branna 0 0 5", "spawn codex.character.academias.oren 0 0 8");
            Assert.Contains(run.Lines, l => l.StartsWith("spawned Branna, Mestra dos Colossos uid=codex.character.academias.branna") && l.EndsWith("health=500.0 faction=NONE"));
            Assert.Contains(run.Lines, l => l.StartsWith("spawned Oren, Informante das Engrenagens uid=codex.character.academias.oren") && l.EndsWith("health=500.0 faction=NONE"));
        }

        [Fact]
        public void ResidentsOfTheRuinsTakeTheirPlaces()
        {
            // This reads the log of the opening "wait 7", when the three residents report their
            // places; Tália's line ends with an empty skills list.
            string[] log = Answer(Visit.Value, "wait 7", 0);
            Assert.Contains(log, l => l.EndsWith("[Academias] NPC_READY key=branna;scene=OCK_codexgraytest;pos=(-12.00, 0.00, 14.00);skills=9107100,9107110"));
            Assert.Contains(log, l => l.EndsWith("[Academias] NPC_READY key=silas;scene=OCK_codexgraytest;pos=(12.00, 0.00, 14.00);skills=9107120,9107130"));
            Assert.Contains(log, l => l.EndsWith("[Academias] NPC_READY key=talia;scene=OCK_codexgraytest;pos=(5.00, 0.00, 6.00);skills="));
            Assert.Contains(log, l => l.EndsWith("[Academias] SCENE_READY OCK_codexgraytest;npc=3;two skills per trainer;no auto-learning"));
        }

        [Fact]
        public void MasterTeachesHerSkillOnceAndOnlyUpClose()
        {
            HostRun run = Visit.Value;
            string[] taught = Answer(run, "choose 1", 0);
            Assert.Contains(taught, l => l.EndsWith("[Academias] LEARNED teacher=branna;id=9107100;player=codex.local.player"));
            Assert.Contains(Branna + ": Você aprendeu Metamorfose: Troll. A habilidade está no seu livro. O treino não consumiu prata.", taught);
            // The second "choose 1" comes after the skill is learned, so Branna refuses instead of
            // teaching again.
            Assert.Equal(Branna + ": Você já domina Metamorfose: Troll.", Answer(run, "choose 1", 1).First());
            // The first "choose 2" follows the move to (-12, 0, 2), away from Branna, so she asks
            // the player to come closer.
            Assert.Equal(Branna + ": Aproxime-se e converse comigo novamente para começarmos o treino.", Answer(run, "choose 2", 0).First());
            Assert.Equal(1, run.Count("LEARNED"));
        }

        [Fact]
        public void MasterNamesTheMastersOfHerRegion()
        {
            string[] answer = Answer(Visit.Value, "choose 3", 0);
            Assert.StartsWith(Branna + ": Branna, Mestra dos Colossos: Branna fica no lado esquerdo da praça do poço", answer[0]);
            Assert.Contains("Silas, Mestre dos Caminhos: Silas fica do outro lado da praça do poço, em frente a Branna. Ensina Metamorfose: Lobo e Metamorfose: Corvo.", answer);
        }

        [Fact]
        public void InformantGivesDirectionsToOtherRegions()
        {
            HostRun run = Visit.Value;
            Assert.Equal(new[] { "  1. Onde estão os mestres daqui?", "  2. Mestres: Cidadela da Fenda.", "  3. Mestres: Vila dos Iglus.",
                "  4. Mestres: Distrito das Engrenagens.", "  5. Como chego às outras regiões?", "  6. Até mais." },
                run.After("talk Tália, Informante das Ruínas").Skip(1).Take(6));
            // The second "choose 2" is Tália's "Cidadela da Fenda" option, not Branna's.
            string[] citadel = Answer(run, "choose 2", 1);
            Assert.StartsWith("Tália, Informante das Ruínas: Iria, Mestra de Armas: Na Cidadela", citadel[0]);
            Assert.Contains(citadel, l => l.StartsWith("Elian, Vigia da Vontade:") && l.EndsWith("Ensina Uivo da Loucura e Pensamento Vivo."));
            Assert.Equal(new[] { "Tália, Informante das Ruínas: Que seu caminho seja seguro.", "(dialogue ended)" }, Answer(run, "choose 6", 0));
        }

        [Fact]
        public void ResidentsLeaveWithTheirScene()
        {
            HostRun run = Visit.Value;
            // The first list runs in the ruins and shows the three residents; the second runs
            // after the switch to CierzoTutorial.
            Assert.Equal(3, Answer(run, "list", 0).Count(l => l.StartsWith("character ")));
            Assert.DoesNotContain(Answer(run, "list", 1), l => l.StartsWith("character "));
        }

        [Fact]
        public void BlockedSpotMovesTheResidentAside()
        {
            // An object at Branna's spot makes her stand at x = -10.80 instead of -12, 1.2 units
            // aside.
            HostRun run = HostRun.Start("OCK_codexgraytest", "object Pedra -12 1 14 1 2 1", "wait 7");
            Assert.Contains(run.Lines, l => l.EndsWith("[Academias] NPC_READY key=branna;scene=OCK_codexgraytest;pos=(-10.80, 0.00, 14.00);skills=9107100,9107110"));
        }
    }
}
