/*
 * Drives the player manager panel through the example host and reads back what it drew. The tests
 * cover opening and closing by key or hint, blocking game input, the device list and its search,
 * and kick, ban and unban with the ban file on disk. They also cover profile links, announcements
 * with their repeated banners, and the format of the plain-text list file. Text fields are
 * numbered in drawing order: field 0 is the search box and field 1 the announcement text. A click
 * that names a row picks the button on the line holding that name. Some tests call the panel's
 * static helpers directly after Start instead of going through the screen.
 */
using System.IO;
using HawkNetworking;
using Rewired;
using UnityEngine;
using Xunit;
using static LargerLobbyMod.PlayerManagerUI;

namespace LargerLobbyMod.Tests
{
    public class PanelTests : GameTest
    {
        /// <summary>
        /// The ban list sits in the config folder that GameTest empties before each test, so there
        /// are no bans unless a test writes this file first.
        /// </summary>
        static string BanFile => Path.Combine(ConfigDir, "LargerLobbyMod.bans.txt");

        [Fact]
        public void F8AndTheHintOpenAndCloseThePanelAndTheCursorIsGivenBack()
        {
            Start();
            Assert.Contains("[Press F8 for Player Manager]", Screen());
            Run("key F8");
            // Opening hands the cursor back: visible and unlocked.
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // Before hosting, the panel shows only this notice.
            Assert.Contains("Only works while you are hosting.", Screen());

            Run("key F8");
            // Closing hides and locks the cursor again, and without BlockGameInput the keyboard is
            // never turned off.
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.True(ReInput.controllers.Keyboard.enabled);

            // Clicking the hint opens the panel just as the key does.
            Run("host 8", "click Press F8 for Player Manager");
            Assert.Contains("Devices: 1   People: 1   Max: 100", Screen());
        }

        [Fact]
        public void BlockGameInputTurnsKeyboardAndMouseOffWhileOpenWithTheConfiguredKeyAndNoHint()
        {
            // F6 replaces F8 and the hint is hidden, so the closed screen draws nothing and F8 no
            // longer opens it.
            Start("[PlayerManager]", "ToggleKey = F6", "BlockGameInput = true", "ShowHint = false");
            Assert.Equal("", Screen());
            Run("key F8");
            Assert.Equal("", Screen());

            Run("key F6");
            Assert.False(ReInput.controllers.Keyboard.enabled);
            Assert.False(ReInput.controllers.Mouse.enabled);
            Run("key F6");
            Assert.True(ReInput.controllers.Keyboard.enabled);
            Assert.True(ReInput.controllers.Mouse.enabled);
        }

        [Fact]
        public void TheListShowsEachDeviceWithItsPlayersAndTheSearchFiltersThem()
        {
            Start();
            // Host, two joins and one split-screen player give 3 devices and 4 people; a device
            // with two players shows its count, with the extra person on an indented row beneath
            // it.
            Run("host 8", "join Bob STEAM Steam", "join Ann PS5 PSN", "split Ann Cat", "key F8");
            var screen = Screen();
            Assert.Contains("Devices: 3   People: 4   Max: 100", screen);
            Assert.Contains("Ann   (PlayStation 5)   2 players  [Kick]  [Ban]", screen);
            Assert.Contains("      Cat   (PlayStation 5)  [Profile]", screen);

            // The search is matched without regard to case; the header then counts 2 of the 4
            // players, and the non-matching rows are left out.
            Run("type 0 CAT");
            screen = Screen();
            Assert.Contains("In your world (2 of 4 players)", screen);
            Assert.DoesNotContain("Bob", screen);

            // Clear empties the search, so every row comes back.
            Run("click Clear");
            Assert.Contains("Bob   (Steam)  [Profile]  [Kick]  [Ban]", Screen());
        }

        [Fact]
        public void KickTakesTheDeviceOutOfTheSession()
        {
            Start();
            // Naming the row makes the click hit the Kick button on that player's line rather than
            // the first Kick drawn.
            Run("host 8", "join Bob STEAM Steam", "join Ann PS5 PSN", "key F8", "click Kick | Bob");
            Assert.DoesNotContain(Devices, c => c.Name == "Bob");
            Assert.Equal(2, Devices.Count);
            Assert.Contains("Kicked Bob", Screen());
        }

