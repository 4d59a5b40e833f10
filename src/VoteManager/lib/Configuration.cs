/*
 * Holds the plugin-wide vote settings, which are generated through console prompts when no saved
 * copy exists, plus the chat prefix used by every vote message.
 */
using SharedLibraryCore;
using SharedLibraryCore.Interfaces;
using SharedLibraryCore.Configuration;
using SharedLibraryCore.Commands;

namespace VoteManager
{
    class Configuration : IBaseConfiguration
    {
        public int MinPlayers { get; set; }
        public bool RequireReason { get; set; }


        public IBaseConfiguration Generate()
        {
            MinPlayers = Utilities.PromptInt("Min. players for a vote", "Controlls how many players must be connected to start a vote", 1, 8, 4);
            RequireReason = Utilities.PromptBool("Require a reason on votes that support it?");

            return this;
        }

        public string Name() => "VoteManager";
        public static string ChatPrefix() => "[^2VM^7] ";

        /// <summary>
        /// Always returns false, so the minimum-player check always applies and the debug banner is
        /// never printed.
        /// </summary>
        public static bool isDebug() { return false; }
    }
}
