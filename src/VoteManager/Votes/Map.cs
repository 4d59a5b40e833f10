/*
 * Implements the votemap command as a timed vote to change the server's map, with the same shape
 * as the kick vote. ExecuteAsync only loads or creates its settings. The plugin clones the command
 * and calls HandleCommandEvent, which rejects Zombies servers and unknown maps by throwing,
 * resolves the requested map by name or alias, records the starter's yes, and starts the countdown
 * and optional reminder timers. Timer_Elapsed tallies the votes, issues a map command on a strict
 * majority of connected clients, and raises VoteOver.
 */
using SharedLibraryCore;
using SharedLibraryCore.Interfaces;
using SharedLibraryCore.Commands;
using SharedLibraryCore.Configuration;
using SharedLibraryCore.Database.Models;
using System;
using System.Timers;
using System.Linq;
using System.Threading.Tasks;
using Data.Models.Client;
using static System.Threading.Tasks.Task;
using EFClient = SharedLibraryCore.Database.Models.EFClient;


namespace VoteManager.Votes
{
    class Map : Command, IVote
    {
        #region VARIABLES
        internal Timer timer;
        internal Timer reminderTimer;
        GameEvent gameEvent;
        public static String _Name = "votemap";
        public static String _Alias = "vm";
        /// <summary>
        /// Resolved in HandleCommandEvent and read again when the vote ends to get the map name for
        /// the server command.
        /// </summary>
        private SharedLibraryCore.Map iw4maMap;
        private IConfigurationHandler<mapConfiguration> _configurationHandler;
        private mapConfiguration Config;
        /// <summary>
        /// Set after the first load so ExecuteAsync reads configuration only once per instance.
        /// </summary>
        private bool firstRun;
        #endregion

        #region EVENTS
        public event EventHandler<VoteOverEventArgs> VoteOver;
        #endregion

        #region CONSTRUCTORS
        public Map(CommandConfiguration config, ITranslationLookup translationLookup) : base(config, translationLookup)
        {
            Name = _Name;
            Description = "Starts a vote to switch a map";
            Alias = _Alias;
            Permission = EFClient.Permission.User;
            RequiresTarget = false;
            Arguments = new CommandArgument[]
            {
                new CommandArgument()
                {
                    Name = "Map",
                    Required = true
                }
            };
        }

        #endregion

        /// <summary>
        /// Called by the plugin at load with a null event, which is never read; creates the
        /// mapConfiguration through its interactive prompts if none is saved.
        /// </summary>
        public override Task ExecuteAsync(GameEvent E)
        {
            if (VoteManager.voteManager != null && !firstRun)
            {
                firstRun = !firstRun;
                _configurationHandler = VoteManager.voteManager.configurationHandlerFactory.
                    GetConfigurationHandler<mapConfiguration>("VoteManager_Map");
                if (_configurationHandler.Configuration() == null)
                {
                    _configurationHandler.Set((mapConfiguration)new mapConfiguration().Generate());
                    _configurationHandler.Save();
                }
                Config = _configurationHandler.Configuration();
            }
            return CompletedTask;
        }

