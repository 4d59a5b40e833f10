// Stands in for IW4MAdmin's Server, Map and GameEvent. The game server behind it is not rebuilt:
// what the game or the host would get is written to Output, one line each.
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SharedLibraryCore
{
    public class Server
    {
        public enum Game
        {
            IW4,
            T6
        }

        public Server(TextWriter output = null)
        {
            Output = output ?? Console.Out;
            Logger = new Logger(Output);
        }

        public TextWriter Output { get; }
        public ILogger Logger { get; }
        public long EndPoint { get; set; }
        public string Hostname { get; set; }
        public Game GameName { get; set; }
        public string Gametype { get; set; }
        public List<Map> Maps { get; } = new List<Map>();
        public List<EFClient> Clients { get; } = new List<EFClient>();
        public List<IPlugin> Plugins { get; } = new List<IPlugin>();
        public int ClientNum => Clients.Count(client => client != null);

        public List<EFClient> GetClientsAsList() => Clients.Where(client => client != null).ToList();

        public void Broadcast(string message) => Output.WriteLine($"[broadcast] {message}");

        public async Task ExecuteEvent(GameEvent gameEvent)
        {
            Output.WriteLine($"[event {(int)gameEvent.Type} {gameEvent.Subtype}] {gameEvent.Extra}");
            foreach (var plugin in Plugins)
            {
                await plugin.OnEventAsync(gameEvent, this);
            }
        }
    }

    public class Map
    {
        public string Name { get; set; }
        public string Alias { get; set; }
    }

    public class GameEvent
    {
        public enum EventType
        {
            Command
        }

        public EventType Type { get; set; }
        public EFClient Origin { get; set; }
        public EFClient Target { get; set; }
        public Server Owner { get; set; }
        public string Data { get; set; }
        public object Extra { get; set; }
        public bool IsRemote { get; set; }
        public string Subtype { get; set; }
    }

    public class Logger : ILogger
    {
        private readonly TextWriter _output;

        public Logger(TextWriter output) => _output = output;

        public void WriteVerbose(string message) => _output.WriteLine($"[verbose] {message}");
    }
}
