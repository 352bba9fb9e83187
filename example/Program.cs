using System;
using System.Collections.Generic;
using System.IO;

namespace Example
{
    /// <summary>
    /// Usage: dotnet run --project example -- [--with storeandcraft,pathofvalheiman] [--config DIR] [SCRIPT]
    /// Reads commands from SCRIPT, or from the standard input when none is given.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var mods = new List<string>();
            string config = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--with") mods.AddRange(args[++i].Split(','));
                else if (args[i] == "--config") config = args[++i];
                else script = args[i];
            }
            var session = new Session(config, mods, System.Console.WriteLine);
            TextReader input = script != null ? new StreamReader(script) : System.Console.In;
            string line;
            while (!session.Quit && (line = input.ReadLine()) != null)
            {
                if (script != null && line.Trim().Length > 0) System.Console.WriteLine("> " + line.Trim());
                session.Run(line);
            }
            return 0;
        }
    }
}
