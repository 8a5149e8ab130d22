/*
 * Tests the furnace boss in the arena scene. It checks that the model and its receiver register at
 * start, and that the boss rises at the floor's centre or waits while the floor is missing. It
 * also checks the damage the boss deals at range and up close, rage and death from hits, and
 * diagnostics turned on through a config file written into a copied build. The last checks cover
 * hiding when the player is far, the F9 rebuild and teardown on a scene change.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class ChefeFornalhaTests
    {
        private const string Arena = "OCK_codexfendacitadel";
        /// <summary>
        /// The top of this floor is at 255, which gives the y of the centre (-17.00, 255.00,
        /// 1874.70) expected in the PRONTO line.
        /// </summary>
        private const string Floor = "object CampoMecanico_Arena_Piso -17 254.5 1874.7 84 1 84";
        /// <summary>
        /// z 1845 is 29.7 short of the arena centre at z 1874.7.
        /// </summary>
        private const string Near = "player -17 255 1845";

        // The arena's turrets (024) shoot too: they are built first, away from the arena circle, then destroyed.
        private static readonly string[] QuietArena =
        {
            Floor, "player -17 256 1930", "wait 60",
            "hit Sentinela Runica de Treino - oeste 1", "hit Sentinela Runica de Treino - leste 1", "hit Esmeralda - oeste 32", "hit Esmeralda - leste 32",
            "hit Brasa - oeste 45", "hit Brasa - leste 45", "hit Aurora - oeste 60", "hit Aurora - leste 60",
        };

        [Fact]
        public void ModelLoadsAndTheReceiverRegistersAtStart()
        {
            HostRun run = HostRun.Start(Arena);
            Assert.Contains(run.Lines, l => l.Contains("[Fornalha] 1.1.2;") && l.Contains("3ossos/3vertices/1triangulos/6clips"));
            Assert.Contains(run.Lines, l => l.EndsWith("[Fornalha] Receptor nativo registrado;1500HP;sem loot;TAB nativo;F9 reset."));
            // A failed asset load would print this text, so zero matches means the model loaded
            // fully.
            Assert.Equal(0, run.Count("FALHA de asset"));
        }

        [Fact]
        public void TheBossRisesAtTheArenaCentre()
        {
            // The wait gives the boss time to be built before the list is taken.
            HostRun run = HostRun.Start(Arena, Floor, Near, "wait 4", "list");
            Assert.Contains(run.Lines, l => l.Contains("[Fornalha] PRONTO:") && l.Contains("centro=(-17.00, 255.00, 1874.70)"));
            Assert.Contains(run.After("list"), l => l.StartsWith("object Codex_Chefe_Fornalha_BeetleGolem "));
        }

        [Fact]
        public void WithoutTheFloorTheBossWaits()
        {
            // No floor command is given, so the centre cannot be found and the boss must keep
            // waiting.
            HostRun run = HostRun.Start(Arena, Near, "wait 4");
            Assert.Contains(run.Lines, l => l.EndsWith("[Fornalha] Aguardando centro da arena: Piso da arena ausente"));
            Assert.Equal(0, run.Count("[Fornalha] PRONTO:"));
        }

        [Fact]
        public void AFireballThenTwoBlowsHitThePlayer()
        {
            // The first position is 22.7 m from the centre, in fireball range. The second is 3.7 m
            // away, within melee range. This gives 100 − 26 = 74, then 74 − 22 − 26 = 26.
            HostRun run = HostRun.Start(Arena, QuietArena.Concat(new[] { "player -17 255 1852", "wait 3", "show Player", "player -17 255 1871", "wait 2", "show Player" }).ToArray());
            // Cuts each Player line from "health=" and keeps the text up to the next space.
            string[] health = run.Lines.Where(l => l.StartsWith("Player uid=")).Select(l => l.Substring(l.IndexOf("health=")).Split(' ')[0]).ToArray();
            // 26 Fire from the fireball at range, then a Right (22) and a Left (26) blow up close.
            Assert.Equal(new[] { "health=74.0/100.0", "health=26.0/100.0" }, health);
        }

        [Fact]
        public void RageThenDeath()
        {
            // 1500 − 800 leaves 700, which triggers rage. The next 700 kills the boss, and
            // Assert.Single requires exactly one defeat line.
            HostRun run = HostRun.Start(Arena, Floor, Near, "wait 4", "hit Colosso da Fornalha 800", "hit Colosso da Fornalha 700");
            Assert.Contains("health=700.0/1500.0", run.After("hit Colosso da Fornalha 800").First(l => l.StartsWith("hit ")));
            Assert.Single(run.Lines, l => l.Contains("[Fornalha] DERROTADO uid="));
        }

        [Fact]
        public void DetailedDiagnosticsTellStatesBlowsAndRage()
        {
            // The alter step writes a fresh config file into the copy. The directory is created
            // first so the write does not fail if the config folder is missing.
            string output = AlteredHost.Start("config/codex.outward.chefe.fornalha.cfg",
                f => { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, "[Diagnostico]\nDetalhado = True\n"); },
                Arena, Floor, Near, "wait 4", "player -17 255 1871", "wait 2", "hit Colosso da Fornalha 800");
            Assert.Contains("[Fornalha] ESTADO=", output);
            Assert.Contains("[Fornalha] PREPARO:", output);
            Assert.Contains("[Fornalha] FURIA=True;vida=700", output);
        }

        [Fact]
        public void AComboEndsInAFireSlamAroundTheBoss()
        {
            // Potions keep the player standing through the combos until the slam comes round.
            var fight = QuietArena.Concat(Enumerable.Repeat("learn 4300010", 6)).Concat(new[] { "player -17 255 1871" })
                .Concat(Enumerable.Repeat(new[] { "wait 2.5", "use 4300010" }, 6).SelectMany(x => x)).ToArray();
            // Six potions are learned, then six rounds of a 2.5 s wait and a potion use keep the
            // player 3.7 m from the centre for 15 s.
            string output = AlteredHost.Start("config/codex.outward.chefe.fornalha.cfg",
                f => { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, "[Diagnostico]\nDetalhado = True\n"); }, Arena, fight);
            Assert.Contains("[Fornalha] PREPARO:Slam;", output);
            // The slam line must name the player as hit, with fire and impact damage.
            Assert.Contains("[Fornalha] ABALO:30fogo/50impacto,nao bloqueavel,Player", output);
        }

        [Fact]
        public void TheBossIsHiddenWithNoPlayerNear()
        {
            // At z 2100 the player is 225.3 m from the arena centre.
            HostRun run = HostRun.Start(Arena, Floor, Near, "wait 4", "show Codex_Chefe_Fornalha_BeetleGolem", "player -17 255 2100", "wait 1", "show Codex_Chefe_Fornalha_BeetleGolem");
            // "  MeshRenderer " is 15 characters long, so Substring(15) leaves just the enabled
            // flag of each show.
            Assert.Equal(new[] { "enabled=True", "enabled=False" }, run.Lines.Where(l => l.StartsWith("  MeshRenderer ")).Select(l => l.Substring(15)));
        }

        [Fact]
        public void F9RebuildsOnlyTheBoss()
        {
            // After F9 the boss must be rebuilt and reach PRONTO again, while the rest of the
            // scene is left as it was.
            HostRun run = HostRun.Start(Arena, Floor, Near, "wait 4", "key F9", "wait 3");
            string[] after = run.After("key F9");
            Assert.Contains(after, l => l.EndsWith("[Fornalha] F9:recriando somente chefe."));
            Assert.Contains(after, l => l.Contains("[Fornalha] PRONTO:"));
        }

        [Fact]
        public void LeavingTheSceneTearsTheBossDown()
        {
            // Neither the character nor its model object may remain after the scene change.
            HostRun run = HostRun.Start(Arena, Floor, Near, "wait 4", "scene CierzoNewTerrain", "wait 1", "list");
            Assert.DoesNotContain(run.After("list"), l => l.Contains("Colosso da Fornalha") || l.Contains("Codex_Chefe_Fornalha_BeetleGolem"));
        }
    }
}
