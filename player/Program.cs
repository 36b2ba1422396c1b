using System;

namespace FootsiesPlayer
{
    public static class Program
    {
        // dotnet run --project player [scene index]: commands on standard input, one per line.
        public static int Main(string[] args)
        {
            Player player = new Player(Console.Out);
            player.Boot(args.Length > 0 ? int.Parse(args[0]) : -1);
            string line;
            while (!player.isQuit && (line = Console.ReadLine()) != null)
            {
                player.Execute(line);
            }
            player.Quit();
            return 0;
        }
    }
}
