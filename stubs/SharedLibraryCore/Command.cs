// Stands in for IW4MAdmin's Command base class and the interfaces a plugin is given.
using SharedLibraryCore.Commands;
using SharedLibraryCore.Configuration;
using SharedLibraryCore.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SharedLibraryCore
{
    public abstract class Command : IManagerCommand
    {
        protected readonly ITranslationLookup _translationLookup;

        public Command(CommandConfiguration config, ITranslationLookup translationLookup) =>
            _translationLookup = translationLookup;

        public string Name { get; protected set; }
        public string Description { get; protected set; }
        public string Alias { get; protected set; }
        public Data.Models.Client.EFClient.Permission Permission { get; protected set; }
        public bool RequiresTarget { get; protected set; }
        public CommandArgument[] Arguments { get; protected set; } = new CommandArgument[0];

        public abstract Task ExecuteAsync(GameEvent gameEvent);
    }
}

namespace SharedLibraryCore.Commands
{
    public class CommandArgument
    {
        public string Name { get; set; }
        public bool Required { get; set; }
    }
}

namespace SharedLibraryCore.Configuration
{
    public class CommandConfiguration
    {
    }
}

namespace SharedLibraryCore.Interfaces
{
    public interface IPlugin
    {
        string Name { get; }
        float Version { get; }
        string Author { get; }
        Task OnLoadAsync(IManager manager);
        Task OnUnloadAsync();
        Task OnEventAsync(GameEvent gameEvent, Server server);
        Task OnTickAsync(Server server);
    }

    public interface IManager
    {
        string Version { get; }
        ILogger GetLogger(long serverId);
        IList<IManagerCommand> GetCommands();
    }

    public interface IManagerCommand
    {
        Task ExecuteAsync(GameEvent gameEvent);
    }

    public interface ILogger
    {
        void WriteVerbose(string message);
    }

    public interface IBaseConfiguration
    {
        string Name();
        IBaseConfiguration Generate();
    }

    public interface IConfigurationHandler<T> where T : IBaseConfiguration
    {
        T Configuration();
        void Set(T configuration);
        void Save();
    }

    public interface IConfigurationHandlerFactory
    {
        IConfigurationHandler<T> GetConfigurationHandler<T>(string name) where T : IBaseConfiguration;
    }

    public interface ITranslationLookup
    {
        string this[string key] { get; }
    }
}
