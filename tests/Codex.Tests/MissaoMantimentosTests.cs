/*
 * Plays the delivery missions in the citadel scene, each time inside a fresh copy of the build
 * output whose save folder starts empty. Citadel lays down the complex, the two fields and the
 * five NPCs before any test command. The tests check the dialogue options, the results and stages
 * in the log lines, and the inventory the player ends up holding. The last fact runs two hosts
 * against the same copy, so the second reads the progress the first saved.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class MissaoMantimentosTests
    {
        private const string Scene = "OCK_codexfendacitadel";

        // 011's prebuilt complex with the village field and the field outside the arena; the five NPCs of the deliveries.
        private static readonly string[] Citadel =
        {
            "object Codex_Complexo_Negro_Teste 1783 255 1796.7",
            "object Campo_Oeste_Setor_1_2 1345.5 254.5 1859.2 125 1 125 parent=Codex_Complexo_Negro_Teste",
            "object Campo_Oeste_Setor_12_2 -29.5 254.5 1859.2 125 1 125 parent=Codex_Complexo_Negro_Teste",
            "spawn codex.character.aldeia.alma 1783 256 1796.7", "spawn codex.character.aldeia.tomas 1783 256 1796.7",
            "spawn codex.character.aldeia.brena 1783 256 1796.7", "spawn codex.character.arena.kael.sol 1783 256 1796.7",
            "spawn codex.character.arena.nara.medica 1783 256 1796.7", "player 1333 256 1841.7", "wait 10",
        };

        // A fresh copy of the build output: a game of its own, whose save folder the runs started in it share.
        private static T InFreshGame<T>(Func<string, T> runs)
        {
            // A GUID in the folder name keeps the save data of concurrent tests apart.
            string dir = Path.Combine(Path.GetTempPath(), "codex-game-" + Guid.NewGuid().ToString("N"));
            try
            {
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
                {
                    // Skips anything under _SAVEDATA, so a game starts from no saved progress.
                    if (Path.GetRelativePath(AppContext.BaseDirectory, file).StartsWith("_SAVEDATA")) continue;
                    string target = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                // Every run started inside the callback shares this folder until the finally block
                // deletes it.
                return runs(dir);
            }
            finally { Directory.Delete(dir, true); }
        }

        private static HostRun Play(params string[] then)
        {
            return InFreshGame(dir => HostRun.StartIn(dir, Scene, Citadel.Concat(then).ToArray()));
        }

        private static string Inventory(HostRun run, string command)
        {
            // After also returns lines from later commands, so this finds the inventory of the
            // first "show Player" following the command. Inventory(run, "talk Tomas") therefore
            // reads the second show in the ration test.
            return run.After(command).First(l => l.StartsWith("  inventory: "));
        }

        [Fact]
        public void VillageLoreReplacesTomasLines()
        {
            HostRun run = Play("talk Tomas");
            Assert.Contains(run.Lines, l => l.EndsWith("[EntregasArena] HISTORIA PRONTA npc=codex.character.aldeia.tomas;somente falas/rotulos;conexoes preservadas."));
            // Options 4 and 5 are the two missions Tomas offers. Later tests choose them by these
            // numbers.
            Assert.Equal(new[] { "Tomas: Bem-vindo. Entre um telhado e outro, tambem conserto os suportes dos nossos postes.",
                "  1. Quem mantem as luzes funcionando?", "  2. Por que ajudar a arena?", "  3. Até mais.",
                "  4. Missao: Mantimentos para Tomas", "  5. Missao: Uma centelha para o sol" }, run.After("talk Tomas").Take(6));
        }

        [Fact]
        public void ArenaRecipientsStandOutsideTheArena()
        {
            HostRun run = Play("talk Kael");
            // Kael was spawned at the complex but is reported at x -33 on Campo_Oeste_Setor_12_2,
            // the tile placed at x -29.5.
            Assert.Contains(run.Lines, l => l.EndsWith("[EntregasArena] NPC PRONTO uid=codex.character.arena.kael.sol;world=(-33.00, 255.12, 1814.70);piso=Campo_Oeste_Setor_12_2;foraR40combate"));
            Assert.Contains(run.Lines, l => l.EndsWith("[EntregasArena] NPC PRONTO uid=codex.character.arena.nara.medica;world=(-1.00, 255.12, 1814.70);piso=Campo_Oeste_Setor_12_2;foraR40combate"));
            // Skip(1) drops Kael's greeting so that only the numbered options are compared.
            Assert.Equal(new[] { "  1. O que e aquele sol?", "  2. Quem e o Colosso da Fornalha?", "  3. Ate mais.", "  4. Missao: Uma centelha para o sol" },
                run.After("talk Kael").Skip(1).Take(4));
        }

        [Fact]
        public void AlmasRationEarnsTwentySilverFromTomas()
        {
            HostRun run = Play("talk Alma", "choose 4", "choose 1", "wait 1", "show Player", "talk Tomas", "choose 4", "choose 1", "wait 1", "show Player");
            Assert.Contains(run.Lines, l => l.EndsWith("[Mantimentos] DIALOGO PRONTO npc=codex.character.aldeia.alma;mission=mantimentos_tomas_v1;opcao extra."));
            Assert.Contains(run.After("talk Alma"), l => l.EndsWith("npc=Alma;result=Accepted;stage=Accepted"));
            // Accepting Alma's errand puts one ration in the inventory, with no silver yet.
            Assert.Equal("  inventory: 4100550 Travel Ration x1; silver=0", Inventory(run, "talk Alma"));
            Assert.Contains(run.After("talk Tomas"), l => l.EndsWith("npc=Tomas;result=Completed;stage=Completed"));
            // Handing the ration to Tomas empties the inventory and pays 20 silver.
            Assert.Equal("  inventory: none; silver=20", Inventory(run, "talk Tomas"));
        }

        [Fact]
        public void TomasManaStoneEarnsKaelsArmour()
        {
            HostRun run = Play("talk Tomas", "choose 5", "choose 1", "wait 1", "show Player", "talk Kael", "choose 4", "choose 1", "wait 1", "show Player");
            Assert.Equal("  inventory: 6400130 Mana Stone x1; silver=0", Inventory(run, "talk Tomas"));
            Assert.Contains(run.After("talk Kael"), l => l.EndsWith("mission=centelha_sol_v1;npc=Kael, Artifice do Sol;result=Completed;stage=Completed"));
            // Handing Kael the mana stone leaves the armour as the only item.
            Assert.Equal("  inventory: 3100200 Armadura Kintsugi Branca (Legacy) x1; silver=0", Inventory(run, "talk Kael"));
        }

        [Fact]
        public void BrenasBandageEarnsNarasArmour()
        {
            HostRun run = Play("talk Brena", "choose 4", "choose 1", "wait 1", "show Player", "talk Nara", "choose 4", "choose 1", "wait 1", "show Player");
            Assert.Equal("  inventory: 4400010 Bandages x1; silver=0", Inventory(run, "talk Brena"));
            Assert.Contains(run.After("talk Nara"), l => l.EndsWith("mission=socorro_arena_v1;npc=Nara, Medica da Arena;result=Completed;stage=Completed"));
            Assert.Equal("  inventory: 3100190 Armadura Mestre Kazite (Legacy) x1; silver=0", Inventory(run, "talk Nara"));
        }

        [Fact]
        public void TomasSendsAnUnacceptedPlayerToAlma()
        {
            HostRun run = Play("talk Tomas", "choose 4", "choose 1");
            // Tomas refuses until Alma's errand has been accepted, and the stage stays NotStarted.
            Assert.Contains(run.After("choose 1"), l => l.EndsWith("npc=Tomas;result=NotAccepted;stage=NotStarted"));
            Assert.Contains("Tomas: Fale com Alma primeiro e aceite a entrega dos mantimentos.", run.After("choose 1"));
        }

        [Fact]
        public void ProgressIsSavedAndReadAtTheNextStart()
        {
            // The array initializer starts the two runs in order, both in the same folder, so the
            // second starts after the first has saved its Completed stage.
            HostRun[] runs = InFreshGame(dir => new[]
            {
                HostRun.StartIn(dir, Scene, Citadel.Concat(new[] { "talk Alma", "choose 4", "choose 1", "wait 1", "talk Tomas", "choose 4", "choose 1", "wait 1" }).ToArray()),
                HostRun.StartIn(dir, Scene, Citadel.Concat(new[] { "talk Tomas", "choose 4" }).ToArray()),
            });
            // The first run starts from the empty save, with no stage and no extras.
            Assert.Contains(runs[0].Lines, l => l.EndsWith("[Mantimentos] READY uid=codex.local.player;stage=NotStarted;extras=0"));
            Assert.Contains(runs[1].Lines, l => l.EndsWith("[Mantimentos] LOAD uid=codex.local.player;stage=Completed"));
            Assert.StartsWith("Tomas: ", runs[1].After("choose 4")[0]);
            // On the second start, option 4 gets a reply from Tomas but no mission result.
            Assert.DoesNotContain(runs[1].After("choose 4"), l => l.Contains("result="));
        }
    }
}
