/*
 * Exercises the lobby-size side of the plug-in end to end. Each test starts or resets the game
 * through GameTest, with any config lines written first. It drives the game with host, join,
 * leave, wait, key, click and split commands, then checks the captured console, the drawn screen
 * text or the network manager's player limit. The theory test skips the example host: it loads the
 * plug-in and calls HostServer on a new manager itself. The other tests go through Start, so the
 * Debug options they write decide which diagnostic lines appear.
 */
using System.IO;
using System.Text.RegularExpressions;
using HawkNetworking;
using Xunit;

namespace LargerLobbyMod.Tests
{
    public class LobbyTests : GameTest
    {
        /// <summary>
        /// MaxPlayers 100 turns the requested 8 into 100, while 0 leaves the requested 8 alone,
        /// matching ApplyArg ignoring a non-positive wanted count below.
        /// </summary>
        [Theory]
        [InlineData("100", 100)]
        [InlineData("0", 8)]
        public void HostingRaisesTheLobbySizeThroughTheHarmonyPrefix(string maxPlayers, int expected)
        {
            // Reset only writes the config and clears patches and static state, so the patches
            // here come from this Load call alone.
            Reset("[General]", "MaxPlayers = " + maxPlayers);
            new Plugin().Load();
            var eos = new EOSNetworkManager();

            // Asks for 8 slots; the assertion reads back what the manager kept once the plug-in
            // had run on the call.
            eos.HostServer(8, "Host");

            Assert.Equal(expected, eos.GetMaxPlayerCount());
        }

        [Fact]
        public void HostingThroughEitherManagerRaisesTheLobbySize()
        {
            Start();
            // F8 opens the panel so the next Screen shows the header with the raised limit.
            Run("host 8", "key F8");
            Assert.Contains("EOSNetworkManager.HostServer called: original=8, now=100", Output);
            Assert.Contains("Max: 100", Screen());

            // Hosting again with the xbox argument is expected to make the other manager the
            // default one, with the same raised limit.
            Run("host 8 xbox");
            Assert.Contains("GameCoreNetworkManager.HostServer called: original=8, now=100", Output);
            Assert.IsType<GameCoreNetworkManager>(HawkNetworkManager.DefaultInstance);
            Assert.Equal(100, HawkNetworkManager.DefaultInstance.GetMaxPlayerCount());
        }

        [Fact]
        public void ApplyArgOnlyRaisesAndANonPositiveWantedChangesNothing()
        {
            Start();
            int Apply(int value, int wanted)
            {
                Limits.ApplyArg("test", ref value, wanted);
                return value;
            }
            // Worked cases: 8 wanting 100 gives 100, 200 wanting 100 stays 200 because it only
            // raises, and a wanted 0 or -5 leaves 8.
            Assert.Equal(100, Apply(8, 100));
            Assert.Equal(200, Apply(200, 100));
            Assert.Equal(8, Apply(8, 0));
            Assert.Equal(8, Apply(8, -5));
        }

        [Fact]
        public void JoinsAndLeavesAreLoggedWithThePlayerCounts()
        {
            Start();
            Run("host 8", "join Bob STEAM Steam", "leave Bob");
            // The host counts as one player, so one join makes 2 and the leave brings it back to
            // 1; without Debug options no [Joinable] or [Count] lines are expected.
            Assert.Contains("Player accepted. Players now: 2 (max 100)", Output);
            Assert.Contains("Player disconnected. Players now: 1 (max 100)", Output);
            Assert.DoesNotContain("[Joinable]", Output);
            Assert.DoesNotContain("[Count]", Output);
        }