        #region CUSTOM_METHODS
        /// <summary>
        /// Each throw here makes the plugin remove its in-progress entry, so every rejection
        /// happens before the timers start.
        /// </summary>
        public Task HandleCommandEvent(GameEvent E)
        {
            if (Config != null && !Config.IsEnabled)
                throw new Exception(Name + " is disabled!");

            gameEvent = E;
            String map = "";
            // Zombies servers are refused outright, before the map lookup and before any vote is
            // recorded.
            if (ExtensionMethods.IsZombieServer(E.Owner))
            {
                var s = "You can't use votemap on ZM servers.";
                E.Origin.Tell($"{Configuration.ChatPrefix()}{s}");
                throw new Exception(s);
            }
            if (!String.IsNullOrWhiteSpace(E.Data))
            {
                E.Origin.CurrentServer.Logger.WriteVerbose($"Map (input) is \"{E.Data}\".");
                map = E.Data.ToLower();
            }
            // Case-insensitive match on either the map's name or its alias, and the first match
            // wins; input matching an alias still resolves to that map's Name for the later
            // command.
            iw4maMap = E.Owner.Maps.Where(x => x.Name.ToLower() == map || x.Alias.ToLower() == map).FirstOrDefault();
            if (iw4maMap == null)
            {
                var s = $"Could not find map {E.Data}.";
                E.Origin.Tell($"{Configuration.ChatPrefix()}{s}");
                throw new Exception(s);
            }
            // Unlike votekick there is no target, so only the starter's vote is preset.
            E.Origin.SetAdditionalProperty("VoteManager_Vote", Vote.Yes);
            E.Origin.Tell($"{Configuration.ChatPrefix()} You automatically voted for yes.");
            E.Owner.Broadcast($"{Configuration.ChatPrefix()}{E.Origin.Name}^7 started a vote to switch to {iw4maMap.Alias}!");
            // Converts seconds to milliseconds, e.g. 90 gives 90000 ms.
            timer = new Timer(Config.TimeToVote * 1000);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
            if (Config.TimeBetweenReminders > 0)
            {
                reminderTimer = new Timer(Config.TimeBetweenReminders * 1000);
                reminderTimer.Elapsed += ReminderTimer_Elapsed;
                reminderTimer.Start();
            }
            E.Owner.Logger.WriteVerbose($"Started timer for {_Name}!");

            // Every player except the starter is prompted.
            foreach (var client in E.Owner.GetClientsAsList().Where(x => !x.Equals(gameEvent.Origin)))
            {
                client.Tell("Cast your vote now with ^2!y^7 or ^2!n^7 !");
            }
            return CompletedTask;
        }
        private void ReminderTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Reminds only while the countdown is still running.
            if (timer.Enabled)
                gameEvent.Owner.RemindToVote();
        }
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var t = sender as Timer;
            Server S = gameEvent.Owner;
            // Stopped on the first tick because the timer repeats by default.
            t.Stop();
            reminderTimer?.Dispose();
            S.Logger.WriteVerbose($"Timer over for {_Name}!");
            var clients = S.Clients.Where(x => x != null);
            int yes = clients.Where(x => x.GetAdditionalProperty<Vote>("VoteManager_Vote").Equals(Vote.Yes)).Count();
            int no = clients.Where(x => x.GetAdditionalProperty<Vote>("VoteManager_Vote").Equals(Vote.No)).Count();
            // This is the share of yes votes among all connected clients, so abstaining counts
            // against the switch: 4 yes out of 8 is 0.5 and fails.
            double result = yes / (double)clients.Count();
            S.Logger.WriteVerbose($"Vote over!");
            S.Logger.WriteVerbose($"Got a total of {clients.Count()} clients!");
            S.Logger.WriteVerbose($"{yes} voted for yes.");
            S.Logger.WriteVerbose($"{no} voted for no.");
            S.Logger.WriteVerbose($"{result.ToString("P")} voted in favor of switching to {gameEvent.Data}!");
            S.Broadcast($"{Configuration.ChatPrefix()} Vote over!");
            S.Broadcast($"{Configuration.ChatPrefix()}{yes} voted for yes.");
            S.Broadcast($"{Configuration.ChatPrefix()}{no} voted for no.");
            if (result > 0.5)
            {
                S.Logger.WriteVerbose("Switching map!");
                S.Broadcast($"{Configuration.ChatPrefix()}Switching map!");
                // Uses the map's Name rather than the typed input or alias; the returned task is
                // not awaited.
                S.ExecuteCommandAsync("map " + iw4maMap.Name);
            }
            // Raised whatever the outcome, so the plugin clears the vote either way.
            VoteOver?.Invoke(this, new VoteOverEventArgs(S, this, result));
            t.Close();
            t.Dispose();
        }
        public void Cancel(VoteCancelled reason)
        {
            timer.Stop();
            reminderTimer?.Dispose();
            timer.Close();
            timer.Dispose();
        }
        /// <summary>
        /// Shallow copy; the clone shares the loaded Config.
        /// </summary>
        public IVote Clone() => (IVote)MemberwiseClone();
        #endregion

    }

    #region CUSTOM_CLASSES
    class mapConfiguration : IBaseConfiguration
    {
        public bool IsEnabled { get; set; }
        public int TimeToVote { get; set; }
        public int TimeBetweenReminders { get; set; }

        public IBaseConfiguration Generate()
        {
            IsEnabled = SharedLibraryCore.Utilities.PromptBool("Enable map votes?");
            TimeToVote = SharedLibraryCore.Utilities.PromptInt("Time to vote for maps?", null, 30, 120, 90);
            // Capped at half of TimeToVote using integer division; 0 disables reminders.
            TimeBetweenReminders = SharedLibraryCore.Utilities.PromptInt("Time between reminders about a running map vote?", "0 = Disable | max is TimeToVote / 2", 0, TimeToVote / 2);

            return this;
        }

        public string Name() => "VoteManager_Map";
    }
    #endregion
}
