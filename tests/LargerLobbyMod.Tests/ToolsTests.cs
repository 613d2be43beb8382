/*
 * xUnit tests for the mod's host tools, driven through the GameTest harness. Start boots the game,
 * optionally with config lines. Run plays scripted commands (host, join, key, click, walk, wait,
 * leave). The assertions read Screen, Output, player positions and the saved config and jail
 * files. The tests cover teleporting, the respawn fallback for moves that snap back, the jail and
 * its persistence, and pinning time and weather. Several tests call Start a second time to check
 * behaviour after a restart or under different config.
 */
using System.IO;
using UnityEngine;
using Xunit;
using static LargerLobbyMod.PlayerManagerUI;

namespace LargerLobbyMod.Tests
{
    public class ToolsTests : GameTest
    {
        /// <summary>
        /// The saved jail list. Its first line is not an entry, so assertions skip it with [1..],
        /// and a file holding only that line means nobody is jailed.
        /// </summary>
        static string JailFile => Path.Combine(ConfigDir, "LargerLobbyMod.jailed.txt");

        [Fact]
        public void TeleportGoesToAPlayerBringsOneAndBringsEveryoneToTheirOwnSpot()
        {
            Start();
            // Bob stands at (10,0,0), as checked further down, so the host is expected 2m off
            // along z and 0.5m up from him.
            Run("host 8", "join Bob STEAM Steam", "join Ann PS5 PSN", "join Cy STEAM Steam", "key F8", "click Teleport", "click Go to | Bob");
            Near(new Vector3(10f, 0.5f, -2f), Position("Host"));

            // With the host at the origin, Ann lands 2m ahead and 0.5m up, and her forward vector
            // is checked to point back toward the host along -z.
            Run("walk me 0 0 0", "click Bring here | Ann");
            Near(new Vector3(0f, 0.5f, 2f), Position("Ann"));
            Near(new Vector3(0f, 0f, -1f), Player("Ann").GetPlayerCharacter().GetPlayerTransform().forward);

            // Back cancels the confirmation, so Bob must still be at his own spot.
            Run("click Bring everyone to me", "click Back");
            Assert.Contains("Nobody was teleported.", Screen());
            Near(new Vector3(10f, 0f, 0f), Position("Bob"));

            Run("click Bring everyone to me", "click Confirm");
            // Three players evenly spread on a 2.5m ring are 2.5·√3 ≈ 4.33m apart, so every pair
            // being over 4m shows they got separate spots rather than one shared point.
            var spots = new[] { Position("Bob"), Position("Ann"), Position("Cy") };
            foreach (var spot in spots) Assert.Equal(2.5f, Vector3.Distance(spot, new Vector3(0f, 0.5f, 0f)), 3);
            Assert.True(Vector3.Distance(spots[0], spots[1]) > 4f && Vector3.Distance(spots[1], spots[2]) > 4f && Vector3.Distance(spots[0], spots[2]) > 4f);

            // Once the others leave, the button reports an empty world instead of asking for
            // confirmation.
            Run("leave Bob", "leave Ann", "leave Cy", "click Bring everyone to me");
            Assert.Contains("There's nobody else in your world.", Screen());
        }

        [Fact]
        public void AMoveThatSnapsBackRespawnsThePlayerAtTheTargetOrIsOnlyLogged()
        {
            Start();
            // Walking Bob straight back to his 10m start after the bring imitates a move that
            // snaps back.
            Run("host 8", "join Bob STEAM Steam", "key F8", "click Teleport", "click Bring here | Bob");
            var before = Player("Bob").GetPlayerCharacter();
            Run("walk Bob 10 0 0", "wait 1");
            // A replaced character object shows that Bob was respawned at the target rather than
            // moved.
            Assert.NotSame(before, Player("Bob").GetPlayerCharacter());
            Near(new Vector3(0f, 0.5f, 2f), Position("Bob"));

            // The same snap-back with RespawnFallback off must only be logged and leave Bob where
            // he snapped back to.
            Start("[Teleport]", "RespawnFallback = false");
            Run("host 8", "join Bob STEAM Steam", "key F8", "click Teleport", "click Bring here | Bob", "walk Bob 10 0 0", "wait 1");
            Assert.Contains("[Teleport] Move didn't stick for 'Bob' (snapped back, 10m away); RespawnFallback is off", Output);
            Near(new Vector3(10f, 0f, 0f), Position("Bob"));
        }

