/*
 * Plugin entry point that owns the vote lifecycle for every server. At load it reads or creates
 * its settings, publishes itself through a static field so vote commands can reach the
 * configuration factory and notifyYADB, and runs each vote command once so it loads its own
 * settings. OnEventAsync intercepts vote command events, enforces the player minimum, one vote per
 * server and the permission rule, then starts a clone of the command. A vote leaves the per-server
 * table when it ends through VoteOver, fails to start or is vetoed; the end and veto paths also
 * reset every client's vote.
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
using System.Text;
using System.Threading.Tasks;
using Data.Models.Client;
using static System.Threading.Tasks.Task;
using VoteManager.Votes;
using System.IO;
using System.Text.Json;
using System.Reflection;
using EFClient = SharedLibraryCore.Database.Models.EFClient;

namespace VoteManager
{
    /// <summary>
    /// Passed with VoteOver; result is the share of yes votes among connected clients, from 0 to 1.
    /// </summary>
    public class VoteOverEventArgs : EventArgs
    {
        public Server server { get; set; }
        public IVote vote { get; set; }
        public double result { get; set; }

        public VoteOverEventArgs(Server server, IVote vote, double result)
        {
            this.server = server;
            this.vote = vote;
            this.result = result;
        }
    }

    public class VoteManager : IPlugin
    {
        internal Configuration Config;
        private readonly IConfigurationHandler<Configuration> _configurationHandler;
        internal readonly IConfigurationHandlerFactory configurationHandlerFactory;

        public string Name => "Vote Manager";
        /// <summary>
        /// Major plus Minor divided by ten, e.g. version 1.2 gives 1.2, but 1.12 gives 2.2.
        /// </summary>
        public float Version =>
                Assembly.GetExecutingAssembly().GetName().Version.Major + Assembly.GetExecutingAssembly().GetName().Version.Minor / 10.0f;
        string IPlugin.Author => "[CLN] Sample Author";
        /// <summary>
        /// Holds at most one running vote per server, keyed by the server's endpoint.
        /// </summary>
        Dictionary<long, IVote> _VoteInProgress = new Dictionary<long, IVote>();
        /// <summary>
        /// Static handle used by the vote commands; it is assigned in both the constructor and
        /// OnLoadAsync.
        /// </summary>
        internal static VoteManager voteManager;

        internal bool isVoteInProgress(Server server)
        {
            return _VoteInProgress.ContainsKey(server.EndPoint);
        }

        public VoteManager(IConfigurationHandlerFactory configurationHandlerFactory)
        {
            _configurationHandler = configurationHandlerFactory.GetConfigurationHandler<Configuration>("VoteManager");
            this.configurationHandlerFactory = configurationHandlerFactory;
            voteManager = this;
        }

        public Task OnEventAsync(GameEvent gameEvent, Server server)
        {
            if (gameEvent.Type == GameEvent.EventType.Command)
            {
                var cmd = gameEvent.Extra as Command;
                // A vote command's own ExecuteAsync starts nothing; this is where the vote
                // actually begins.
                if (cmd is IVote) // Vote initiated
                {
                    // Compares against the server's current client count.
                    if (server.ClientNum < Config.MinPlayers && !Configuration.isDebug())
                    {
                        gameEvent.Origin.Tell(
                            $"{Configuration.ChatPrefix()}Sorry, there are not enough players to start a vote. (Min.: {Config.MinPlayers})");
                        return CompletedTask;
                    }
                    if (_VoteInProgress.ContainsKey(server.EndPoint))
                    {
                        gameEvent.Origin.Tell($"{Configuration.ChatPrefix()}Sorry, there is already another vote in progress.");
                        return CompletedTask;
                    }
                    // The starter may not target a player with a higher permission level, except a
                    // target at Console level.
                    if (gameEvent.Target != null && gameEvent.Target.Level > gameEvent.Origin.Level && gameEvent.Target.Level != EFClient.Permission.Console)
                    {
                        gameEvent.Origin.Tell($"{Configuration.ChatPrefix()}Sorry, you can not vote against players with higher permissions.");
                        return CompletedTask;
                    }
                    // A clone is started so the registered command instance keeps no per-vote
                    // state.
                    StartVote((cmd as IVote).Clone(), server, gameEvent);
                    server.Logger.WriteVerbose($"{Configuration.ChatPrefix()}{gameEvent.Type.ToString()} of {gameEvent.Origin.Name}");
                }
            }
            return CompletedTask;
        }

        private void StartVote(IVote vote, Server server, GameEvent E)
        {
            // Registered before HandleCommandEvent runs, and removed again if that call throws.
            _VoteInProgress.Add(server.EndPoint, vote);
            try
            {
                // HandleCommandEvent throws before returning its task, so a rejection reaches the
                // catch as the original exception, and its message is logged.
                vote.HandleCommandEvent(E).Wait();
                // Removing first keeps the handler from being attached twice to the same vote.
                vote.VoteOver -= Vote_VoteOver;
                vote.VoteOver += Vote_VoteOver;
            }
            catch (Exception e)
            {
                server.Logger.WriteVerbose($"{Configuration.ChatPrefix()}failed to start {vote.ToString()}!");
                server.Logger.WriteVerbose($"{Configuration.ChatPrefix()} {e.Message}");
                _VoteInProgress.Remove(server.EndPoint);
            }
        }

        private void Vote_VoteOver(object sender, VoteOverEventArgs e)
        {
            e.server.Logger.WriteVerbose($"[VM] Removing Vote in Progress from {e.server.Hostname}");
            // Clearing every client's vote lets the next vote start from Vote.None for everyone.
            _VoteInProgress.Remove(e.server.EndPoint);
            foreach (var x in e.server.Clients)
            {
                x?.SetAdditionalProperty("VoteManager_Vote", Vote.None);
            }
        }

        internal void VetoVote(Server server)
        {
            // Cancel stops the countdown so VoteOver never fires; this method does the cleanup
            // that VoteOver would otherwise do.
            _VoteInProgress.GetValueOrDefault(server.EndPoint)?.Cancel(VoteCancelled.veto);
            _VoteInProgress.Remove(server.EndPoint);
            server.Clients.Where(x => x != null).ToList().ForEach(x => x.SetAdditionalProperty("VoteManager_Vote", Vote.None));
            server.Broadcast("Vote cancelled by an admin!");
        }

        public Task OnLoadAsync(IManager manager)
        {
            if (_configurationHandler.Configuration() == null)
            {
                _configurationHandler.Set((Configuration)new Configuration().Generate());
                _configurationHandler.Save();
            }
            Config = _configurationHandler.Configuration();

            var plugin = GetType().Assembly;
            // The version string is the assembly version plus the GitHash metadata value when the
            // assembly carries one.
            string version = $"{plugin.GetName().Version}+{plugin.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attr => attr.Key == "GitHash")?.Value}";
            string logText = $"Loaded {Name} ({version}) by {((IPlugin)this).Author} in IW4MAdmin ({manager.Version})!";
            manager.GetLogger(0).WriteVerbose(logText);

            if (Configuration.isDebug())
                Console.WriteLine($"{Configuration.ChatPrefix()}THIS IS A   D E B U G   BUILD!");

            voteManager = this;
            // Runs each vote command with a null event so it loads its own configuration;
            // voteManager must be set first because that method reads it.
            foreach (var x in manager.GetCommands())
            {
                if (x is IVote)
                    x.ExecuteAsync(null);
            }

            return CompletedTask;
        }

        public Task OnTickAsync(Server S) =>
            CompletedTask;

        public Task OnUnloadAsync() =>
            CompletedTask;

        /// <summary>
        /// Raises a custom game event whose Extra is a JSON object with the title, message, reason
        /// and icon.
        /// </summary>
        public Task notifyYADB(string message, string title, string reason, string icon, Server S, EFClient OriginClient, EFClient TargetClient)
        {
            string msg = "";
            using (var str = new MemoryStream()) {
                using (Utf8JsonWriter utf8JsonWriter = new Utf8JsonWriter(str, new JsonWriterOptions ()))
                {
                    utf8JsonWriter.WriteStartObject();
                    utf8JsonWriter.WriteString("title", title);
                    utf8JsonWriter.WriteString("message", message);
                    utf8JsonWriter.WriteString("reason", reason);
                    utf8JsonWriter.WriteString("icon", icon);
                    utf8JsonWriter.WriteEndObject();
                }
                // Read after the writer is disposed, because disposing flushes its buffered output
                // into the stream.
                msg = Encoding.UTF8.GetString(str.ToArray());
            }

            // The JSON travels in Extra under the YADB-Embed subtype, with the origin and target
            // clients attached.
            GameEvent yadbEvent = new GameEvent {
                Origin = OriginClient, Target = TargetClient, Owner = S,
                Type = (GameEvent.EventType)305,
                Subtype = "YADB-Embed", Extra = msg
            };
            S.ExecuteEvent(yadbEvent);
            return CompletedTask;
        }
    }
}
