/*
 * Drives a scripted host through the shape-change and living-thought skills, then checks the lines
 * it printed. The three long scripts sit in Lazy fields, so several facts read the output of one
 * shared run. The raven, the hit-on-body and the missing-icon cases each start a run of their own.
 * Answer cuts the output down to what was printed after one command's echo. StartWithout runs the
 * host from a temporary copy of the build folder that has one file removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Codex.Tests
{
    // 020_CodexMetamorfo: the four shape changes and the living thought, cast by the player in CierzoTutorial.
    public class MetamorfoTests
    {
        /// <summary>
        /// Every line the plug-in logs begins with this prefix, so the assertions add it in front
        /// of the expected text.
        /// </summary>
        private const string Log = "[Message:Codex - Metamorfo] ";

        // Troll: a bandit 2 m ahead takes the first strike; another mod's skill is refused; a scene change ends the form.
        private static readonly Lazy<HostRun> Troll = new Lazy<HostRun>(() => HostRun.Start("CierzoTutorial",
            "wait 2", "show Player", "learn 9107100", "learn 9106950", "spawn Bandit 0 0 2", "use 9107100", "wait 1", "show Player",
            "key Mouse0", "wait 1", "show Bandit", "key E", "wait 2", "use 9106950", "scene CierzoNewTerrain", "show Player"));

        // Giant, then the wolf (which ends the giant): a dash on open ground, then a bite on a bandit 2 m ahead.
        private static readonly Lazy<HostRun> GiantWolf = new Lazy<HostRun>(() => HostRun.Start("CierzoTutorial",
            "wait 2", "learn 9107110", "learn 9107120", "use 9107110", "wait 1", "show Player", "show Codex_Metamorfo_Giant_Visual",
            "use 9107120", "wait 1", "show Player", "key E", "wait 1", "list", "spawn Bandit 0 0 6", "key Mouse0", "wait 1", "show Bandit"));

        // The living thought: the body stays behind, a wave fells one bandit and, once its cast has played, a lance another;
        // the troll is refused, time brings the player back, and then the troll casts.
        private static readonly Lazy<HostRun> Thought = new Lazy<HostRun>(() => HostRun.Start("CierzoTutorial",
            "wait 2", "learn 9107140", "learn 9107100", "spawn Outro 2 0 3", "spawn Bandit 0 0 6", "use 9107140", "show PensamentoVivo_Invocation", "wait 2", "list",
            "show AureolaSolarDeElatt", "key Mouse1", "wait 2", "show Outro", "show Bandit", "player 0 0 2", "key Mouse0", "wait 1", "show Bandit", "use 9107100",
            "wait 31", "list", "use 9107100"));

        // What the host printed after the n-th (0-based) echo of the command, up to the next command.
        private static string[] Answer(HostRun run, string command, int n = 0)
        {
            // Gathers the index of every echo of the command. If the command was echoed fewer than
            // n + 1 times, at[n] throws and the test fails there instead of reading the wrong
            // reply.
            int[] at = Enumerable.Range(0, run.Lines.Length).Where(i => run.Lines[i] == "> " + command).ToArray();
            // Stops at the next line that starts with "> ", so the reply holds only this command's
            // output. For example, Answer(run, "show Bandit", 1) in the thought run returns what
            // the second "show Bandit" printed.
            return run.Lines.Skip(at[n] + 1).TakeWhile(l => !l.StartsWith("> ")).ToArray();
        }

        /// <summary>
        /// The first "show Player" runs before any "learn", so its first four lines must not list
        /// skills yet. Only the later "learn" commands make the skills appear.
        /// </summary>
        [Fact]
        public void FiveSkillsAreBuiltButNotTaught()
        {
            HostRun run = Troll.Value;
            Assert.Contains(Log + "[Metamorfo] READY 0.6.2;cinco habilidades somente por treinadores;bindings mantidos;sem aprendizagem automatica", run.Lines);
            Assert.DoesNotContain(Answer(run, "show Player").Take(4), l => l.StartsWith("  skills:"));
            Assert.Contains("learned 9107100 Metamorfose: Troll", run.Lines);
            Assert.Contains("learned 9107140 Pensamento Vivo", Thought.Value.Lines);
        }

        [Fact]
        public void TrollStrikesWithItsOwnWeightAndHealth()
        {
            HostRun run = Troll.Value;
            Assert.Contains(Log + "[Metamorfo] BEGIN Troll;30s;native meshes=3;temporary native stats;controller/camera unchanged", run.Lines);
            // The player reads 250 health while in troll form. After the scene change the last
            // player line reads 100 again, so the extra health lasts only as long as the form.
            Assert.Contains(run.Lines, l => l.StartsWith("Player uid=codex.local.player") && l.Contains("health=250.0/250.0"));
            Assert.Contains(Log + "[Metamorfo] ATTACK 0;original=Attack0;contact=50percent;damage=150", run.Lines);
            // Only the end of the contact line is fixed. Whatever sits between the "Troll0;"
            // prefix and the damage fields is left unchecked.
            Assert.Contains(run.Lines, l => l.StartsWith(Log + "[Metamorfo] CONTACT Troll0;") && l.EndsWith(";baseDamage=150;impact=70;blocked=False"));
            Assert.StartsWith("Bandit", Answer(run, "show Bandit")[0]);
            // One strike with base damage 150 takes the bandit from 100 to 0 health.
            Assert.Contains("health=0.0/100.0", Answer(run, "show Bandit")[0]);
            // The second attack comes from the E key and is reported as its own attack with a
            // different damage value.
            Assert.Contains(Log + "[Metamorfo] ATTACK 1;original=Attack3;contact=50percent;damage=200", Answer(run, "key E"));
        }

        [Fact]
        public void GiantEnlargesThePlayersOwnModel()
        {
            HostRun run = GiantWolf.Value;
            Assert.Contains(Log + "[Metamorfo] BEGIN Giant;30s;native meshes=3;temporary native stats;controller/camera unchanged", run.Lines);
            Assert.Contains("health=150.0/150.0", Answer(run, "show Player")[0]);
            Assert.StartsWith("Codex_Metamorfo_Giant_Visual at", Answer(run, "show Codex_Metamorfo_Giant_Visual")[0]);
        }

        [Fact]
        public void WolfDashesFourMetresAndBites()
        {
            HostRun run = GiantWolf.Value;
            Assert.Contains(Log + "[Metamorfo] RESTORED recast/switch", run.Lines);
            // The run shows the player twice: 150 health as the giant, then 50 as the wolf. Last
            // picks the wolf's line.
            Assert.Contains("health=50.0/50.0", run.Lines.Last(l => l.StartsWith("Player uid=")));
            Assert.Contains(Log + "[Metamorfo] WOLF_DASH;additional4m/0.5s;cooldown4s;native collision;damage0", run.Lines);
            // The player starts at z 0, and after the dash the list reports z 4.00, which matches
            // the logged 4 m dash.
            Assert.Equal("scene CierzoTutorial; player at (0.00, 0.00, 4.00)", Answer(run, "list")[0]);
            Assert.Contains(Log + "[Metamorfo] WOLF_BITE;original clip;80Physical/35impact", run.Lines);
            Assert.Contains(run.Lines, l => l.StartsWith(Log + "[Metamorfo] CONTACT WolfBite;") && l.EndsWith(";baseDamage=80;impact=35;blocked=False"));
            // A bite with base damage 80 leaves the bandit at 100 − 80 = 20 health.
            Assert.Contains("health=20.0/100.0", Answer(run, "show Bandit")[0]);
        }

        [Fact]
        public void RavenFliesAndLandsAfterThirtySeconds()
        {
            // The waits add up to 1 + 28 + 3 = 32 s. The second show falls inside the 30 s form
            // and the third falls after it.
            HostRun run = HostRun.Start("CierzoTutorial", "wait 2", "learn 9107130", "use 9107130", "wait 1", "show Codex_Metamorfo_Raven_Visual",
                "key W", "list", "wait 28", "show Codex_Metamorfo_Raven_Visual", "wait 3", "show Codex_Metamorfo_Raven_Visual");
            Assert.Contains(Log + "[Metamorfo] BEGIN Raven;30s;native meshes=3;temporary native stats;controller/camera unchanged", run.Lines);
            Assert.StartsWith("Codex_Metamorfo_Raven_Visual at (0.00, 0.90, 0.00)", Answer(run, "show Codex_Metamorfo_Raven_Visual")[0]);
            // Pressing W moved the player from z 0 to z 0.27.
            Assert.Equal("scene CierzoTutorial; player at (0.00, 0.00, 0.27)", Answer(run, "list")[0]);
            // Unlike Answer, After keeps going past later command echoes. So the three lines are
            // the restore message, the next echo, and the report that the raven visual no longer
            // exists.
            Assert.Equal(new[] { Log + "[Metamorfo] RESTORED 30s elapsed", "> show Codex_Metamorfo_Raven_Visual", "nothing named Codex_Metamorfo_Raven_Visual" },
                run.After("wait 3").Take(3));
        }

        [Fact]
        public void ThoughtLeavesTheBodyAndReturnsToItInTime()
        {
            HostRun run = Thought.Value;
            // The part after "corpo=" varies between runs, so only the prefix is compared.
            Assert.Contains(run.Lines, l => l.StartsWith(Log + "[PensamentoVivo] BEGIN;30s;3marcas;raio40m;X100Ethereal/20impact;A120Ethereal/100impact;corpo="));
            // The body the player leaves behind stays at the origin, where the player stood when
            // casting.
            Assert.Contains(Answer(run, "list"), l => l.StartsWith("character Corpo em concentracao") && l.Contains("at (0.00, 0.00, 0.00)"));
            Assert.Equal(3, Answer(run, "show AureolaSolarDeElatt").Count(l => l.StartsWith("  child MarcaDoPensamento_")));
            // Mouse1 queues index 1, and by the next "show" this has dropped Outro (at 2,0,3) to 0
            // while the bandit further out is still at full health.
            Assert.Equal(Log + "[PensamentoVivo] ATTACK_QUEUED;index=1", Answer(run, "key Mouse1")[0]);
            Assert.Contains("health=0.0/100.0", Answer(run, "show Outro")[0]);
            Assert.Contains("health=100.0/100.0", Answer(run, "show Bandit")[0]);
            Assert.Equal(Log + "[PensamentoVivo] ATTACK_QUEUED;index=0", Answer(run, "key Mouse0")[0]);
            Assert.Contains(Log + "[PensamentoVivo] ATTACK_RELEASED;index=0", run.Lines);
            // The second "show Bandit" comes after the player moved to (0,0,2) and released attack
            // 0. Answer's n = 1 picks that second reply.
            Assert.Contains("health=0.0/100.0", Answer(run, "show Bandit", 1)[0]);
            // The listing after "wait 31" starts with the restore line, then the "> list" echo,
            // then the player's position. That position is the origin where the body stood, not
            // (0,0,2).
            string[] end = run.After("wait 31");
            Assert.Equal(Log + "[PensamentoVivo] RESTORED;tempo encerrado", end[0]);
            Assert.Equal("scene CierzoTutorial; player at (0.00, 0.00, 0.00)", end[2]);
            Assert.DoesNotContain(end, l => l.Contains("Corpo em concentracao"));
            // The troll, refused during the thought, is cast once the player is back in the body.
            Assert.Contains("used 9107100 Metamorfose: Troll", end);
        }

        [Fact]
        public void OtherSkillsAreRefusedWhileTransformed()
        {
            Assert.Contains("could not use 9106950 Lanca da Tempestade", Troll.Value.Lines);
            Assert.Contains("could not use 9107100 Metamorfose: Troll", Thought.Value.Lines);
            Assert.StartsWith("PensamentoVivo_Invocation at", Answer(Thought.Value, "show PensamentoVivo_Invocation")[0]);
        }

        [Fact]
        public void SceneChangeEndsTheFormAndRestoresTheStats()
        {
            HostRun run = Troll.Value;
            // The restore message is the first line printed after the scene command.
            Assert.Equal(Log + "[Metamorfo] RESTORED scene change", Answer(run, "scene CierzoNewTerrain")[0]);
            Assert.Contains("health=100.0/100.0", run.Lines.Last(l => l.StartsWith("Player uid=")));
        }

        [Fact]
        public void HitOnTheBodyEndsTheThoughtAndReachesThePlayer()
        {
            HostRun run = HostRun.Start("CierzoTutorial", "wait 2", "learn 9107140", "use 9107140", "wait 2", "player 5 0 5",
                "hit Corpo em concentracao 10", "show Player");
            // The player was moved to (5,0,5) before the hit. The expected show line puts the
            // player back at the origin where the body was, with 10 fewer health points.
            Assert.Contains(Log + "[PensamentoVivo] RESTORED;golpe no corpo", Answer(run, "hit Corpo em concentracao 10"));
            Assert.StartsWith("Player uid=codex.local.player at (0.00, 0.00, 0.00) health=90.0/100.0", Answer(run, "show Player")[0]);
        }

        [Fact]
        public void MissingRavenIconLeavesTheLaterSkillsUnbuilt()
        {
            // With the raven icon missing, the build logs a FileNotFoundException. The wolf is
            // still taught, while the raven and living-thought items do not exist.
            string[] lines = StartWithout(Path.Combine("UI", "raven.png"), "CierzoTutorial", "learn 9107120", "learn 9107130", "learn 9107140");
            Assert.Contains(lines, l => l.StartsWith("[Error:Codex - Metamorfo] [Metamorfo] BUILD_FAILED System.IO.FileNotFoundException"));
            Assert.Contains("learned 9107120 Metamorfose: Lobo", lines);
            Assert.Contains("no item 9107130", lines);
            Assert.Contains("no item 9107140", lines);
        }

        // The host started from a copy of the program's folder that lacks one file shipped beside the plug-ins.
        private static string[] StartWithout(string missing, string scene, params string[] commands)
        {
            // A fresh GUID in the folder name keeps parallel or repeated runs from sharing a copy.
            string copy = Path.Combine(Path.GetTempPath(), "codex-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Copies the whole build output, keeping subfolders, so the copied host finds
                // everything except the one deleted file.
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(copy, Path.GetRelativePath(AppContext.BaseDirectory, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                File.Delete(Path.Combine(copy, missing));
                // Commands are written one per line to a file, and the host gets that file's path
                // as its third argument.
                File.WriteAllLines(Path.Combine(copy, "commands.txt"), commands);
                var info = new ProcessStartInfo("dotnet") { WorkingDirectory = copy, RedirectStandardOutput = true, UseShellExecute = false };
                info.ArgumentList.Add(Path.Combine(copy, "Host.dll"));
                info.ArgumentList.Add(scene);
                info.ArgumentList.Add(Path.Combine(copy, "commands.txt"));
                using (Process p = Process.Start(info))
                {
                    // Reads all of standard output before WaitForExit. Waiting first could stall
                    // once the host fills the pipe buffer.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // Splits on '\n' and trims any trailing '\r', so the lines compare the same
                    // whichever line ending the host writes.
                    return output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
                }
            }
            finally { Directory.Delete(copy, true); }
        }
    }
}
