using SharedLibraryCore;
using SharedLibraryCore.Commands;
using SharedLibraryCore.Configuration;
using SharedLibraryCore.Database.Models;
using System.Threading.Tasks;
using SharedLibraryCore.Interfaces;
using System.Linq;

namespace VoteManager.Commands
{
    class Yes : Command
    {
        public Yes(CommandConfiguration config, ITranslationLookup translationLookup) : base(config, translationLookup)
        {
            Name = "yes";
            Description = "Vote yes";
            Alias = "y";
            Permission = EFClient.Permission.Flagged;
            RequiresTarget = false;
        }

        public override Task ExecuteAsync(GameEvent E)
        {
            EFClient origin = E.Origin;
            if (origin.IsBot)
            {
                origin.Tell("Bots can't vote :/");
                return Task.CompletedTask;
            }
            if (E.IsRemote)
            {
                origin.Tell("You can't vote from the webinterface!");
                return Task.CompletedTask;
            }
            if (!VoteManager.voteManager.isVoteInProgress(origin.CurrentServer))
            {
                origin.Tell("There is no vote in progress!");
                return Task.CompletedTask;
            }
            origin.SetAdditionalProperty("VoteManager_Vote", Vote.Yes);
            origin.Tell("You voted for yes.");
            return Task.CompletedTask;
        }
    }
}
