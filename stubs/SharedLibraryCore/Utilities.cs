// Stands in for IW4MAdmin's Utilities and its JSON configuration handlers.
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace SharedLibraryCore
{
    public static class Utilities
    {
        public static EFClient IW4MAdminClient(Server server) => new EFClient
        {
            Name = "IW4MAdmin",
            Level = EFClient.Permission.Console,
            CurrentServer = server
        };

        // an RCon command: the game server is not rebuilt, the output says what it would be sent
        public static Task ExecuteCommandAsync(this Server server, string command)
        {
            server.Output.WriteLine($"[rcon] {command}");
            return Task.CompletedTask;
        }

        public static bool PromptBool(string question, string description = null, bool defaultValue = true)
        {
            string answer = Prompt(question, description, defaultValue ? "Y/n" : "y/N");
            return string.IsNullOrWhiteSpace(answer) ? defaultValue : answer.Trim().ToLower().StartsWith("y");
        }

        public static int PromptInt(string question, string description = null, int minValue = 0, int maxValue = int.MaxValue, int? defaultValue = null)
        {
            while (true)
            {
                string answer = Prompt(question, description, $"{minValue}-{maxValue}{(defaultValue == null ? "" : $", default {defaultValue}")}");
                if (string.IsNullOrWhiteSpace(answer))
                    return defaultValue ?? minValue;
                if (int.TryParse(answer, out int value) && value >= minValue && value <= maxValue)
                    return value;
            }
        }

        private static string Prompt(string question, string description, string choices)
        {
            Console.Write($"{question}{(description == null ? "" : $" ({description})")} [{choices}]: ");
            string answer = Console.ReadLine();
            if (Console.IsInputRedirected)
                Console.WriteLine(answer);
            return answer;
        }
    }

    public class ConfigurationHandlerFactory : IConfigurationHandlerFactory
    {
        private readonly string _folder;

        public ConfigurationHandlerFactory(string folder) => _folder = folder;

        public IConfigurationHandler<T> GetConfigurationHandler<T>(string name) where T : IBaseConfiguration =>
            new ConfigurationHandler<T>(Path.Combine(_folder, name + ".json"));
    }

    public class ConfigurationHandler<T> : IConfigurationHandler<T> where T : IBaseConfiguration
    {
        private readonly string _fileName;
        private T _configuration;

        public ConfigurationHandler(string fileName)
        {
            _fileName = fileName;
            if (File.Exists(fileName))
                _configuration = JsonSerializer.Deserialize<T>(File.ReadAllText(fileName));
        }

        public T Configuration() => _configuration;

        public void Set(T configuration) => _configuration = configuration;

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_fileName)));
            File.WriteAllText(_fileName, JsonSerializer.Serialize(_configuration, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