        [Fact]
        public void OnlyALongMoveThatEndsBackAtItsStartCountsAsSnappedBack()
        {
            Start();
            Run("host 8", "join Bob STEAM Steam");
            var bob = Player("Bob");
            var character = bob.GetPlayerCharacter();
            // Bob starts at (10,0,0). The first move is only 3m, so walking back to the start is
            // too short to count. The second move is 30m long but ends at 25, not at the start.
            Teleporter.MoveTo(bob, "Bob", new Vector3(13f, 0f, 0f), Quaternion.identity, false);
            Run("walk Bob 10 0 0", "wait 1");
            Teleporter.MoveTo(bob, "Bob", new Vector3(40f, 0f, 0f), Quaternion.identity, false);
            Run("walk Bob 25 0 0", "wait 1");
            Assert.Same(character, bob.GetPlayerCharacter());
            Assert.Equal(2, Count("Move worked for 'Bob'"));
        }

        [Fact]
        public void JailHoldsPlayersOnTheirOwnSpotsUntilReleasedAndAcrossARestart()
        {
            Start();
            // Bob has a user id and Ann does not, which puts both jail key forms into the file.
            // Jailing before a location is set only shows a message.
            Run("host 8", "join Bob STEAM Steam 76561190000000001", "join Ann PS5 PSN", "key F8", "click Jail", "click Jail | Bob");
            Assert.Contains("Set the jail location first.", Screen());

            // The saved position is rounded to one decimal, so 50.04 becomes 50.0 and -7.26
            // becomes -7.3, and Up 1m raises y from 0 to 1.
            Run("walk me 50.04 0 -7.26", "click Set jail at my position", "click Up 1m", "walk me 0 0 0", "click Go to jail");
            Assert.Contains("Position = 50.0,1.0,-7.3", File.ReadAllText(ConfigFile));
            Near(new Vector3(50f, 1f, -7.3f), Position("Host"));

            // Both prisoners walk 100m away and are pulled back within the 3-second wait, onto
            // spots 1.2m apart.
            Run("click Jail | Bob", "click Jail | Ann", "walk Bob 100 0 0", "walk Ann 100 0 0", "wait 3");
            Assert.Equal(new[] { "76561190000000001|Bob", "name:Ann|Ann" }, File.ReadAllLines(JailFile)[1..]);
            Near(new Vector3(50f, 1f, -7.3f), Position("Bob"));
            Assert.Equal(1.2f, Vector3.Distance(Position("Bob"), Position("Ann")), 3);

            // A released player is placed 2m along z and 0.5m up from the jail. Ann's entry stays
            // while she is away and can still be released.
            Run("leave Ann", "click Release | Bob");
            Near(new Vector3(50f, 1.5f, -5.3f), Position("Bob"));
            Assert.Contains("Ann   (not here, still jailed)  [Release]", Screen());

            // A restart with no config lines must reload Ann from the jail file.
            Start();
            Run("host 8", "key F8", "click Jail");
            Assert.Contains("Ann   (not here, still jailed)", Screen());
            Run("click Release | Ann");
            Assert.Single(File.ReadAllLines(JailFile));
        }

        [Fact]
        public void JailPositionNeedsExactlyThreeInvariantNumbers()
        {
            Start();
            // Empty text, too few or too many parts, a non-comma separator and a non-number must
            // all fail and leave the out value at zero.
            foreach (var bad in new[] { "", "1,2", "1,2,3,4", "1;2;3", "a,2,3" })
            {
                Plugin.JailPosition.Value = bad;
                Assert.False(Jail.TryGetPosition(out var none));
                Assert.Equal(Vector3.zero, none);
            }
            Plugin.JailPosition.Value = "12.5,-0.5,3";
            Assert.True(Jail.TryGetPosition(out var position));
            Assert.Equal(new Vector3(12.5f, -0.5f, 3f), position);
        }

        [Fact]
        public void JailKeyIsTheUserIdThenTheEosIdWithTheLocalIndexThenTheName()
        {
            // The user id wins over the EOS id. A local index other than zero is appended to the
            // EOS id, and the name is used only when there is no id.
            Assert.Equal("U1", Jail.KeyFor(new PersonRow { Name = "Bob", UserId = "U1", EosId = "E" }));
            Assert.Equal("eos:E", Jail.KeyFor(new PersonRow { Name = "Bob", EosId = "E" }));
            Assert.Equal("eos:E/2", Jail.KeyFor(new PersonRow { Name = "Bob", EosId = "E", Local = 2 }));
            Assert.Equal("name:Bob", Jail.KeyFor(new PersonRow { Name = "Bob" }));
        }

