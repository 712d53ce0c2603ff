// The start: `dotnet run --project example -- [game folder]` boots the plug-in as the loader does, then reads
// commands from standard input, one a line, until it ends. `help` lists them.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "robloxmode-game");
            Host.Boot(folder);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                string output = Host.Do(line);
                if (output.Length > 0) Console.WriteLine(output);
            }
        }
    }
}
