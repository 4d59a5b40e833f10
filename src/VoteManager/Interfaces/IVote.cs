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
        IVote Clone(); // the command is shared by all servers: each vote runs on a copy with its own timer and event
    }

    public enum VoteCancelled
    {
        veto
    }
}
