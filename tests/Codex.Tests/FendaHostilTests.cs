/*
 * Drives the host in the Fenda citadel scene and checks its printed log. The tests cover the
 * twelve hostile templates, how creatures are placed on floor near the player, what a lot does
 * without a floor, the loot roll on death, cleanup when the scene changes, the square golem
 * keeping clear of the portal zone, and the colossus's regeneration. Most tests build on the same
 * village setup through Run and then add their own commands. Each HostRun.Start launches a
 * separate host process, so the tests share no state.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class FendaHostilTests
    {
        private const string Scene = "OCK_codexfendacitadel";
        /// <summary>
        /// The floor object Fenda_Chao, the player near the portal, then a 12-second wait so nearby
        /// lots can spawn. WithoutFloorTheLotWaits shows that lots stay empty without this floor.
        /// </summary>
        private static readonly string[] Village = { "object Fenda_Chao 933 254.5 1730 240 1 240", "player 933 256 1700", "wait 12" };

        /// <summary>
        /// Appends the test's own commands after the village setup, so those commands run with the
        /// floor present and the lots already given time to spawn.
        /// </summary>
        private static HostRun Run(params string[] then) { return HostRun.Start(Scene, Village.Concat(then).ToArray()); }

        [Fact]
        public void TwelveTemplatesAreRegistered()
        {
            // The order here decides which spawned line is which: index 0 is ruina_oeste, 1 is
            // praca, 2 is ruina_norte and 6 is campo_nordeste.
            string[] lots = { "ruina_oeste", "praca", "ruina_norte", "campo_sudeste", "campo_oeste", "campo_noroeste", "campo_nordeste", "campo_leste", "campo_oeste_distante", "campo_sudoeste", "campo_noroeste_distante", "campo_leste_distante" };
            // Spawns each template by its UID at x = i * 5, so the twelve creatures stand 5 m
            // apart from x=0 to x=55.
            HostRun run = HostRun.Start("OCK_codexfrozenmine", lots.Select((l, i) => "spawn codex.character.fenda.hostil." + l + " " + (i * 5) + " 0 300").ToArray());
            Assert.Contains(run.Lines, l => l.EndsWith("[FendaHostil:Inicio] v1.2.1;12 encontros na Fenda;spawn por proximidade135m."));
            string[] spawned = run.Lines.Where(l => l.StartsWith("spawned ")).ToArray();
            Assert.Equal(12, spawned.Length);
            // spawned[0] is ruina_oeste, and its 210 health matches the vida=210 that the next
            // test expects for that lot.
            Assert.Contains(" health=210.0 ", spawned[0]);
            Assert.StartsWith("spawned Guardiao da Fenda ", spawned[1]);
            Assert.StartsWith("spawned Cao das Brasas ", spawned[2]);
            // Index 6 is campo_nordeste, the same lot that the next test reports as Forest with
            // vida=600.
            Assert.Contains("spawned Colosso da Floresta ", spawned[6]);
            Assert.Contains(" health=600.0 faction=Golden", spawned[6]);
        }

        [Fact]
        public void EachNearbyLotGetsItsCreatureOnFreeGround()
        {
            // The player stands at z=1760 instead of 1700 and waits 30 s, which brings the
            // northern and north-eastern lots within spawn range.
            HostRun run = HostRun.Start(Scene, "object Fenda_Chao 933 254.5 1730 240 1 240", "player 933 256 1760", "wait 30", "list");
            // Each count must be exactly 1, so a lot that is checked again after it is ready must
            // not spawn a second creature.
            Assert.Equal(1, run.Count("[FendaHostil:ruina_oeste] PRONTO Ice pos=(895.00, 255.00, 1706.70) vida=210 "));
            Assert.Equal(1, run.Count("[FendaHostil:praca] PRONTO Stone pos=(938.00, 255.00, 1728.70) vida=200 "));
            Assert.Equal(1, run.Count("[FendaHostil:ruina_norte] PRONTO Fire pos=(914.00, 255.00, 1769.70) vida=180 "));
            Assert.Equal(1, run.Count("[FendaHostil:campo_nordeste] PRONTO Forest pos=(1018.00, 255.00, 1812.70) vida=600 "));
            // The praca creature appears in the scene as an object named FendaHostil_praca.
            Assert.Contains(run.After("list"), l => l.StartsWith("object FendaHostil_praca at "));
        }

        [Fact]
        public void WithoutFloorTheLotWaits()
        {
            // The Fenda_Chao floor is left out, so no lot has ground to stand on.
            HostRun run = HostRun.Start(Scene, "player 933 256 1700", "wait 8");
            Assert.Equal(1, run.Count("[FendaHostil:ruina_oeste] AGUARDANDO piso/lote livre,sem deslocar props."));
            Assert.Equal(0, run.Count(" PRONTO "));
        }

        [Fact]
        public void ARealDeathRollsTheLootOnce()
        {
            // Praca's creature has vida=200, so a 200-point hit is a real kill rather than a
            // forced removal.
            HostRun run = Run("hit Guardiao da Fenda 200", "wait 1");
            Assert.Equal(1, run.Count("[FendaHostil:praca] DROP SORTEIO:"));
            Assert.Equal(0, run.Count("DROP AVISO"));
            // Whatever the two 20 % rolls give, each rolled id is laid down once, from the stone row or the weapons.
            string plan = run.Lines.Single(l => l.Contains("DROP SORTEIO:")).Split("SORTEIO:")[1].Split(';')[0];
            string[] ids = plan.StartsWith("nenhum") ? new string[0] : plan.Split(',');
            Assert.All(ids, id => Assert.Contains(id, new[] { "3100140", "3100141", "3100142", "9000006", "9000007", "9000008", "9000011", "9000012" }));
            // The number of DROP OK lines must match the number of rolled ids, so no drop is
            // duplicated or lost.
            Assert.Equal(ids.Length, run.Count("[FendaHostil:praca] DROP OK:item="));
            Assert.All(ids, id => Assert.Equal(1, run.Count("DROP OK:item=" + id + ";")));
        }

        [Fact]
        public void LeavingTheVillageClearsTheCreatures()
        {
            // Changes to another scene and lists what is left there.
            HostRun run = Run("scene OCK_codexfrozenmine", "list");
            // No FendaHostil_ object and no character line may remain after the scene change.
            Assert.DoesNotContain(run.After("list"), l => l.Contains("FendaHostil_") || l.StartsWith("character "));
        }

        [Fact]
        public void TheSquareGolemSparesThePortalZoneAndPunchesOutsideIt()
        {
            // At (933,256,1700) the player is 3 m from the portal, within the golem's 40 m sight but safe.
            HostRun run = Run("show Player", "player 939 256 1727", "wait 2");
            // At the first spot the player's health is still full.
            Assert.Contains("health=100.0/100.0", run.After("show Player")[0]);
            // No combo line may appear before the player moves into the punch zone.
            Assert.Equal(0, run.Lines.TakeWhile(l => l != "> player 939 256 1727").Count(l => l.Contains("Combo #")));
            // After the move to (939,256,1727), exactly one right punch lands, for 16 physical and
            // 22 impact.
            Assert.Equal(1, run.Count("[FendaHostil:praca] RightPunch acertou Player:16 fisico/22 impacto,uma vez neste golpe."));
        }

        [Fact]
        public void TheColossusReportsHereAndHealsBackTo600()
        {
            // The player stands at (990,256,1760), which lets the campo_nordeste colossus spawn.
            // The colossus then takes 10 damage and is left alone for 15 s.
            HostRun run = HostRun.Start(Scene, "object Fenda_Chao 933 254.5 1730 240 1 240", "player 990 256 1760", "wait 20", "hit Colosso da Floresta 10", "wait 15", "show Colosso da Floresta");
            // The regeneration line is logged once and ends at vida=600, so the 10 lost points
            // come back in full.
            Assert.Equal(1, run.Count("[FendaHostil:Floresta] REGENERACAO:2vida,fora do combate e parado;vida=600"));
            Assert.Contains(" health=600.0/600.0", run.After("show Colosso da Floresta")[0]);
        }
    }
}