        [Fact]
        public void BanKeepsTheDeviceOutUntilUnbanned()
        {
            Start();
            Run("host 8", "join Bob STEAM Steam 76561190000000001 0123456789abcdef0123456789abcdef", "key F8", "click Ban | Bob");
            // The ban writes one line per key, each followed by |name: the EOS id with an eos:
            // prefix first, then the Steam id; [1..] skips the file's first line.
            Assert.Equal(new[] { "eos:0123456789abcdef0123456789abcdef|Bob", "76561190000000001|Bob" }, File.ReadAllLines(BanFile)[1..]);
            Assert.Single(Devices);

            // A new Steam id with the same EOS id is still caught, through the EOS id.
            Run("join Bob STEAM Steam 76561190000000002 0123456789abcdef0123456789abcdef");
            Assert.Contains("[Ban] Kicking banned player 'Bob' (EOS id 0123456789abcdef0123456789abcdef)", Output);
            Assert.Single(Devices);
            // The banned list shows two entries, one per key.
            Assert.Contains("Banned (2)", Screen());

            // Two Unban clicks remove both keys; the wait runs frames so that any kick would
            // happen before the device count is checked.
            Run("click Unban", "click Unban", "join Bob STEAM Steam 76561190000000001 0123456789abcdef0123456789abcdef", "wait 2");
            Assert.DoesNotContain("Bob", File.ReadAllText(BanFile));
            Assert.Equal(2, Devices.Count);

            Start();
            File.WriteAllLines(BanFile, new[] { "# bans", "76561190000000009|Eve" });
            // The lock covers only the host and the join; after it is released, the ban click is
            // still expected to leave the file's two original lines untouched.
            using (File.Open(BanFile, FileMode.Open, FileAccess.Read, FileShare.None))
                Run("host 8", "join Bob STEAM Steam 76561190000000001");
            Run("key F8", "click Ban | Bob");
            Assert.Equal(new[] { "# bans", "76561190000000009|Eve" }, File.ReadAllLines(BanFile));
        }

        [Fact]
        public void BansMatchByEosIdThenUserIdThenName()
        {
            Start();
            var bob = new DeviceRow { Name = "Bob", EosId = "E1", People = { new PersonRow { Name = "Bob", UserId = "U1" } } };
            Bans.Add(bob);
            Bans.Add(new DeviceRow { Name = "Zed" });

            // Order is EOS id, then user id, then name, and the result names the key that matched.
            Assert.Equal("EOS id E1", Bans.FindMatch(new DeviceRow { Name = "Other", EosId = "E1" }));
            Assert.Equal("id U1", Bans.FindMatch(new DeviceRow { Name = "Other", EosId = "E2", People = { new PersonRow { UserId = "U1" } } }));
            // The second device was banned without ids, so its name is a key; the first was banned
            // with ids, so a device sharing only the name Bob does not match.
            Assert.Equal("name Zed", Bans.FindMatch(new DeviceRow { Name = "Zed", EosId = "E3" }));
            Assert.Null(Bans.FindMatch(new DeviceRow { Name = "Bob", EosId = "E2", People = { new PersonRow { UserId = "U2" } } }));
        }

        [Fact]
        public void ABannedDeviceIsKickedAtMostOnceEveryFiveSecondsAndTheHostNever()
        {
            // Both the host and Bob are banned by name.
            File.WriteAllLines(BanFile, new[] { "name:Host|Host", "name:Bob|Bob" });
            Start();
            Object.Destroy(WobblyNetworkManager.Instance);
            Run("host 8", "join Bob STEAM Steam", "wait 6");
            // Over six seconds a five-second gap allows two kicks, at the join and about five
            // seconds later, while the host's own name ban never kicks.
            Assert.Equal(2, Count(@"\[Ban\] Kicking banned player 'Bob'"));
            Assert.Equal(0, Count(@"\[Ban\] Kicking banned player 'Host'"));
        }

        [Fact]
        public void ProfileOpensTheXboxSteamAndPsnPages()
        {
            Start();
            Run("host 8", "join Xav GAMECORE Xbox", "join Bob STEAM Steam 76561190000000001", "join Ann PS5 PSN", "key F8",
                "click Profile | Xav", "click Profile | Bob", "click Profile | Ann");
            // Each platform opens its own profile page: Xbox by name, Steam by the numeric id, PSN
            // by name.
            Assert.Contains("[Browser] Opening https://www.xbox.com/en-US/play/user/Xav", Output);
            Assert.Contains("[Browser] Opening https://steamcommunity.com/profiles/76561190000000001", Output);
            Assert.Contains("[Browser] Opening https://psnprofiles.com/Ann", Output);
        }

        [Fact]
        public void ProfileSaysWhyThereIsNoPageAndTheButtonCanBeTurnedOff()
        {
            Start();
            // Switch and Luna have no profile pages at all; the two Steam devices, one without an
            // id and one with id 1234, both get the plain no-page notice.
            Run("host 8", "join Sue SWITCH Switch", "join Lu LUNA Luna", "join Pat STEAM PC", "join Bob STEAM Steam 1234", "key F8");
            Run("click Profile | Sue");
            Assert.Contains("Nintendo doesn't have public profile pages, so there's nothing to open for Sue.", Screen());
            Run("click Profile | Lu");
            Assert.Contains("Amazon Luna doesn't have public profile pages, so there's nothing to open for Lu.", Screen());
            Run("click Profile | Pat");
            Assert.Contains("No profile page for Pat (Steam).", Screen());
            Run("click Profile | Bob");
            Assert.Contains("No profile page for Bob (Steam).", Screen());
            Assert.DoesNotContain("[Browser]", Output);

            // With ProfileButton off, no Profile buttons are drawn.
            Start("[PlayerManager]", "ProfileButton = false");
            Run("host 8", "join Bob STEAM Steam 76561190000000001", "key F8");
            Assert.DoesNotContain("[Profile]", Screen());
        }

