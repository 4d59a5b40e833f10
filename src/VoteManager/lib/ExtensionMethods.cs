/*
 * Server helpers for the vote commands: one tells whether a server runs a Zombies game type so map
 * votes can be refused, and the other prompts players who have not voted yet.
 */
using SharedLibraryCore;
using SharedLibraryCore.Interfaces;
using SharedLibraryCore.Commands;
using SharedLibraryCore.Configuration;
using SharedLibraryCore.Database.Models;
using System;
using System.Timers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Data.Models.Client;
using static System.Threading.Tasks.Task;

namespace VoteManager
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Compared against the lowercased game type, so every entry must be lowercase.
        /// </summary>
        static List<string> _ZMGameTypes = new List<string> {
                "zclassic",
                "zstandard",
                "zcleansed",
                "zgrief"
        };

        public static bool IsZombieServer(this Server server)
        {
            // Only T6 servers are checked; any other game returns false even with a matching game
            // type.
            if (server.GameName == Server.Game.T6) // do we *really* care about T4 Zombies?
            {
                if (_ZMGameTypes.Contains(server.Gametype.ToLower()))
                    return true;
            }

            return false;
        }

        // tells every player who has not voted yet about the running vote
        public static void RemindToVote(this Server server)
        {
            // Depends on the plugin resetting every client's vote to Vote.None when a vote ends,
            // so players from an earlier vote are reminded again.
            foreach (var client in server.GetClientsAsList().Where(x =>
                x.GetAdditionalProperty<Vote>("VoteManager_Vote").Equals(Vote.None)))
            {
                client.Tell("Cast your vote now with ^2!y^7 or ^2!n^7 !");
            }
        }
    }
}
