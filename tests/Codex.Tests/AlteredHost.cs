// Starts a copy of the program in which one file shipped beside Codex.dll was altered (by default: a byte added), and returns what it printed.
using System;
using System.IO;

namespace Codex.Tests
{
    public static class AlteredHost
    {
        public static string Start(string shippedFile, string scene, params string[] commands) { return Start(shippedFile, f => File.AppendAllText(f, " "), scene, commands); }

        public static string Start(string shippedFile, Action<string> alter, string scene, params string[] commands)
        {
            return AlteredRun.Start(shippedFile, alter, scene, commands).Text;
        }
    }
}
