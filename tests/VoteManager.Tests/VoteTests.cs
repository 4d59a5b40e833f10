/*
 * Drives the plugin end to end through Host. Each test writes JSON configuration into a fresh
 * temporary folder, starts a host whose output goes to a synchronized StringWriter, sends chat
 * lines, and checks the captured text. Immediate replies are checked with Assert.Contains. Vote
 * results appear later, so WaitFor polls the output for them. Start can be called again within one
 * test for a host with other settings over the same output, so later checks often count
 * occurrences instead of testing for presence.
 */
using SharedLibraryCore;
using SharedLibraryCore.Database.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VoteManager.Example;
using Xunit;

namespace VoteManager.Tests
{
    // VoteManager.voteManager is static: all tests are in this one class, so they run one after another
    public class VoteTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes with everything in it.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("votemanager").FullName;
        private readonly StringWriter _writer = new StringWriter();
        /// <summary>
        /// Vote messages can be written from other threads; the Output property locks this same
        /// wrapper, so a read does not overlap a write made through it.
        /// </summary>
        private readonly TextWriter _output;
        private Host _host;
        private const string VoteOver = "[broadcast] [^2VM^7]  Vote over!";

        public VoteTests() => _output = TextWriter.Synchronized(_writer);

        public void Dispose() => Directory.Delete(_folder, true);

        private string Output
        {
            get { lock (_output) return _writer.ToString(); }
        }

        /// <summary>
        /// Writing the files first means LoadAsync finds a configuration and asks no questions. The
        /// default players are one Moderator and four Users. A second call replaces _host but keeps
        /// the shared output.
        /// </summary>
        private async Task Start(int minPlayers = 1, bool requireReason = true, bool enabled = true, int reminders = 0,
            string gametype = "tdm", string players = "alice:Moderator bob carol dave eve")
        {
            File.WriteAllText(Path.Combine(_folder, "VoteManager.json"),
                JsonSerializer.Serialize(new { MinPlayers = minPlayers, RequireReason = requireReason }));
            foreach (var name in new[] { "VoteManager_Kick", "VoteManager_Map", "VoteManager_Skip" })
                File.WriteAllText(Path.Combine(_folder, name + ".json"),
                    JsonSerializer.Serialize(new { IsEnabled = enabled, TimeToVote = 2, TimeBetweenReminders = reminders }));
            _host = new Host(_folder, players.Split(' '), Server.Game.T6, gametype, _output);
            await _host.LoadAsync();
        }

        private async Task Say(params string[] lines)
        {
            foreach (var line in lines)
                await _host.ExecuteAsync(line);
        }

        /// <summary>
        /// Splitting on the text gives one more piece than there are occurrences: "a x b x" split
        /// on "x" gives three pieces, so two. Passing output counts within a slice of the text.
        /// </summary>
        private int Count(string text, string output = null) => (output ?? Output).Split(text).Length - 1;