        [Fact]
        public void JoinDiagnosticsLogTheJoinableFlagSplitScreenKicksAndFailures()
        {
            Start("[Debug]", "JoinDiagnostics = true");
            Run("host 8", "join Bob STEAM Steam", "split Bob Cat", "kicked 4", "failed Timed out 7");
            Assert.Contains("[Joinable] EOSNetworkManager set joinable=True -> session joinable now True", Output);
            Assert.Contains("[LocalJoin] Remote split-screen join request received. players 2/100", Output);
            Assert.Contains("[LocalJoin] Split-screen join check: able=True (players 2/100", Output);
            Assert.Contains("[LocalJoin] Split-screen player spawned. players 3/100", Output);
            Assert.Contains("[Join] Kicked from session, reason code 4", Output);
            Assert.Contains("[Join] Failed to connect: message='Timed out', detail=null, code=7", Output);
        }

        [Fact]
        public void DropDiagnosticsLogKicksAFullLobbyAndCountsWhenTheyChange()
        {
            Start("[General]", "MaxPlayers = 0", "[Debug]", "DropDiagnostics = true");
            // MaxPlayers 0 keeps the requested 2 as the limit, so the second join finds the lobby
            // full and is dropped; the kick from the panel then adds the KickPlayer and disconnect
            // lines.
            Run("host 2", "join Bob STEAM Steam", "join Ann PS5 PSN", "wait 3", "key F8", "click Kick | Bob", "wait 1");
            Assert.Contains("[Drop] Player dropped because the session was not joinable.", Output);
            Assert.Contains("[Drop] Game called KickPlayer.", Output);
            Assert.Contains("[Drop] Host is disconnecting a player, reason code 2.", Output);
            // The two-player count line is expected once and the one-player line twice, after the
            // full-lobby drop and after the kick, so a count is logged only when it changes.
            Assert.Single(Regex.Matches(Output, "online lobby: players=2, steam=2, ps=0"));
            Assert.Equal(2, Regex.Matches(Output, "online lobby: players=1, steam=1, ps=0").Count);
            Assert.DoesNotContain("force-disconnected", Output);
            Assert.DoesNotContain("passed authentication", Output);
            Assert.DoesNotContain("Xbox Multiplayer Activity", Output);

            Run("host 8 xbox", "join Zed GAMECORE Xbox");
            Assert.Contains("Host publishes to Xbox Multiplayer Activity: players=2, steam=0, ps=0", Output);
        }

        [Fact]
        public void DropHooksAreMatchedTrimmedAndWithoutCaseAndOtherNamesAreIgnored()
        {
            // The list mixes case and spacing, has an empty entry and an unknown name; six Patched
            // lines are expected in all, and the KickPlayer hook is off because it is not listed.
            Start("[Debug]", "DropDiagnostics = true", "DropHooks = hostforcedisconnectlog ,, Nonsense,  HOSTAUTHFAILEDLOG ");
            Assert.Equal(6, Regex.Matches(Output, "Patched: ").Count);
            Run("host 8", "join Bob STEAM Steam", "badauth Eve", "key F8", "click Kick | Bob");
            Assert.Contains("[Drop] EOS force-disconnected a player.", Output);
            Assert.Contains("[Drop] A joining player FAILED authentication.", Output);
            Assert.DoesNotContain("Game called KickPlayer", Output);
        }

        [Fact]
        public void TheConfigFileListsEverySettingAndAnEditedValueIsUsedAtTheNextStart()
        {
            Start();
            var text = File.ReadAllText(ConfigFile);
            // Twenty default-value markers mean twenty settings are written on the first start.
            Assert.Equal(20, Regex.Matches(text, "# Default value: ").Count);
            Assert.Contains("## Online lobby size used when you host.", text);
            Assert.Contains("[PlayerManager]", text);
            Assert.Contains("ToggleKey = F8", text);

            // The edited value is read by the next Start, which builds a new host on the same
            // config folder.
            File.WriteAllText(ConfigFile, text.Replace("MaxPlayers = 100", "MaxPlayers = 200"));
            Start();
            Run("host 8");
            Assert.Equal(200, HawkNetworkManager.DefaultInstance.GetMaxPlayerCount());
        }
    }
}
