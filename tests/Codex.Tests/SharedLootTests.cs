/*
 * Checks the ghouls of the frozen mine and the frost outskirts through the host's printed lines.
 * The checks cover three templates with 260 health, the mine ghoul's spawn at its anchor, and its
 * swings inside its zone and restraint just outside. They also cover a single legacy-item drop on
 * death, clearing on scene change, and retries when an attack clip is cut from the bundle data.
 * Run starts each mine case from Gallery.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace Codex.Tests
{
    public class SharedLootTests
    {
        private const string Mine = "OCK_codexfrozenmine";
        // The player waits 22 m from the ghoul's anchor: near enough for it to spawn, too far for it to chase.
        private static readonly string[] Gallery = { "object Mina_Chao 17 -0.5 230 60 1 60", "player 17 0 215", "wait 5" };

        private static HostRun Run(params string[] then) { return HostRun.Start(Mine, Gallery.Concat(then).ToArray()); }

        [Fact]
        public void ThreeGhoulTemplatesAreRegistered()
        {
            HostRun run = HostRun.Start(Mine, "spawn codex.character.mine.ghoul 0 0 100", "spawn codex.character.frost.ghoul.north 5 0 100", "spawn codex.character.frost.ghoul.east 10 0 100");
            foreach (string name in new[] { "Ghoul da Galeria", "Ghoul da Neve", "Ghoul dos Iglus" })
                Assert.Contains(run.Lines, l => l.StartsWith("spawned " + name + " ") && l.Contains(" health=260.0 "));
        }

        [Fact]
        public void TheMineGhoulSpawnsAtItsAnchor()
        {
            HostRun run = Run("show Ghoul da Galeria");
            // The anchor is (17, 237), and y 0.04 sits just above the floor's top at 0 (centre
            // -0.5, height 1).
            Assert.Equal(1, run.Count("[MineGhoul] Ghoul da Galeria pronto em (17.00, 0.04, 237.00)"));
            Assert.Equal(260f, run.Health("show Ghoul da Galeria"));
        }

        [Fact]
        public void TheGhoulSwingsTwiceInItsMineZone()
        {
            // Standing 2 m from the anchor, the player's health falls from 100 to 82, then to 58
            // after another 1.2 s.
            HostRun run = Run("player 17 0 235", "wait 1.2", "show Player", "wait 1.2", "show Player");
            Assert.Equal(new[] { 82f, 58f }, Enumerable.Range(0, 2).Select(i => run.Health("show Player", i)));
        }

        [Fact]
        public void JustOutsideTheMineZoneTheGhoulLeavesThePlayerAlone()
        {
            // z 254.5 is 17.5 m from the ghoul, within its 18 m search, but past the zone's edge at z 254.
            HostRun run = Run("player 17 0 254.5", "wait 6", "show Player");
            Assert.Equal(100f, run.Health("show Player"));
        }

        [Fact]
        public void ADeadGhoulDropsOneLegacyItem()
        {
            HostRun run = Run("hit Ghoul da Galeria 260", "wait 1");
            Assert.Equal(1, run.Count("[MineGhoul] DROP OK:equipamento legado surpresa;uma unidade;UID="));
        }

        [Fact]
        public void LeavingTheMineClearsItAndTheIglooGhoulsSpawn()
        {
            // The list right after the scene change, read up to the next echoed command, must hold
            // no ghoul; the igloo floor then lets both outskirts ghouls spawn.
            HostRun run = Run("scene OCK_codexfrostoutskirts", "list", "object Iglu_Chao 155 -0.05 90 120 1 120", "player 155 0.45 90", "wait 5");
            Assert.DoesNotContain(run.After("list").TakeWhile(l => !l.StartsWith("> ")), l => l.Contains("Ghoul"));
            Assert.Equal(1, run.Count("[MineGhoul] Ghoul da Neve pronto em (133.00, 0.49, 115.00)"));
            Assert.Equal(1, run.Count("[MineGhoul] Ghoul dos Iglus pronto em (178.00, 0.49, 65.00)"));
        }

        [Fact]
        public void AGhoulWithoutItsSecondAttackIsRetried()
        {
            // Before start, the second attack's animation path is cut from the bundle's JSON list;
            // the ghoul then fails to build and is retried, giving two failures in 12 s.
            HostRun run = AlteredRun.Start("mineghoul",
                b => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace(", \"Assets/Generated/MineGhoul/Attack1.anim\"]", "]")),
                Mine, Gallery.Concat(new[] { "wait 12" }).ToArray());
            Assert.Equal(2, run.Count("Missing attack 1"));
            Assert.Equal(0, run.Count("Ghoul da Galeria pronto"));
        }
    }
}
