// Starts the host as the README does, on a scene and a list of commands, and keeps what it printed.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Codex.Tests
{
    public sealed class HostRun
    {
        public string[] Lines { get; }
        public string Text { get { return string.Join("\n", Lines); } }

        private HostRun(string[] lines) { Lines = lines; }

        public static HostRun Start(string scene, params string[] commands) { return StartIn(AppContext.BaseDirectory, scene, commands); }

        // The host of the build output in that folder.
        public static HostRun StartIn(string dir, string scene, params string[] commands)
        {
            string file = Path.Combine(Path.GetTempPath(), "codex-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(file, commands);
            try
            {
                var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                info.ArgumentList.Add(Path.Combine(dir, "Host.dll"));
                info.ArgumentList.Add(scene);
                info.ArgumentList.Add(file);
                using (Process p = Process.Start(info))
                {
                    var err = p.StandardError.ReadToEndAsync();
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return new HostRun((output + err.Result).Split('\n').Select(l => l.TrimEnd('\r')).ToArray());
                }
            }
            finally { File.Delete(file); }
        }

        public int Count(string fragment) { return Lines.Count(l => l.Contains(fragment)); }

        // The lines printed after the given command's echo.
        public string[] After(string command)
        {
            int i = Array.FindLastIndex(Lines, l => l == "> " + command);
            return i < 0 ? new string[0] : Lines.Skip(i + 1).ToArray();
        }

        // The line printed after the command's nth echo (from 0).
        public string Shown(string command, int nth = 0)
        {
            int i = Lines.Select((l, k) => (l, k)).Where(x => x.l == "> " + command).Select(x => x.k).ElementAt(nth);
            return Lines[i + 1];
        }

        // The current health that the nth echo of a show command printed.
        public float Health(string show, int nth = 0)
        {
            return float.Parse(Regex.Match(Shown(show, nth), @"health=([0-9.]+)/").Groups[1].Value, CultureInfo.InvariantCulture);
        }
    }
}
