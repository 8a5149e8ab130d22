// Starts the host from a copy of the build output in which one file beside Codex.dll is changed (or removed), to see a plug-in refuse it.
using System;
using System.IO;

namespace Codex.Tests
{
    public static class AlteredRun
    {
        public static HostRun Start(string relativePath, Func<byte[], byte[]> change, string scene, params string[] commands)
        {
            return Start(relativePath, path =>
            {
                byte[] data = change(File.ReadAllBytes(path));
                if (data == null) File.Delete(path); else File.WriteAllBytes(path, data);
            }, scene, commands);
        }

        public static HostRun Start(string relativePath, Action<string> alter, string scene, params string[] commands)
        {
            string dir = Path.Combine(Path.GetTempPath(), "codex-alt-" + Guid.NewGuid().ToString("N"));
            try
            {
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                alter(Path.Combine(dir, relativePath));
                return HostRun.StartIn(dir, scene, commands);
            }
            finally { Directory.Delete(dir, true); }
        }

        // The same bytes with the last one changed.
        public static byte[] FlipLastByte(byte[] data) { data[data.Length - 1] ^= 1; return data; }
    }
}
