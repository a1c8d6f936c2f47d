using System;
using System.IO;

namespace Host
{
    /// <summary>dotnet run --project examples/Host -- WORLD: loads the world, then reads one action a line from
    /// standard input and prints the plugin's log as it comes.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: dotnet run --project examples/Host -- WORLD");
                return 2;
            }
            Session session = Session.Start(File.ReadLines(args[0]), Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line.Trim());
                session.Do(line);
            }
            return 0;
        }
    }
}
