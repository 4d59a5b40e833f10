using SharedLibraryCore;
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;
using System;
using System.Threading.Tasks;

namespace VoteManager
{
    public enum Vote
    {
        None,
        Yes,
        No
    }

    public interface IVote
    {
        event EventHandler<VoteOverEventArgs> VoteOver;

        Task HandleCommandEvent(GameEvent E);
        void Cancel(VoteCancelled reason);
    }

    public enum VoteCancelled
    {
        veto
    }
}
