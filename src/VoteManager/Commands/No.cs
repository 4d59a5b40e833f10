using SharedLibraryCore;
using SharedLibraryCore.Commands;
using SharedLibraryCore.Configuration;
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;
using System.Linq;
using System.Threading.Tasks;

namespace VoteManager.Commands
{
    class No : Command
    {
        public No(CommandConfiguration config, ITranslationLookup translationLookup) : base(config, translationLookup)
        {
            Name = "no";
            Description = "Vote no";
            Alias = "n";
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
            origin.SetAdditionalProperty("VoteManager_Vote", Vote.No);
            origin.Tell("You voted for no.");
            return Task.CompletedTask;
        }
    }
}
