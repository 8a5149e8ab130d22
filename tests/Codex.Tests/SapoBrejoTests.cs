/*
 * Tests the four swamp frogs in OCK_codexfendacitadel through host output. It covers their
 * templates, construction on lots over a real floor, tongue and spit attacks with poison, death,
 * distance hiding, F10 rebuilding and removal on leaving. Run prefixes every case with Swamp,
 * which lays the floor, puts the player near the lots and waits 15 s for the frogs to be built, so
 * later commands act on ready frogs. PlayerHealth pulls the health text from each Player line in
 * order, letting tests compare successive readings as strings.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Codex.Tests
{
    public class SapoBrejoTests
    {
        private const string Scene = "OCK_codexfendacitadel";
        // The swamp floor under the four lots, and the player within 130 m of each of them.
        private static readonly string[] Swamp = { "object Brejo_Chao 313 254.5 1667.7 160 1 200", "player 300 256 1667", "wait 15" };

        private static HostRun Run(params string[] then) { return HostRun.Start(Scene, Swamp.Concat(then).ToArray()); }

        // The player's health at each `show Player`.
        private static string[] PlayerHealth(HostRun run)
        {
            // The regex takes "health=current/max" from each Player line; a line without it yields
            // an empty string.
            return run.Lines.Where(l => l.StartsWith("Player uid=")).Select(l => Regex.Match(l, @"health=[0-9.]+/[0-9.]+").Value).ToArray();
        }

        [Fact]
        public void FourReceiverTemplatesAreRegistered()
        {
            HostRun run = HostRun.Start(Scene);
            Assert.Contains(run.Lines, l => l.EndsWith("[SapoBrejo] Quatro receptores temporarios preparados;modelo/animacao CC0,sem reativar arquivos antigos."));
        }

        [Fact]
        public void FourFrogsAreBuiltOnTheirLots()
        {
            HostRun run = Run("list", "show Sapo dos Esporos");
            Assert.Contains(run.Lines, l => l.EndsWith("[SapoBrejo] ASSET LIDO:DataContractJson;vertices=3;triangulos=1;clips=2;idle/walk24frames."));
            // Each ready line is cut from its SAPO tag, so the printed order from frog 1 to frog 4
            // can be checked.
            string[] ready = run.Lines.Where(l => l.Contains(" PRONTO: ")).Select(l => l.Substring(l.IndexOf("SAPO "))).ToArray();
            Assert.Equal(4, ready.Length);
            // Frog 1's uid has no numeric suffix while frog 4's ends in .4.
            Assert.StartsWith("SAPO 1 PRONTO: (243.00, 255.00, 1666.70);UID=codex.character.sapo.brejo.receiver;", ready[0]);
            Assert.StartsWith("SAPO 4 PRONTO: (289.00, 255.00, 1757.70);UID=codex.character.sapo.brejo.receiver.4;", ready[3]);
            Assert.Equal(4, run.After("list").Count(l => l.StartsWith("object Codex_Sapo_Brejo_Externo_")));
            Assert.Contains("health=360.0/360.0", run.After("show Sapo dos Esporos")[0]);
        }

        [Fact]
        public void WithoutAFloorTheFrogWaits()
        {
            // With no floor object frog 1 keeps waiting, and two wait messages in 20 s show the
            // check repeats.
            HostRun run = HostRun.Start(Scene, "player 300 256 1667", "wait 20");
            Assert.Equal(2, run.Count("[SapoBrejo] SAPO 1:Aguardando colliderreal OCK_codexfendacitadel"));
            Assert.Equal(0, run.Count(" PRONTO: "));
        }

        [Fact]
        public void TheTonguePoisonsAPlayerTenMetresAway()
        {
            // x 253 is 10 m from frog 1 at x 243 on the same z; one tongue hit takes 36, leaving
            // 64.
            HostRun run = Run("player 253 255 1666.7", "wait 2", "show Player");
            Assert.Equal(1, run.Count("[SapoBrejo] Lingua ACERTO;um acerto;Physical36/impact28."));
            Assert.Equal(new[] { "health=64.0/100.0" }, PlayerHealth(run));
            Assert.StartsWith("  statuses: Poisoned (", run.After("show Player")[1]);
        }

        [Fact]
        public void BeyondTongueRangeTheFrogSpitsVenom()
        {
            // At x 258, 15 m out, the tongue never fires; health is still 100 after 1 s, and the
            // spit brings it to 84 two seconds later.
            HostRun run = Run("player 258 255 1666.7", "wait 1", "show Player", "wait 2", "show Player");
            Assert.Equal(0, run.Count("Lingua"));
            Assert.Equal(new[] { "health=100.0/100.0", "health=84.0/100.0" }, PlayerHealth(run));
            Assert.StartsWith("  statuses: Poisoned (", run.After("show Player")[1]);
        }

        [Fact]
        public void EveryThirdAttackIsASpit()
        {
            HostRun run = Run("player 253 255 1666.7", "wait 6", "show Player", "wait 2", "show Player");
            // Two tongue hits, not three, in 6 s, because the third attack is the spit.
            Assert.Equal(2, run.Count("Lingua ACERTO"));
            // 36 + 36 from the tongue and the poison's ticks, then the spit's 16 and one more second of poison.
            Assert.Equal(new[] { "health=26.0/100.0", "health=9.0/100.0" }, PlayerHealth(run));
        }

        [Fact]
        public void DeathTipsTheFrogAndFarAwayItIsHidden()
        {
            // The 360 hit equals frog 1's full health; moving to z 1950 puts the player about 283
            // m from the lot, past the 150 m hiding distance.
            HostRun run = Run("show Sapo_Modelo_Externo", "hit Sapo dos Esporos 360", "player 243 255 1950", "wait 1", "show Sapo_Modelo_Externo");
            Assert.Contains(run.After("hit Sapo dos Esporos 360"), l => l.EndsWith("[SapoBrejo] MORTO:ataques/mira cancelados,sem drop;F10 perto do lote recria SOMENTE o sapo."));
            // Frog 1's model: drawn while the player is near, tipped over on death, hidden once no player is within 150 m.
            string[] model = run.Lines.Where(l => l.StartsWith("Sapo_Modelo_Externo at ") || l.StartsWith("  MeshRenderer")).ToArray();
            // After death the model rises from y 255.00 to 255.08 as it tips, and its renderer is
            // off once the player is far.
            Assert.Equal(new[] { "Sapo_Modelo_Externo at (243.00, 255.00, 1666.70) scene=OCK_codexfendacitadel active=True", "  MeshRenderer enabled=True",
                "Sapo_Modelo_Externo at (243.00, 255.08, 1666.70) scene=OCK_codexfendacitadel active=True", "  MeshRenderer enabled=False" }, model);
        }

        [Fact]
        public void F10RebuildsOnlyTheNearestFrog()
        {
            // At x 250 the player stands 7 m from frog 1's lot when pressing F10.
            HostRun run = Run("player 250 255 1666.7", "key F10", "wait 4");
            string[] after = run.After("key F10");
            Assert.Contains("[SapoBrejo] F10:recriando somente SAPO 1", after[0]);
            // Only one frog reports ready after F10, and it is frog 1 on its original lot.
            Assert.Single(after, l => l.Contains(" PRONTO: "));
            Assert.Contains(after, l => l.Contains("[SapoBrejo] SAPO 1 PRONTO: (243.00, 255.00, 1666.70)"));
        }

        [Fact]
        public void LeavingTheSceneRemovesEveryFrog()
        {
            // After the scene change, no line containing "Sapo" may follow the list.
            HostRun run = Run("scene OCK_codexfrostoutskirts", "wait 1", "list");
            Assert.DoesNotContain(run.After("list"), l => l.Contains("Sapo"));
        }
    }
}
