/*
 * Drives the host in the frost outskirts to check the Ice Golem boss of the coliseum. The tests
 * cover template registration, the boss spawning on the arena floor, cleanup and retry when its
 * Smash clip is missing, the punch-punch-slam combo, the 33 m damage circle, damage feedback, the
 * dissolve on death, the legacy drop, and removal when the scene changes. Most tests add their
 * commands after the shared arena setup through Run.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace Codex.Tests
{
    public class GolemExternoTests
    {
        private const string Scene = "OCK_codexfrostoutskirts";
        private const string Boss = "Guardiao do Coliseu";
        /// <summary>
        /// Puts the arena floor under the boss and the player 20 m from the arena centre at z=120,
        /// then waits 5 s for the spawn.
        /// </summary>
        private static readonly string[] Arena = { "object Coliseu_Chao 0 -0.5 120 80 1 80", "player 0 0 100", "wait 5" };

        private static HostRun Run(params string[] then) { return HostRun.Start(Scene, Arena.Concat(then).ToArray()); }

        [Fact]
        public void TemplateIsRegisteredWhenPacksLoad()
        {
            HostRun run = HostRun.Start(Scene);
            Assert.Contains(run.Lines, l => l.EndsWith("] Ice Golem template ready; player summons are valid targets."));
        }

        [Fact]
        public void BossSpawnsOnTheArenaFloorWith350Health()
        {
            HostRun run = Run("show " + Boss, "list");
            // The boss stands at the arena centre, 0.04 above the floor object's listed y of -0.5.
            Assert.Equal(1, run.Count("] Ice Golem spawned in frost coliseum at (0.00, 0.04, 120.00)"));
            Assert.Equal(350f, run.Health("show " + Boss));
            Assert.Contains(run.After("list"), l => l.StartsWith("object Codex_IceGolem_Coliseu at "));
        }

        [Fact]
        public void APrefabWithoutItsSlamClipIsCleanedUpAndRetried()
        {
            // Rewrites the codexicegolemboss bundle's bytes as UTF-8 text, dropping "Smash" from
            // the clip list that follows "LeftPunch".
            HostRun run = AlteredRun.Start("codexicegolemboss", b => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace("\"LeftPunch\", \"Smash\",", "\"LeftPunch\",")),
                Scene, Arena.Concat(new[] { "wait 10", "show " + Boss }).ToArray());
            // The missing clip is reported twice, once on the first attempt and once on the retry,
            // and no boss remains afterwards.
            Assert.Equal(2, run.Count("System.InvalidOperationException: Missing external animation: Smash"));
            Assert.Equal(0, run.Count("Ice Golem spawned"));
            Assert.Equal("nothing named " + Boss, run.After("show " + Boss)[0]);
        }

        [Fact]
        public void ComboPunchesTwiceThenSlams()
        {
            // At z=118 the player is 2 m from the boss, well inside its combo range.
            HostRun run = Run("player 0 0 118", "wait 6", "show Player");
            string[] fight = run.After("player 0 0 118");
            // Keeps the text after "[IceGolem] ", which is 11 characters long.
            string[] hits = fight.Where(l => l.Contains(" acertou Player:")).Select(l => l.Substring(l.IndexOf("[IceGolem] ") + 11)).ToArray();
            // The order matters: right punch, left punch, then ground slam, each landing once.
            Assert.Equal(new[] { "RightPunch acertou Player:16 fisico/22 impacto,uma vez neste golpe.", "LeftPunch acertou Player:16 fisico/22 impacto,uma vez neste golpe.",
                "GroundSlam acertou Player:24 fisico/65 impacto,uma vez neste golpe." }, hits);
            Assert.Contains(fight, l => l.EndsWith("[IceGolem] Combo #1: aviso do abalo,raio4.5m."));
            // 16 + 16 + 24 physical damage takes the player from 100 to 44.
            Assert.Equal(44f, run.Health("show Player"));
        }

        [Fact]
        public void OutsideTheArenaCircleThePlayerIsNotAttacked()
        {
            // 35 m from the arena's centre: within the golem's 40 m reach of sight, outside the 33 m damage circle.
            HostRun run = Run("player 0 0 85", "wait 8", "show Player");
            // Over the full 8 s, not a single hit lands.
            Assert.Equal(0, run.Count(" acertou "));
            Assert.Equal(100f, run.Health("show Player"));
        }

        [Fact]
        public void AHitIsFeltWithItsLoss()
        {
            HostRun run = Run("hit " + Boss + " 10");
            // 350 - 10 = 340.
            Assert.Contains(run.After("hit " + Boss + " 10"), l => l.EndsWith("[IceGolem] Dano recebido: 10; vida=340"));
        }

        [Fact]
        public void DeathDissolvesTheModel()
        {
            // Shows the mesh 1 s and 2 s after the killing hit, so the dissolve can be seen
            // partway through and at its end.
            HostRun run = Run("hit " + Boss + " 350", "wait 1", "show IceGolem_Mesh", "wait 1", "show IceGolem_Mesh");
            Assert.Contains(run.Lines, l => l.EndsWith("[IceGolem] Morte com animacao externa."));
            string[] dissolve = run.Lines.Where(l => l.Contains("_Dissolve")).ToArray();
            // After 1 s, _Dissolve is somewhere between 0 and 1. After 2 s it has reached 1.01.
            Assert.Matches(@"^  MeshRenderer enabled=True _Dissolve=0\.[0-9]+$", dissolve[0]);
            Assert.Equal("  MeshRenderer enabled=True _Dissolve=1.01", dissolve[1]);
        }

        [Fact]
        public void ARealDeathDropsOneLegacyItem()
        {
            HostRun run = Run("hit " + Boss + " 350", "wait 2");
            // A 350-point hit is a real death, and it drops exactly one legacy item.
            Assert.Equal(1, run.Count("[IceGolem] DROP OK:equipamento legado surpresa;uma unidade;UID="));
        }

        [Fact]
        public void LeavingTheSceneRemovesTheBoss()
        {
            // Leaves for the Fenda citadel, checks that both the boss object and the character are
            // gone, then comes back.
            HostRun run = Run("scene OCK_codexfendacitadel", "wait 1", "show Codex_IceGolem_Coliseu", "show " + Boss, "scene " + Scene, "wait 3");
            Assert.Equal("nothing named Codex_IceGolem_Coliseu", run.After("show Codex_IceGolem_Coliseu")[0]);
            Assert.Equal("nothing named " + Boss, run.After("show " + Boss)[0]);
            // Returning spawns the boss again, so the spawn line appears twice in total.
            Assert.Equal(2, run.Count("] Ice Golem spawned in frost coliseum at "));
        }
    }
}
