/*
 * Checks the Prismatic Valley west of the citadel. One test spawns the ten guardian templates
 * directly in CierzoNewTerrain. Most others read the shared Valley run: it lays the 64 floor
 * sectors, sends the player to several points in the valley, switches night and day near a road
 * light, then changes region. Answer cuts out what the host printed after a given echo of a
 * command, so repeated commands like "show Luz_Estrada" can be read separately. The last test
 * starts the citadel with no sectors and checks that the valley keeps waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 015_CodexLoboGelo: the Prismatic Valley west of the Fenda citadel, its roads and its ten guardians.
    public class LoboGeloTests
    {
        // The 64 floor sectors of the citadel's west field, 125 m squares at height 255 (what 011's city lays out).
        private static IEnumerable<string> Sectors()
        {
            // For c=0, r=0 the sector is at (1470.5, 254.5, 1609.2). For c=15, r=3 it is at
            // (-404.5, 254.5, 1984.2), so the 16 columns run toward negative x. Invariant
            // formatting keeps "." as the decimal mark in every culture.
            for (int c = 0; c < 16; c++)
                for (int r = 0; r < 4; r++)
                    yield return FormattableString.Invariant($"object Campo_Oeste_Setor_{c}_{r} {1470.5 - 125 * c} 254.5 {1609.2 + 125 * r} 125 1 125");
        }

        // The player goes straight to the valley, away from the Fenda (whose plug-in would load the model bundles first),
        // fells a quartz sentinel, walks the valley's north half, stands by the first road post through a night and a day,
        // meets a tide wolf, then leaves for another region.
        private static readonly Lazy<HostRun> Valley = new Lazy<HostRun>(() => HostRun.Start("OCK_codexfendacitadel", Sectors().Concat(new[] {
            "player -297 256 1706.7", "wait 24", "hit Sentinela de Quartzo 360", "player -247 256 1886.7", "wait 16",
            "show Codex_Vale_Prismatico_Root", "player 1519 256 1850", "night", "wait 5", "show Luz_Estrada", "day", "wait 5", "show Luz_Estrada",
            "player -242 256 1944", "wait 6", "scene OCK_codexfrostoutskirts", "wait 1", "list" }).ToArray()));

        // What the host printed after the n-th (0-based) echo of the command, up to the next command.
        private static string[] Answer(HostRun run, string command, int n = 0)
        {
            // Collects the index of every exact "> command" echo. at[n] throws if the command was
            // echoed fewer than n+1 times.
            int[] at = Enumerable.Range(0, run.Lines.Length).Where(i => run.Lines[i] == "> " + command).ToArray();
            // Reading stops at the next echo, so only this command's output is returned.
            return run.Lines.Skip(at[n] + 1).TakeWhile(l => !l.StartsWith("> ")).ToArray();
        }

        [Fact]
        public void GuardianTemplatesAreRegistered()
        {
            string[] ids = { "quartzo_sul", "quartzo_oeste", "quartzo_norte", "brasa_sul", "brasa_leste", "brasa_ruinas", "mare_norte", "mare_cristal", "mare_leste", "regente" };
            // Guardians are spawned 3 m apart along x at z 5; the tenth, the regent, is at (27, 0,
            // 5).
            HostRun run = HostRun.Start("CierzoNewTerrain", ids.Select((id, i) => "spawn codex.character.vale.prismatico.v1." + id + " " + (3 * i) + " 0 5").ToArray());
            Assert.Contains(run.Lines, l => l.EndsWith("[ValePrisma:Inicio] 1.0.0;320x420m;9 guardioes/3variantes+Regente1400HP;estradas5ramos;cenario independente,pisos existentes preservados."));
            // All ten guardians must belong to the CorruptionSpirit faction.
            Assert.Equal(10, run.Count(" faction=CorruptionSpirit"));
            Assert.Contains(run.Lines, l => l.StartsWith("spawned Sentinela de Quartzo uid=codex.character.vale.prismatico.v1.quartzo_sul") && l.EndsWith("health=360.0 faction=CorruptionSpirit"));
            Assert.Contains(run.Lines, l => l.StartsWith("spawned Regente do Prisma uid=codex.character.vale.prismatico.v1.regente") && l.EndsWith("health=1400.0 faction=CorruptionSpirit"));
        }

        [Fact]
        public void ValleyTerrainIsBuiltOnTheCityFloor()
        {
            Assert.Contains(Valley.Value.Lines, l => l.Contains("[ValePrisma:Cenario] PRONTO;32 lotes organicos/"));
            string[] root = Answer(Valley.Value, "show Codex_Vale_Prismatico_Root");
            // The root object must hold eight visual surface children.
            Assert.Equal(8, root.Count(l => l.StartsWith("  child Vale_Superficie_Visual_")));
        }

        [Fact]
        public void RoadsAndLanternPostsLineTheWay()
        {
            string[] root = Answer(Valley.Value, "show Codex_Vale_Prismatico_Root");
            Assert.Contains(root, l => l.StartsWith("  child Estrada_Lote_"));
            Assert.True(root.Count(l => l.StartsWith("  child Estrada_Poste_")) > 10);
        }

        [Fact]
        public void NatureAndArenaPropsStand()
        {
            string[] root = Answer(Valley.Value, "show Codex_Vale_Prismatico_Root");
            Assert.Contains(root, l => l.StartsWith("  child Vale_gnarled_tree_") || l.StartsWith("  child Vale_boulder_"));
            Assert.Contains(root, l => l.StartsWith("  child Vale_Cristal_"));
            Assert.Contains(root, l => l.StartsWith("  child Vale_Poeira_Prismatica"));
        }

        [Fact]
        public void RoadLightsFollowTheNight()
        {
            // The first show follows "night" and must find the light on at intensity 3.6. The
            // second follows "day" and must find it off.
            Assert.Contains(Answer(Valley.Value, "show Luz_Estrada", 0), l => l.Contains("intensity=3.6") && l.EndsWith("enabled=True"));
            Assert.Contains(Answer(Valley.Value, "show Luz_Estrada", 1), l => l.StartsWith("  Light ") && l.EndsWith("enabled=False"));
        }

        [Fact]
        public void QuartzSentinelsRiseOnTheValesRouteAndFall()
        {
            Assert.Contains(Valley.Value.Lines, l => l.EndsWith("[ValePrisma:quartzo_sul] PRONTO Sentinela de Quartzo;vida=360;pos=(-357.00, 255.00, 1661.70);TAB nativo;contato bloqueavel;sem drops."));
            // Three quartz sentinels are built, each with 360 health.
            Assert.Equal(3, Valley.Value.Lines.Count(l => l.Contains("PRONTO Sentinela de Quartzo;vida=360")));
            // A 360 hit kills a 360-health sentinel. Last is used because the hit result is the
            // final line of that command's output.
            Assert.Equal("hit Sentinela de Quartzo: 360 Physical dealt, 360 taken; health=0.0/360.0 (dead)", Answer(Valley.Value, "hit Sentinela de Quartzo 360").Last());
            Assert.Contains(Valley.Value.Lines, l => l.EndsWith("[ValePrisma:Quartzo] MIRA NATIVA criada: LockingPoint/OwnerChar,camada=9,mask=512; deteccao/perseguicao40m,dano16 mantido."));
        }

        [Fact]
        public void EmberHoundsRise()
        {
            Assert.Equal(3, Valley.Value.Lines.Count(l => l.Contains("PRONTO Sabueso das Brasas;vida=260")));
        }

        [Fact]
        public void TideWolvesRiseAndBite()
        {
            Assert.Equal(3, Valley.Value.Lines.Count(l => l.Contains("PRONTO Lobo da Mare Mineral;vida=300")));
            // Only the wait 6 after the player moves to (-242, 256, 1944) must contain the bite
            // line: 45 physical damage and 38 impact, one hit.
            Assert.Contains(Answer(Valley.Value, "wait 6"), l => l.EndsWith("[ValePrisma:Mare] MORDIDA:45fisico/38impacto em Player,um acerto."));
        }

        [Fact]
        public void PrismRegentRises()
        {
            Assert.Contains(Valley.Value.Lines, l => l.EndsWith("[ValePrisma:regente] PRONTO Regente do Prisma;vida=1400;pos=(-267.00, 255.00, 1796.70);TAB nativo;contato bloqueavel;sem drops."));
        }

        [Fact]
        public void LeavingTheRegionClearsTheValley()
        {
            string[] list = Answer(Valley.Value, "list");
            // The first line of the list output names the new scene and the player's position.
            Assert.Equal("scene OCK_codexfrostoutskirts; player at (-242.00, 256.00, 1944.00)", list[0]);
            // No valley object, valley root or character may survive the region change.
            Assert.DoesNotContain(list, l => l.Contains("ValePrisma_") || l.Contains("Codex_Vale_Prismatico_Root") || l.StartsWith("character "));
        }

        [Fact]
        public void WithoutTheCityFloorTheValleyWaits()
        {
            HostRun run = HostRun.Start("OCK_codexfendacitadel", "wait 21");
            // Over 21 s without sectors, the waiting line is logged at least three times, and no
            // scenery line is ever logged.
            Assert.True(run.Count("[ValePrisma:Piso] Aguardando cidade completa/64setores;nao cria piso substituto.") >= 3);
            Assert.Equal(0, run.Count("[ValePrisma:Cenario]"));
        }
    }
}
