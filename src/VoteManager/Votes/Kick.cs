/*
 * Implements the votekick command as a timed vote. The command object itself only loads its own
 * settings when ExecuteAsync runs. The plugin's event handler clones it and calls
 * HandleCommandEvent on the copy, which records the starter's yes and the target's no, announces
 * the vote, and starts a countdown timer plus an optional reminder timer. When the countdown
 * fires, Timer_Elapsed counts the per-client vote property, kicks the target on a strict majority
 * of all connected clients, and raises VoteOver so the plugin can clear its vote state. Cancel
 * stops the countdown before it fires, so VoteOver is not raised.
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
using Data.Models;
using Data.Models.Client;
using static System.Threading.Tasks.Task;
using EFClient = SharedLibraryCore.Database.Models.EFClient;


namespace VoteManager.Votes
{
    class Kick : Command, IVote
    {
        #region VARIABLES
        #endregion

        #region CUSTOM_VARIABLES
        /// <summary>
        /// Countdown for the whole vote, created anew in HandleCommandEvent and stopped on its
        /// first tick so the vote is tallied once.
        /// </summary>
        internal Timer timer;
        /// <summary>
        /// Only created when reminders are enabled, which is why it is disposed with
        /// null-conditional calls.
        /// </summary>
        internal Timer reminderTimer;
        EFClient target;
        EFClient origin;
        GameEvent gameEvent;
        public static String _Name = "votekick";
        public static String _Alias = "vk";
        private IConfigurationHandler<kickConfiguration> _configurationHandler;
        private kickConfiguration Config;
        /// <summary>
        /// Flips to true after the first ExecuteAsync that runs with the plugin loaded, so
        /// configuration is loaded once per command instance.
        /// </summary>
        private bool firstRun;
        #endregion

        #region EVENTS
        public event EventHandler<VoteOverEventArgs> VoteOver;
        #endregion

        #region CONSTRUCTORS
        public Kick(CommandConfiguration config, ITranslationLookup translationLookup) : base(config, translationLookup)
        {
            Name = _Name;
            Description = "Starts a vote to remove a player";
            Alias = _Alias;
            Permission = EFClient.Permission.User;
            RequiresTarget = true;
            Arguments = new CommandArgument[]
            {
                new CommandArgument
                {
                    Name = _translationLookup["COMMANDS_ARGS_PLAYER"],
                    Required = true
                },
                new CommandArgument
                {
                    Name = _translationLookup["COMMANDS_ARGS_REASON"],
                    Required = VoteManager.voteManager?.Config?.RequireReason ?? true
                }
            };
        }
        #endregion

        /// <summary>
        /// Starts no vote. The plugin calls this once at load with a null event to read or create
        /// the kickConfiguration, and clones made later share the loaded Config reference. The
        /// event is never read, which is why null works.
        /// </summary>
        public override Task ExecuteAsync(GameEvent E)
        {
            if (VoteManager.voteManager != null && !firstRun)
            {
                firstRun = !firstRun;
                _configurationHandler = VoteManager.voteManager.configurationHandlerFactory.
                    GetConfigurationHandler<kickConfiguration>("VoteManager_Kick");
                if (_configurationHandler.Configuration() == null)
                {
                    _configurationHandler.Set((kickConfiguration)new kickConfiguration().Generate());
                    _configurationHandler.Save();
                }
                Config = _configurationHandler.Configuration();
            }
            return CompletedTask;
        }

        #region CUSTOM_METHODS
        /// <summary>
        /// Runs on a clone. Throwing here makes the plugin drop its in-progress entry, so the
        /// disabled check must stay before any state is set.
        /// </summary>
        public Task HandleCommandEvent(GameEvent E)
        {
            if (Config != null && !Config.IsEnabled)
                throw new Exception(Name + " is disabled!");

            gameEvent = E;
            target = E.Target;
            // Votes live as per-client properties that Timer_Elapsed later counts; the target
            // starts as a no and the starter as a yes.
            target.SetAdditionalProperty("VoteManager_Vote", Vote.No);
            target.Tell(Configuration.ChatPrefix() + "You automatically voted for no.");
            origin = E.Origin;
            E.Origin.SetAdditionalProperty("VoteManager_Vote", Vote.Yes);
            E.Origin.Tell(Configuration.ChatPrefix() + "You automatically voted for yes.");

            if (!String.IsNullOrWhiteSpace(E.Data))
                E.Owner.Broadcast(
                    $"{Configuration.ChatPrefix()}{E.Origin.Name}^7 started a vote to kick {target.Name}^7 for: {E.Data}");
            else
                E.Owner.Broadcast(
                    $"{Configuration.ChatPrefix()}{E.Origin.Name}^7 started a vote to kick {target.Name}");
            // Converts seconds to milliseconds, e.g. a TimeToVote of 90 gives 90000 ms.
            timer = new Timer(Config.TimeToVote * 1000);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
            if (Config.TimeBetweenReminders > 0)
            {
                reminderTimer = new Timer(Config.TimeBetweenReminders * 1000);
                reminderTimer.Elapsed += ReminderTimer_Elapsed;
                reminderTimer.Start();
            }
            E.Owner.Logger.WriteVerbose($"Started timer for {_Name} against {target.Name} for {E.Data}!");

            // The starter and the target have already voted, so only the other players are
            // prompted.
            foreach (var client in E.Owner.GetClientsAsList().Where(x =>
                !x.Equals(gameEvent.Origin) && !x.Equals(gameEvent.Target)))
            {
                client.Tell("Cast your vote now with ^2!y^7 or ^2!n^7 !");
            }
            return CompletedTask;
        }
        private void ReminderTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Skips the reminder once the countdown has been stopped.
            if (timer.Enabled)
                gameEvent.Owner.RemindToVote();
        }
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var t = sender as Timer;
            Server S = gameEvent.Owner;
            // System.Timers.Timer repeats by default, so stopping on the first tick keeps the
            // tally from running again.
            t.Stop();
            reminderTimer?.Dispose();
            S.Logger.WriteVerbose($"Timer over for {_Name} against {target.Name}!");
            var clients = S.Clients.Where(x => x != null);
            int yes = clients.Where(x => x.GetAdditionalProperty<Vote>("VoteManager_Vote").Equals(Vote.Yes)).Count();
            int no = clients.Where(x => x.GetAdditionalProperty<Vote>("VoteManager_Vote").Equals(Vote.No)).Count();
            // Abstainers count in the denominator: with 10 connected clients, 5 yes gives 0.5,
            // which does not pass, while 6 yes gives 0.6 and kicks.
            double result = yes / (double)clients.Count();
            S.Logger.WriteVerbose($"Vote over!");
            S.Logger.WriteVerbose($"Got a total of {clients.Count()} clients!");
            S.Logger.WriteVerbose($"{yes} voted for yes.");
            S.Logger.WriteVerbose($"{no} voted for no.");
            S.Logger.WriteVerbose($"{result.ToString("P")} voted in favor of kicking {target.Name}");
            S.Broadcast($"{Configuration.ChatPrefix()} Vote over!");
            S.Broadcast($"{Configuration.ChatPrefix()}{yes} voted for yes.");
            S.Broadcast($"{Configuration.ChatPrefix()}{no} voted for no.");
            if (result > 0.5)
            {
                S.Logger.WriteVerbose("Kicking " + target.Name + "!");
                String reason = "You got voted out.";
                if (!String.IsNullOrWhiteSpace(gameEvent.Data))
                    reason += " - " + gameEvent.Data;
                S.Broadcast($"{Configuration.ChatPrefix()}Kicking {target.Name}^7!");

                EFClient iw4maClient = Utilities.IW4MAdminClient(S);
                // The automated offense text describing the vote is attached to the admin client,
                // which is then passed as the kicker.
                iw4maClient.AdministeredPenalties = new List<EFPenalty>
                {
                    new EFPenalty
                    {
                        AutomatedOffense =
                        $"Vote Started by {origin.ToString()} - {yes + no} votes out of {clients.Count()} players ({result.ToString("P")}) - Reason is: \"{gameEvent.Data}\"."
                    }
                };

                target.Kick(reason, iw4maClient);
                // The message passes @{target} and @{origin} as literal text, not as interpolated
                // values.
                VoteManager.voteManager?.notifyYADB("Kicked player @{target} after a successful vote started from @{origin}", "Vote kicked " + target.Name, gameEvent.Data, ":pencil:", S, origin, target);
            }
            // Raised whether or not the vote passed; in response the plugin clears the in-progress
            // entry and every client's vote.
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
        /// Shallow copy: the clone shares Config and the handler, and gets its own timers and vote
        /// fields once HandleCommandEvent assigns them.
        /// </summary>
        public IVote Clone() => (IVote)MemberwiseClone();
        #endregion

    }

    #region CUSTOM_CLASSES
    /// <summary>
    /// Settings read by Kick, saved under their own name separate from the plugin-wide settings.
    /// </summary>
    class kickConfiguration : IBaseConfiguration
    {
        public bool IsEnabled { get; set; }
        public int TimeToVote { get; set; }
        public int TimeBetweenReminders { get; set; }

        public IBaseConfiguration Generate()
        {
            IsEnabled = SharedLibraryCore.Utilities.PromptBool("Enable votekicks?");
            TimeToVote = SharedLibraryCore.Utilities.PromptInt("Time to vote on kicks?", null, 30, 120, 90);
            // The upper bound is half the vote time using integer division, e.g. a TimeToVote of
            // 91 allows reminders of at most 45 seconds; 0 turns reminders off.
            TimeBetweenReminders = SharedLibraryCore.Utilities.PromptInt("Time between reminders about a running kick vote?", "0 = Disable | max is TimeToVote/2", 0, TimeToVote/2);

            return this;
        }

        public string Name() => "VoteManager_Kick";
    }
    #endregion
}
