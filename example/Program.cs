/*
 * Reads an optional --game and --gametype from the arguments and treats every other argument as a
 * player string. It builds a Host whose configuration lives in a Configuration folder under the
 * working directory, loads the plugin, then feeds it chat lines from standard input until input
 * ends.
 */
using SharedLibraryCore;
using System;
using System.Collections.Generic;

namespace VoteManager.Example
{
    public static class Program
    {
        // dotnet run --project example -- [--game T6] [--gametype tdm] name[:Level] ...
        public static async System.Threading.Tasks.Task Main(string[] args)
        {
            var players = new List<string>();
            var game = Server.Game.T6;
            var gametype = "tdm";
            for (int i = 0; i < args.Length; i++)
            {
                // The game name parses ignoring case, so "t6" works.
                if (args[i] == "--game")
                    game = Enum.Parse<Server.Game>(args[++i], true);
                else if (args[i] == "--gametype")
                    gametype = args[++i];
                else
                    players.Add(args[i]);
            }

            var host = new Host("Configuration", players, game, gametype);
            await host.LoadAsync();
            await host.RunAsync(Console.In);
        }
    }
}
