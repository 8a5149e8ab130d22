/*
 * Tests the night street posts of the central district. It checks that eight posts stand on the
 * main floor, each with three fixed parts, and that the lamps switch on and off with night. It
 * also covers always-on lights set in a config file, hiding when no one is near, removal on a
 * scene change, a lot left empty when an object already stands there, and retries after a broken
 * lantern mesh. Configured runs a private copy of the build with one config file added and returns
 * its output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    public class CidadePostesTests
    {
        private const string Scene = "OCK_codexfendacitadel";
        /// <summary>
        /// A floor centred at y 250 and 1 high has its top at 250.5, the pisoY reported by each
        /// post.
        /// </summary>
        private const string Floor = "object Piso_Principal_Colisor 1783 250 1796.7 200 1 200";
        private const string Centre = "player 1783 251 1796.7";

        [Fact]
        public void EightPostsStandOnTheCentralFloor()
        {
            HostRun run = HostRun.Start(Scene, Floor, Centre, "wait 2", "show Postes_Central", "show CidadePoste_Central:0");
            Assert.Equal(8, run.Lines.Count(l => l.Contains("[CidadePostes:Central:") && l.Contains("] PRONTO;")));
            // Post 0 sits at offset (-42, -47) from the district centre, which is (1741, 1749.7)
            // in world x and z.
            Assert.Contains(run.Lines, l => l.EndsWith("[CidadePostes:Central:0] PRONTO;local=-42,-47;pisoY=250.5;solid/navCarve;range46m/int4.4."));
            // TakeWhile stops at the first line starting with ">", so only children printed for
            // Postes_Central are compared, in index order 0 to 7.
            Assert.Equal(Enumerable.Range(0, 8).Select(i => "CidadePoste_Central:" + i),
                run.After("show Postes_Central").TakeWhile(l => !l.StartsWith(">")).Where(l => l.StartsWith("  child ")).Select(l => l.Split(' ')[3]));
            Assert.Equal(new[] { "Ferro_Torneado", "Lanterna_CodeInferno_CC0", "Luz_Quente" },
                run.After("show CidadePoste_Central:0").Where(l => l.StartsWith("  child ")).Select(l => l.Split(' ')[3]));
        }

        [Fact]
        public void LampsLightAtNight()
        {
            HostRun run = HostRun.Start(Scene, Floor, Centre, "wait 2", "show Luz_Quente", "night", "wait 3", "show Luz_Quente");
            // The first switch happens by day at hour 12, when the lamps are put out. The second
            // comes after the night command, at hour 23.
            Assert.Contains(run.Lines, l => l.EndsWith("[CidadePostes] Apagando;fonte=TOD_Sky.IsNight;hora=12.00"));
            Assert.Contains(run.Lines, l => l.EndsWith("[CidadePostes] Acendendo;fonte=TOD_Sky.IsNight;hora=23.00"));
            // Cutting each light line at "range=" drops its leading part. The same light must then
            // go from intensity 0 and disabled to intensity 4.4 and enabled.
            Assert.Equal(new[] { "range=46 intensity=0 color=RGBA(1.000, 0.760, 0.430, 1.000) enabled=False", "range=46 intensity=4.4 color=RGBA(1.000, 0.760, 0.430, 1.000) enabled=True" },
                run.Lines.Where(l => l.StartsWith("  Light ")).Select(l => l.Substring(l.IndexOf("range="))));
        }

        [Fact]
        public void AlwaysOnLightsByDay()
        {
            // With the config flag set, the lamps are lit at hour 12 without any night command.
            string output = Configured("codex.outward.cidade.postes.cfg", "[Luzes]\nSempreAcesas = true\n", Floor, Centre, "wait 2", "show Luz_Quente");
            Assert.Contains("[CidadePostes] Acendendo;fonte=configSempre;hora=12.00", output);
            Assert.Contains("range=46 intensity=4.4", output);
        }

        [Fact]
        public void ADistrictWithoutViewerIsHiddenAndALeftSceneClearsAll()
        {
            // At z 2100 the player is 303.3 m from the centre, so the district has no viewer.
            HostRun run = HostRun.Start(Scene, Floor, Centre, "wait 2", "player 1783 251 2100", "wait 2", "show Postes_Central",
                "scene CierzoTutorial", "wait 1", "show Codex_Cidade_Postes_Noturnos");
            Assert.EndsWith("active=False", run.After("show Postes_Central")[0]);
            Assert.Equal("nothing named Codex_Cidade_Postes_Noturnos", run.After("show Codex_Cidade_Postes_Noturnos")[0]);
        }

        [Fact]
        public void AnOccupiedLotIsLeftEmpty()
        {
            // The barrel stands exactly on lot 0 (1741, 1749.7). Post 0 must then report the lot
            // as occupied, and only 7 posts may become ready.
            HostRun run = HostRun.Start(Scene, Floor, "object Barril 1741 251.5 1749.7 1 2 1", Centre, "wait 2");
            Assert.Contains(run.Lines, l => l.EndsWith("[CidadePostes:Central:0] Lote ocupado por Barril,cenario preservado."));
            Assert.Equal(7, run.Lines.Count(l => l.Contains("[CidadePostes:Central:") && l.Contains("] PRONTO;")));
        }

        [Fact]
        public void ABrokenLanternIsRetriedEveryTenSeconds()
        {
            // The default alter appends one byte to the lantern mesh. Over 15 s, a retry every ten
            // seconds gives exactly two error lines.
            string output = AlteredHost.Start("Assets/lantern.mesh", Scene, Floor, Centre, "wait 15");
            // AlteredHost returns the whole output as one string, so it is split on newlines
            // before counting.
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("[CidadePostes] Erro isolado,cenario preservado: ") && l.Contains("Dimensoes da malha invalidas.")));
        }

        // Runs a copy of the program whose config folder holds the given file, and returns what it printed.
        private static string Configured(string configFile, string text, params string[] commands)
        {
            // A GUID in the directory name gives every run its own copy, so tests running in
            // parallel do not share files.
            string dir = Path.Combine(Path.GetTempPath(), "codex-config-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Copies the whole build output with its subfolders, so Host.dll finds the same
                // files it finds in the original location.
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
                {
                    string to = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(file, to);
                }
                Directory.CreateDirectory(Path.Combine(dir, "config"));
                // The file is written under config/ in the copy, beside the copied build.
                File.WriteAllText(Path.Combine(dir, "config", configFile), text);
                string list = Path.Combine(dir, "commands.txt");
                // The commands go one per line into a file, whose path is passed to the host.
                File.WriteAllLines(list, commands);
                // Redirecting standard output requires UseShellExecute to be false.
                var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, UseShellExecute = false };
                // The arguments are the host assembly, the scene (always this class's scene) and
                // the command file.
                info.ArgumentList.Add(Path.Combine(dir, "Host.dll"));
                info.ArgumentList.Add(Scene);
                info.ArgumentList.Add(list);
                using (Process p = Process.Start(info))
                {
                    // The output is read to the end before WaitForExit, so a full output pipe
                    // cannot block the child process while the test waits on it.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output;
                }
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
