using SharedLibraryCore;
using SharedLibraryCore.Commands;
using SharedLibraryCore.Configuration;
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;
using System.Threading.Tasks;

namespace VoteManager.Commands
{
    class Veto : Command
    {
        public Veto(CommandConfiguration config, ITranslationLookup translationLookup) : base(config, translationLookup)
        {
            Name = "veto";
            Description = "Veto the current vote";
            Alias = "v";
            Permission = EFClient.Permission.Moderator;
            RequiresTarget = false;
        }

        public override Task ExecuteAsync(GameEvent E)
        {
            EFClient origin = E.Origin;
            if (!VoteManager.voteManager.isVoteInProgress(origin.CurrentServer))
            {
                origin.Tell("There is no vote in progress!");
                return Task.CompletedTask;
            }
            origin.Tell("You used your veto right.");
            VoteManager.voteManager?.VetoVote(E.Origin.CurrentServer);
            return Task.CompletedTask;
        }
    }
}
