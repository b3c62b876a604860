using System;

namespace ValheimRailway.Example
{
    // Plays BepInEx and the game: loads the plugin, then runs one typed command a line from standard input.
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (GameHost host = new GameHost(args.Length > 0 ? args[0] : null))
            {
                string line;
                while ((line = Console.ReadLine()) != null && host.Execute(line) != GameHost.QuitReply) { }
            }
        }
    }
}