        private void WaitFor(string text, int count = 1)
        {
            var watch = Stopwatch.StartNew();
            // Checks every 50 ms for up to ten seconds; the failure message prints the whole
            // output.
            while (Count(text) < count && watch.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(50);
            Assert.True(Count(text) >= count, $"\"{text}\" not seen {count} times in:\n{Output}");
        }

        [Fact]
        public async Task FirstStartAsksTheQuestionsAndSavesTheConfiguration()
        {
            // The new folder holds no configuration, so the plugin prompts on load; these two
            // lines are the answers it reads from the console.
            Console.SetIn(new StringReader("2\nn\n"));
            _host = new Host(_folder, new[] { "alice" }, output: _output);
            await _host.LoadAsync();

            Assert.Contains("Loaded Vote Manager (", Output);
            Assert.Contains("\"MinPlayers\": 2", File.ReadAllText(Path.Combine(_folder, "VoteManager.json")));
            foreach (var name in new[] { "VoteManager_Kick", "VoteManager_Map", "VoteManager_Skip" })
                Assert.Contains("\"TimeToVote\": 90", File.ReadAllText(Path.Combine(_folder, name + ".json")));
        }

        [Fact]
        public async Task VoteKickWithMoreThanHalfYesKicksThePlayer()
        {
            await Start();
            // The target bob is not asked to vote, while every other player is.
            await Say("alice: !vk bob camping", "carol: !y", "dave: !y");

            Assert.Contains("[tell eve] Cast your vote now", Output);
            Assert.DoesNotContain("[tell bob] Cast your vote now", Output);
            WaitFor("[kick bob] You got voted out. - camping (by IW4MAdmin: Vote Started by alice - 4 votes out of 5 players (60.00 %)");
            WaitFor("[event 305 YADB-Embed] {\"title\":\"Vote kicked bob\"");
            Assert.DoesNotContain(_host.Server.GetClientsAsList(), x => x.Name == "bob");
        }

        [Fact]
        public async Task VoteKickWithHalfYesKicksNobody()
        {
            // With four players the result is 2 to 2, not more than half, so no kick line may
            // appear.
            await Start(players: "alice:Moderator bob carol dave");
            await Say("alice: !votekick bob camping", "carol: !y", "dave: !n");

            WaitFor("2 voted for no.");
            Assert.Contains("2 voted for yes.", Output);
            Assert.DoesNotContain("[kick", Output);
        }

        [Fact]
        public async Task VoteMapSwitchesToTheMapFoundByAlias()
        {
            await Start();
            // "nuketown 2025" matches the alias "Nuketown 2025" ignoring case, and the rcon line
            // uses the map name mp_nuketown_2020.
            await Say("alice: !votemap nuketown 2025", "carol: !y", "dave: !y");

            WaitFor("[rcon] map mp_nuketown_2020");
        }

        [Fact]
        public async Task VoteMapIsRefusedForAnUnknownMapAndOnZombieServers()
        {
            await Start();
            await Say("alice: !vm mp_nowhere", "carol: !y");
            Assert.Contains("[tell alice] [^2VM^7] Could not find map mp_nowhere.", Output);
            Assert.Contains("[tell carol] There is no vote in progress!", Output);

            // A second host on a zombies gametype; the count of carol's replies is 2 because the
            // first part's reply is still in the output.
            await Start(gametype: "zclassic");
            await Say("alice: !vm raid", "carol: !y");
            Assert.Contains("[tell alice] [^2VM^7] You can't use votemap on ZM servers.", Output);
            Assert.Equal(2, Count("[tell carol] There is no vote in progress!"));
        }

        [Fact]
        public async Task VoteSkipRotatesTheMap()
        {
            await Start();
            await Say("bob: !voteskip", "carol: !y", "dave: !yes");

            // meanwhile the same command starts a vote on another server, which leaves this vote alone
            var server = new Server(TextWriter.Null) { EndPoint = 2 };
            server.Clients.Add(new EFClient { Name = "frank", CurrentServer = server });
            var skip = _host.GetCommands().Cast<Command>().Single(x => x.Name == "voteskip");
            await _host.Plugin.OnEventAsync(new GameEvent { Type = GameEvent.EventType.Command, Origin = server.Clients[0], Owner = server, Extra = skip }, server);

            WaitFor("[rcon] map_rotate");
            WaitFor("Removing Vote in Progress from Example server");
            // The finished vote has been removed, so a further vote finds none.
            await Say("carol: !y");
            Assert.Contains("[tell carol] There is no vote in progress!", Output);
        }

        [Fact]
        public async Task VotesAreRefusedWithoutAVoteFromBotsAndFromTheWebInterface()
        {
            await Start();
            await Say("carol: !n");
            Assert.Contains("[tell carol] There is no vote in progress!", Output);

            await Say("alice: !vs");
            // Bob is marked a bot only after the vote has started.
            _host.Server.Clients.Single(x => x.Name == "bob").IsBot = true;
            await Say("bob: !y");
            Assert.Contains("[tell bob] Bots can't vote :/", Output);

            var yes = _host.GetCommands().Cast<Command>().Single(x => x.Name == "yes");
            var carol = _host.Server.Clients.Single(x => x.Name == "carol");
            // Host never sets IsRemote, so this remote vote is built by hand and sent straight to
            // the command.
            await yes.ExecuteAsync(new GameEvent { Type = GameEvent.EventType.Command, Origin = carol, Owner = _host.Server, IsRemote = true, Extra = yes });
            Assert.Contains("[tell carol] You can't vote from the webinterface!", Output);
            // The result counts one yes vote, so neither the bot's nor the remote vote was added.
            WaitFor("1 voted for yes.");
        }

        [Fact]
        public async Task VetoByAModeratorEndsTheVoteAndClearsTheVotes()
        {
            await Start();
            // Bob is a User, so Host refuses the veto before the command runs, and the vote goes
            // on.
            await Say("alice: !vs", "carol: !y", "bob: !veto");
            Assert.Contains("[tell bob] You do not have access to that command", Output);

            await Say("alice: !v", "dave: !y");
            Assert.Contains("[broadcast] Vote cancelled by an admin!", Output);
            Assert.Contains("[tell dave] There is no vote in progress!", Output);

            // The new vote ends with one yes vote, so carol's earlier vote was cleared. The single
            // "Vote over" shows the vetoed vote never announced an end.
            await Say("alice: !vs");
            WaitFor(VoteOver);
            Assert.Contains("1 voted for yes.", Output);
            Assert.Equal(1, Count(VoteOver));
        }

        [Fact]
        public async Task VoteDoesNotStartWhenARuleForbidsIt()
        {
            // Five players are below the minimum of six.
            await Start(minPlayers: 6);
            await Say("alice: !vs");
            Assert.Contains("[tell alice] [^2VM^7] Sorry, there are not enough players to start a vote. (Min.: 6)", Output);

            await Start(enabled: false);
            await Say("alice: !vs", "carol: !y");
            Assert.Contains("voteskip is disabled!", Output);
            Assert.Contains("[tell carol] There is no vote in progress!", Output);

            await Start();
            // Bob, a User, may not vote against Moderator alice. Bob's voteskip then starts, so
            // carol's votemap meets a running vote.
            await Say("bob: !vk alice camping", "bob: !vs", "carol: !vm raid");
            Assert.Contains("[tell bob] [^2VM^7] Sorry, you can not vote against players with higher permissions.", Output);
            Assert.Contains("[tell carol] [^2VM^7] Sorry, there is already another vote in progress.", Output);
            Assert.DoesNotContain("started a vote to kick", Output);
        }

        [Fact]
        public async Task VoteKickNeedsAReasonOnlyWhenRequireReasonIsSet()
        {
            await Start(requireReason: true);
            // With the reason required, "!vk bob" has too few arguments; "zed" matches no player.
            await Say("alice: !vk bob", "alice: !vk zed camping");
            Assert.Contains("[tell alice] Not enough arguments supplied!", Output);
            Assert.Contains("[tell alice] No player found matching that name", Output);

            await Start(requireReason: false);
            await Say("alice: !vk bob");
            // ReplaceLineEndings makes the "\n" after bob hold on any platform, proving the
            // broadcast ends right after the name.
            Assert.Contains("[broadcast] [^2VM^7] alice^7 started a vote to kick bob\n", Output.ReplaceLineEndings("\n"));
        }

        [Fact]
        public async Task RemindersGoToPlayersWhoHaveNotVotedUntilTheVoteEndsOrIsVetoed()
        {
            await Start(reminders: 1);
            await Say("alice: !vs", "carol: !y");
            // With reminders on, dave, who never votes, gets the first call and at least one
            // reminder, while carol, who voted, gets only the first call.
            WaitFor("[tell dave] Cast your vote now", 2);
            Assert.Equal(1, Count("[tell carol] Cast your vote now"));
            WaitFor(VoteOver);
            await Say("alice: !vm raid", "alice: !v");
            // Marks where the ended and vetoed votes stop, so the last check counts only text
            // written after this point.
            int ended = Output.Length;

            // a vote on another server takes as long as a vote, meanwhile the ended and vetoed votes stay silent
            await Start(players: "frank gina");
            await Say("frank: !vs");
            WaitFor(VoteOver, 2);
            Assert.Equal(0, Count("[tell eve] Cast your vote now", Output.Substring(ended)));
        }
    }
}