        [Fact]
        public void PlatformNamePrefersTheDeviceThenThePlayerAndGameCoreLast()
        {
            // The device's platform wins over the player's and is matched without regard to case.
            // GAMECORE defers to the player's platform and falls back to Xbox; an unknown string
            // is shown as given, and null as Unknown.
            Assert.Equal("PlayStation 5", PlatformName("ps5", CrossPlayPlatform.Xbox));
            Assert.Equal("PC", PlatformName("GAMECORE", CrossPlayPlatform.PC));
            Assert.Equal("Xbox", PlatformName("GAMECORE", null));
            Assert.Equal("WEIRD", PlatformName("WEIRD", null));
            Assert.Equal("Unknown", PlatformName(null, null));
        }

        [Fact]
        public void AnAnnouncementIsConfirmedAndRepeatedAsABanner()
        {
            Start();
            // Send asks for confirmation, showing the message in quotes.
            Run("host 8", "key F8", "type 1 Party at the lighthouse!", "click Send");
            Assert.Contains("\"Party at the lighthouse!\"", Screen());
            // After Confirm, 15 seconds with the default settings is expected to show three
            // banners.
            Run("click Confirm", "wait 15");
            Assert.Equal(3, Count(@"\[Banner\] Party at the lighthouse!"));
        }

        [Fact]
        public void AnAnnouncementNeedsTextWaitsForTheLastOneAndStopsWhenHostingEnds()
        {
            Start();
            Run("host 8", "key F8", "click Send");
            Assert.Contains("Type a message first.", Screen());
            // Back cancels, so no banner appears during the wait.
            Run("type 1 Hi", "click Send", "click Back", "wait 5");
            Assert.Contains("Announcement not sent.", Screen());
            Assert.Equal(0, Count(@"\[Banner\]"));

            Run("type 1 Hi", "click Send", "click Confirm", "type 1 Again", "click Send");
            // A second message sent right after the first must wait; the pattern accepts 10 or 11
            // seconds left.
            Assert.Matches("Wait 1[01] more seconds", Screen());
            // Stopping hosting ends the repeats, so only one banner of the first message is
            // counted.
            Run("unhost", "wait 10");
            Assert.Equal(1, Count(@"\[Banner\] Hi"));
        }

        [Fact]
        public void TheCopyCountFillsTheDisplayTimeWithinItsLimits()
        {
            Start("[Announcements]", "DisplaySeconds = 60", "RepeatEverySeconds = 10");
            NotificationManager.PromptShowTime = 0.3f;
            Run("host 8", "key F8", "type 1 " + new string('x', 90), "click Send", "click Confirm");
            // A 60-second display with a 10-second repeat gives 6 copies; the log reports a banner
            // time of 3s and the 90-character text cut to 80.
            Assert.Contains("[Announce] Sending x6, one every 10s (banner time 3s): " + new string('x', 80), Output);

            Start("[Announcements]", "DisplaySeconds = 60", "RepeatEverySeconds = 2");
            Run("host 8", "key F8", "type 1 Hi", "click Send", "click Confirm");
            // A 2-second repeat is raised to 4 seconds, so 60 / 4 gives 15 copies.
            Assert.Contains("[Announce] Sending x15, one every 4s (banner time 3.5s): Hi", Output);
        }

        [Fact]
        public void ListFilesSkipBlankAndCommentLinesAndKeepKeysUnique()
        {
            Start();
            // Blank lines and lines whose first non-space is # are skipped, a line without a pipe
            // uses the whole line as both key and name, and keys and names are trimmed.
            File.WriteAllLines(Path.Combine(ConfigDir, "list.txt"), new[] { "# header", "", "   # indented comment", "noPipe", " a | Ann ", "b|Bea" });
            var list = new PlayerListFile("list.txt", "# header");
            Assert.Equal(new[] { "noPipe=noPipe", "a=Ann", "b=Bea" }, list.All().ConvertAll(e => e.Key + "=" + e.Name));

            // An existing key keeps its old entry and a new key is appended; on save only the
            // given header is written back, so read comments and blank lines are dropped.
            list.Add("a", "Other");
            list.Add("c", "Cy");
            Assert.Equal(new[] { "# header", "noPipe|noPipe", "a|Ann", "b|Bea", "c|Cy" }, File.ReadAllLines(Path.Combine(ConfigDir, "list.txt")));
        }
    }
}
