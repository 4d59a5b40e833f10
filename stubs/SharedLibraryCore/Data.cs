// Stands in for IW4MAdmin's client and penalty models: only the members Vote Manager uses.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Data.Models
{
    public class EFPenalty
    {
        public string AutomatedOffense { get; set; }
    }
}

namespace Data.Models.Client
{
    public class EFClient
    {
        public enum Permission
        {
            Flagged,
            User,
            Moderator,
            Console
        }

        public string Name { get; set; }
        public Permission Level { get; set; }
        public ICollection<EFPenalty> AdministeredPenalties { get; set; }
    }
}

namespace SharedLibraryCore.Database.Models
{
    public class EFClient : Data.Models.Client.EFClient
    {
        private readonly ConcurrentDictionary<string, object> _additionalProperties = new ConcurrentDictionary<string, object>();

        public bool IsBot { get; set; }
        public Server CurrentServer { get; set; }

        // the game server is not rebuilt: the output says what the player would read
        public void Tell(string message) => CurrentServer.Output.WriteLine($"[tell {Name}] {message}");

        /// <summary>
        /// Unlike IW4MAdmin, whose Kick goes through the game server, this stub writes a line and
        /// nulls the player's Clients slot at once, dropping the player from GetClientsAsList.
        /// </summary>
        public Task Kick(string reason, EFClient origin)
        {
            var offences = string.Join("; ", origin.AdministeredPenalties?.Select(penalty => penalty.AutomatedOffense) ?? new string[0]);
            CurrentServer.Output.WriteLine($"[kick {Name}] {reason} (by {origin.Name}: {offences})");
            CurrentServer.Clients[CurrentServer.Clients.IndexOf(this)] = null;
            return Task.CompletedTask;
        }

        public void SetAdditionalProperty(string name, object value) => _additionalProperties[name] = value;

        public T GetAdditionalProperty<T>(string name) =>
            _additionalProperties.TryGetValue(name, out var value) ? (T)value : default;

        public override string ToString() => Name;
    }
}
