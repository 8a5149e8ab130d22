/*
 * Checks that native cold is switched on for the frost outskirts. The test expects it to be
 * applied once per visit to that region, and the scene outside it keeps its own temperature step.
 */
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class FrioGeadaTests
    {
        [Fact]
        public void PatchIsInstalledAtStart()
        {
            HostRun run = HostRun.Start("CierzoNewTerrain");
            // The patch is reported at start even when the host starts in another scene.
            Assert.Contains(run.Lines, l => l.EndsWith("Native cold enabled for OCK_codexfrostoutskirts"));
        }

        [Fact]
        public void ColdIsForcedOncePerVisitAndOnlyInTheRegion()
        {
            // Enters the region, leaves it, then comes back, showing the environment each time.
            HostRun run = HostRun.Start("OCK_codexfrostoutskirts", "wait 2", "show EnvironmentConditions", "scene CierzoNewTerrain", "wait 2",
                "show EnvironmentConditions", "scene OCK_codexfrostoutskirts", "wait 2");
            // Two visits give two applied lines, so each new entry applies the cold again.
            Assert.Equal(2, run.Count("Native cold applied in OCK_codexfrostoutskirts; original step=0; environment component scene=OCK_codexfrostoutskirts"));
            // The forced step in the region; the environment's own step (day) elsewhere.
            Assert.Equal(new[] { "2", "0" }, run.Lines.Where(l => l.Contains("BaseTemperatureStep=")).Select(l => l.Substring(l.IndexOf('=') + 1)));
        }
    }
}
