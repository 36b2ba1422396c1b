using System;

namespace FootsiesPlayer
{
    public static class Program
    {
        // dotnet run --project player [scene index]: commands on standard input, one per line.
        // Other arguments (such as Steam's +connect_lobby) are left to the game.
        public static int Main(string[] args)
        {
            int startScene = -1;
            Player player = new Player(Console.Out);
            player.Boot(args.Length > 0 && int.TryParse(args[0], out startScene) ? startScene : -1);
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