        [Fact]
        public void WorldTabPinsTheTimeAndTheWeatherAndNormalCycleGivesThemBack()
        {
            Start();
            var clock = DayNightCycle.Instance;
            var weather = WeatherSystem.Instance;
            // Always night pins time of day to 0, and Always day shows 12:00.
            Run("host 8", "key F8", "click World", "click Always night", "wait 3");
            Assert.Equal(0f, clock.GetTimeOfDay());
            Run("click Always day", "wait 3");
            Assert.Contains("Time now:   12:00", Screen());

            Run("click Thunder and Lightning");
            Assert.False(weather.bAuto);
            Assert.Contains("[[ Thunder and Lightning ]]", Screen());
            // Weather changed outside the tool must hold through 5 seconds and be restored within
            // the following 12. The config and the button use the spelling "Lightning" while the
            // game's title reads "Lighting".
            weather.ServerSetWeatherByIndex(0, false, new Il2CppSystem.Nullable<float>());
            Run("wait 5");
            Assert.Equal("Sunny", weather.GetCurrentWeatherData().data.title);
            Run("wait 12");
            Assert.Equal("Thunder and Lighting", weather.GetCurrentWeatherData().data.title);
            Assert.Contains("TimeMode = Day", File.ReadAllText(ConfigFile));
            Assert.Contains("Weather = Thunder and Lightning", File.ReadAllText(ConfigFile));

            // A second Normal cycle click must still leave speed 1 and automatic weather.
            Run("click Normal cycle", "click Normal cycle", "wait 3");
            Assert.Equal(1f, clock.GetSpeed());
            Assert.True(clock.GetTimeOfDay() > 0.5f);
            Assert.True(weather.bAuto);
        }

        [Fact]
        public void PinningTheClockSavesItsSpeedOnceAndGivesItBackOnce()
        {
            Start();
            var clock = DayNightCycle.Instance;
            clock.SetSpeed(2f);
            // The speed of 2 is saved on the first pin only, so pinning again at speed 0 does not
            // overwrite it. A later speed of 3 set from outside is not undone.
            Run("host 8", "key F8", "click World", "click Always day", "click Always night", "click Normal cycle");
            Assert.Equal(2f, clock.GetSpeed());
            clock.SetSpeed(3f);
            Run("wait 2");
            Assert.Equal(3f, clock.GetSpeed());

            // A saved speed of 0 comes back as 1.
            clock.SetSpeed(0f);
            Run("click Always day", "click Normal cycle");
            Assert.Equal(1f, clock.GetSpeed());

            Run("click Always night", "click Snow");
            // Turning world control off while pinned must hand back the clock speed and automatic
            // weather.
            Plugin.WorldEnabled.Value = false;
            Run("wait 1");
            Assert.Equal(1f, clock.GetSpeed());
            Assert.True(WeatherSystem.Instance.bAuto);
        }

        [Fact]
        public void SavedWorldChoicesInEitherSpellingApplyOnlyWhileHostingWithWorldControlOn()
        {
            // Saved choices must not apply before hosting. The older "Lighting" spelling is
            // accepted as well.
            Start("[World]", "TimeMode = Night", "Weather = Thunder and Lighting");
            Run("wait 3");
            Assert.Equal(1f, DayNightCycle.Instance.GetSpeed());
            Assert.True(WeatherSystem.Instance.bAuto);
            Run("host 8", "key F8", "click World");
            Assert.Equal(0f, DayNightCycle.Instance.GetTimeOfDay());
            Assert.Equal("Thunder and Lighting", WeatherSystem.Instance.GetCurrentWeatherData().data.title);
            Assert.Contains("[[ Thunder and Lightning ]]", Screen());

            // With world control disabled, the clock is left alone and no World tab is shown.
            Start("[World]", "Enabled = false", "TimeMode = Night");
            Run("host 8", "wait 2", "key F8");
            Assert.Equal(1f, DayNightCycle.Instance.GetSpeed());
            Assert.DoesNotContain("World", Screen());
        }

        [Fact]
        public void WithoutAClockOrWeatherTheWorldTabSaysSo()
        {
            Start();
            // Without either system, the tab must show placeholders and log no errors.
            Object.Destroy(DayNightCycle.Instance);
            Object.Destroy(WeatherSystem.Instance);
            Run("host 8", "key F8", "click World", "click Always day");
            var screen = Screen();
            Assert.Contains("Time now:   (not available here)        Weather now:   (not available here)", screen);
            Assert.Contains("The weather system isn't available here.", screen);
            Assert.DoesNotContain("[Error", Output);
        }
    }
}
