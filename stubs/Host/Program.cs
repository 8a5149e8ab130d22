// The start: stands in for the game executable. Usage: Host SCENE [commands-file]; commands come from the file or stdin.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Host SCENE [commands-file]");
                return 2;
            }
            var host = new GameHost(Console.Out);
            host.Start(args[0]);
            TextReader input = args.Length > 1 ? new StreamReader(args[1]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null) host.Run(line);
            host.Quit();
            return 0;
        }
    }
}
