/*
 * Stands in for the IW4MAdmin host around one plugin instance. The constructor creates the plugin
 * with its configuration read from a folder, one server with three maps, and one client for each
 * "name[:Level]" string. LoadAsync must finish before any line is executed, because GetCommands
 * builds the command objects on its first call and caches them. RunAsync reads input to its end
 * and hands each line to ExecuteAsync. ExecuteAsync finds the speaker and the command, checks
 * permission, argument count and target, then runs the command and passes the same event to the
 * plugin's OnEventAsync. Every rejection goes back to the speaker through Tell.
 */
using SharedLibraryCore;
using SharedLibraryCore.Configuration;
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VoteManager.Example
{
    /// <summary>
    /// Does IW4MAdmin's part for the example: creates the plugin, its commands and one server,
    /// loads the plugin and turns chat lines "player: !command ..." into command events.
    /// </summary>
    public class Host : IManager, ITranslationLookup
    {
        /// <summary>
        /// Stays null until the first GetCommands call fills it; later calls return the same list.
        /// </summary>
        private IList<IManagerCommand> _commands;

        public Server Server { get; }
        public IPlugin Plugin { get; }
        public string Version => "example host";

        public Host(string configurationFolder, IEnumerable<string> players, Server.Game game = Server.Game.T6, string gametype = "tdm", TextWriter output = null)
        {
            Plugin = new VoteManager(new ConfigurationHandlerFactory(configurationFolder));
            Server = new Server(output) { EndPoint = 1, Hostname = "Example server", GameName = game, Gametype = gametype };
            Server.Plugins.Add(Plugin);
            Server.Maps.Add(new Map { Name = "mp_raid", Alias = "Raid" });
            Server.Maps.Add(new Map { Name = "mp_hijacked", Alias = "Hijacked" });
            Server.Maps.Add(new Map { Name = "mp_nuketown_2020", Alias = "Nuketown 2025" });
            // Splits each string on ':', so "alice:Moderator" gives name alice at level Moderator
            // (parsed ignoring case) and "bob" gives User; an unrecognised level name makes
            // Enum.Parse throw.
            foreach (var player in players.Select(x => x.Split(':')))
            {
                Server.Clients.Add(new EFClient
                {
                    Name = player[0],
                    Level = player.Length > 1 ? Enum.Parse<EFClient.Permission>(player[1], true) : EFClient.Permission.User,
                    CurrentServer = Server
                });
            }
        }

        /// <summary>
        /// Returns "player" for COMMANDS_ARGS_PLAYER and "reason" for every other key.
        /// </summary>
        public string this[string key] => key == "COMMANDS_ARGS_PLAYER" ? "player" : "reason";

        /// <summary>
        /// Every serverId gets the logger of the one server.
        /// </summary>
        public ILogger GetLogger(long serverId) => Server.Logger;

        // created on the first call, after the plugin has loaded its configuration
        public IList<IManagerCommand> GetCommands() => _commands ??= typeof(VoteManager).Assembly.GetTypes()
            .Where(type => type.IsSubclassOf(typeof(Command)))
            .Select(type => (IManagerCommand)Activator.CreateInstance(type, new CommandConfiguration(), this))
            .ToList();

        /// <summary>
        /// Hands this host to the plugin as its manager; it must be awaited before RunAsync or
        /// ExecuteAsync.
        /// </summary>
        public Task LoadAsync() => Plugin.OnLoadAsync(this);

        public async Task RunAsync(TextReader input)
        {
            string line;
            // Each line is awaited before the next is read, so commands run one at a time until
            // ReadLineAsync returns null at end of input.
            while ((line = await input.ReadLineAsync()) != null)
                await ExecuteAsync(line);
        }

        public async Task ExecuteAsync(string line)
        {
            // A count of 2 splits only at the first colon: "alice: !vk bob camping" gives "alice"
            // and " !vk bob camping", and any later colon stays in the message.
            var parts = line.Split(':', 2);
            // Matches the whole name, ignoring case, among the non-null client slots only.
            var origin = Server.GetClientsAsList().FirstOrDefault(x => x.Name.Equals(parts[0].Trim(), StringComparison.OrdinalIgnoreCase));
            // A line with an unknown speaker, with no colon, or whose message does not start with
            // "!" is dropped without a reply.
            if (origin == null || parts.Length < 2 || !parts[1].Trim().StartsWith("!"))
                return;

            // "!vk bob  camping" becomes [vk, bob, camping]; RemoveEmptyEntries keeps repeated
            // spaces from adding empty words.
            var words = parts[1].Trim().Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            // The words.Count guard makes a bare "!" an unknown command; the first command whose
            // name or alias matches wins.
            var command = GetCommands().Cast<Command>().FirstOrDefault(x => words.Count > 0 &&
                (x.Name.Equals(words[0], StringComparison.OrdinalIgnoreCase) || x.Alias.Equals(words[0], StringComparison.OrdinalIgnoreCase)));
            if (command == null)
            {
                origin.Tell("You entered an unknown command");
                return;
            }
            // Compares by enum order, Flagged < User < Moderator < Console.
            if (origin.Level < command.Permission)
            {
                origin.Tell("You do not have access to that command");
                return;
            }
            // Compares the words after the command word with the required arguments: with two
            // required arguments, "!vk bob" gives 1 < 2 and gets the usage reply.
            if (words.Count - 1 < command.Arguments.Count(x => x.Required))
            {
                origin.Tell($"Not enough arguments supplied! Usage: !{command.Alias} {string.Join(" ", command.Arguments.Select(x => $"<{x.Name}>"))}");
                return;
            }

            EFClient target = null;
            // Drops the command word, so words now holds only arguments.
            words.RemoveAt(0);
            if (command.RequiresTarget)
            {
                // Takes the first client whose name contains the word, so "bo" finds bob; the
                // speaker can match as well.
                target = Server.GetClientsAsList().FirstOrDefault(x => words.Count > 0 && x.Name.Contains(words[0], StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    origin.Tell("No player found matching that name");
                    return;
                }
                // Removing the target word leaves only the rest, e.g. "camping", for Data.
                words.RemoveAt(0);
            }

            var gameEvent = new GameEvent
            {
                Type = GameEvent.EventType.Command,
                Origin = origin,
                Target = target,
                Owner = Server,
                Data = string.Join(" ", words),
                Extra = command
            };
            await command.ExecuteAsync(gameEvent);
            // Runs after the command itself and reaches only this host's plugin, not through
            // Server.ExecuteEvent.
            await Plugin.OnEventAsync(gameEvent, Server);
        }
    }
}
