using SharedLibraryCore;
using SharedLibraryCore.Commands;
using SharedLibraryCore.Configuration;
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace VoteManager.Votes
{
    class Skip : Command, IVote
    {
        public static string _Name = "voteskip";
        public static string _Alias = "vs";

        public event EventHandler<VoteOverEventArgs> VoteOver;

        internal Timer timer;
        internal Timer reminderTimer;
        GameEvent gameEvent;

        private IConfigurationHandler<skipConfiguration> _configurationHandler;

        private skipConfiguration Config;
        private bool firstRun = false;

        public Skip(CommandConfiguration config, ITranslationLookup translationLookup) : base(config, translationLookup)
        {
            Name = _Name;
            Description = "Starts a vote to skip a map";
            Alias = _Alias;
            Permission = EFClient.Permission.Flagged;
            RequiresTarget = false;
        }

        public override Task ExecuteAsync(GameEvent E)
        {
            if (VoteManager.voteManager != null && !firstRun)
            {
                firstRun = !firstRun;

                _configurationHandler =
                    VoteManager
                    .voteManager
                    .configurationHandlerFactory
                    .GetConfigurationHandler<skipConfiguration>("VoteManager_Skip");

                if (_configurationHandler.Configuration() == null)
                {
                    _configurationHandler.Set((skipConfiguration)new skipConfiguration().Generate());
                    _configurationHandler.Save();
                }

                Config = _configurationHandler.Configuration();
            }

            return Task.CompletedTask;
        }

        public Task HandleCommandEvent(GameEvent E)
        {
            if (Config != null && !Config.IsEnabled)
            {
                throw new Exception(Name + " is disabled!");
            }

            gameEvent = E;
            E.Origin.SetAdditionalProperty("VoteManager_Vote", Vote.Yes);
            E.Origin.Tell(Configuration.ChatPrefix() + "You automatically voted for yes.");
            E.Owner.Broadcast(Configuration.ChatPrefix() + E.Origin.Name + "^7 started a vote to skip this map!");
            timer = new Timer(Config.TimeToVote * 1000);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
            if (Config.TimeBetweenReminders > 0)
            {
                reminderTimer = new Timer(Config.TimeBetweenReminders * 1000);
                reminderTimer.Elapsed += ReminderTimer_Elapsed;
                reminderTimer.Start();
            }
            E.Owner.Logger.WriteVerbose("Started timer for " + Skip._Name + "!");
            foreach (EFClient client in E.Owner.GetClientsAsList().Where(x => !x.Equals(gameEvent.Origin)))
            {
                client.Tell("Cast your vote now with ^2!y^7 or ^2!n^7 !");
            }

            return Task.CompletedTask;
        }

        private void ReminderTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (timer.Enabled)
            {
                gameEvent.Owner.RemindToVote();
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var timer = sender as Timer;
            Server server = gameEvent.Owner;
            timer.Stop();
            reminderTimer?.Dispose();
            server.Logger.WriteVerbose("Timer over for " + Skip._Name + "!");
            var clients = server.Clients.Where(x => x != null);
            int yes = clients.Where(x => x.GetAdditionalProperty<Vote>("VoteManager_Vote").Equals(Vote.Yes)).Count();
            int no = clients.Where(x => x.GetAdditionalProperty<Vote>("VoteManager_Vote").Equals(Vote.No)).Count();
            double percentage = yes / (double)clients.Count();
            server.Logger.WriteVerbose("Vote over!");
            server.Logger.WriteVerbose($"Got a total of {clients.Count()} clients!");
            server.Logger.WriteVerbose($"{yes} voted for yes.");
            server.Logger.WriteVerbose($"{no} voted for no.");
            server.Logger.WriteVerbose($"{percentage.ToString("P")} voted in favor skipping this map!");

            server.Broadcast(Configuration.ChatPrefix() + " Vote over!");
            server.Broadcast($"{Configuration.ChatPrefix()}{yes} voted for yes.");
            server.Broadcast($"{Configuration.ChatPrefix()}{no} voted for no.");

            if (percentage > 0.5)
            {
                server.Logger.WriteVerbose("Skipping map!");
                server.Broadcast(Configuration.ChatPrefix() + "Skipping map!");
                Utilities.ExecuteCommandAsync(server, "map_rotate");
            }

            VoteOver?.Invoke(this, new VoteOverEventArgs(server, this, percentage));
            timer.Close();
            timer.Dispose();
        }

        public void Cancel(VoteCancelled reason)
        {
            timer.Stop();
            reminderTimer?.Dispose();
            timer.Close();
            timer.Dispose();
        }

        public IVote Clone() => (IVote)MemberwiseClone();
    }

    class skipConfiguration : IBaseConfiguration
    {
        public bool IsEnabled { get; set; }
        public int TimeToVote { get; set; }
        public int TimeBetweenReminders { get; set; }

        public IBaseConfiguration Generate()
        {
            IsEnabled = Utilities.PromptBool("Enable skip map votes?", null, true);
            TimeToVote = Utilities.PromptInt("Time to vote to skip maps?", null, 30, 120, 90);
            TimeBetweenReminders = Utilities.PromptInt("Time between reminders about a running skip vote?", "0 = Disable | max is TimeToVote/2", 0, TimeToVote / 2);
            return this;
        }

        public string Name() => "VoteManager_Skip";
    }
}
