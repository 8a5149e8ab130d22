// Starts a copy of the program in which one file shipped beside Codex.dll was altered (by default: a byte added), and returns what it printed.
using System;
using System.Diagnostics;
using System.IO;

namespace Codex.Tests
{
    public static class AlteredHost
    {
        public static string Start(string shippedFile, string scene, params string[] commands) { return Start(shippedFile, f => File.AppendAllText(f, " "), scene, commands); }

        public static string Start(string shippedFile, Action<string> alter, string scene, params string[] commands)
        {
            string dir = Path.Combine(Path.GetTempPath(), "codex-altered-" + Guid.NewGuid().ToString("N"));
            try
            {
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
                {
                    string to = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(file, to);
                }
                alter(Path.Combine(dir, shippedFile));
                string list = Path.Combine(dir, "commands.txt");
                File.WriteAllLines(list, commands);
                var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, UseShellExecute = false };
                info.ArgumentList.Add(Path.Combine(dir, "Host.dll"));
                info.ArgumentList.Add(scene);
                info.ArgumentList.Add(list);
                using (Process p = Process.Start(info))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output;
                }
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
