/*
 * Drives the plug-in from text commands in place of a running game. The constructor sets the
 * config folder, loads the plug-in and builds the game objects that the plug-in reaches through
 * singletons. Execute turns the first word of a line into one call on the networking, input or
 * client-side objects, then runs frames so that per-frame code reacts. Players and Find look
 * people up through the default network manager's devices and GameInstance, so they see only the
 * current session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HawkNetworking;
using LargerLobbyMod;
using Rewired;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plug-in as the loader does, sets up the game's stand-in objects,
    /// and turns each command into one game event, then runs a second of frames.
    /// </summary>
    public class ExampleHost
    {
        /// <summary>
        /// An unknown command, or one whose word count fails its when guard, reaches the default
        /// case and prints this text.
        /// </summary>
        public const string Usage = @"Commands:
  host [SIZE] [xbox]                       host a lobby of the game's own size SIZE (8)
  unhost                                   stop hosting
  join NAME DEVICE PLATFORM [USERID] [EOSID]  a device joins with one player
  badauth NAME                             a joining device fails authentication
  split OWNER NAME                         a second player joins on OWNER's device
  leave NAME                               that player's device disconnects
  walk NAME|me X Y Z                       that character is now there
  key KEY | click TEXT [| ROW] | type N TEXT   input for the next frame
  wait SECONDS | show                      run frames | print the screen, banner and players
  kicked CODE | failed MESSAGE CODE        this machine, as a client, is kicked or can't join";

        readonly EOSNetworkManager eos;
        readonly GameCoreNetworkManager xbox;
        readonly LocalPlayerManager localPlayers;
        readonly NotificationManager notifications;
        readonly PlayerCharacter prefab;
        /// <summary>
        /// Made-up devices get ids from 1, since the host's own device has id 0.
        /// </summary>
        int nextConnectionId = 1;

        public ExampleHost(string configPath)
        {
            // This must come before the plug-in is built, because its base constructor reads
            // ConfigPath to place its .cfg file.
            Paths.ConfigPath = configPath;
            new Plugin().Load();

            // Built first, this manager becomes the default one until another hosts.
            // GameCoreNetworkManager only takes over when 'host ... xbox' is used.
            eos = new EOSNetworkManager();
            xbox = new GameCoreNetworkManager();
            new WobblyNetworkManager();
            new GameInstance();
            localPlayers = new LocalPlayerManager();
            new DayNightCycle();
            new WeatherSystem("Sunny", "Cloudy", "Rain", "Thunder and Lighting", "Snow");
            notifications = new NotificationManager();
            prefab = new PlayerCharacter();
            ReInput.isReady = true;
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }

        public void Execute(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // This is null until something hosts; unhost, join and badauth allow for that.
            var manager = HawkNetworkManager.DefaultInstance;
            switch (words[0].ToLowerInvariant())
            {
                case "host":
                    // SIZE is optional: 'host 12' gives 12, while 'host xbox' fails to parse
                    // 'xbox', gives 8 and hosts on the Xbox manager.
                    int size = words.Length > 1 && int.TryParse(words[1], out var n) ? n : 8;
                    (words.Contains("xbox") ? xbox : eos).HostServer(size, "Host");
                    break;
                case "unhost":
                    manager?.StopHosting();
                    break;
                case "join" when words.Length >= 4:
                    // A sixth word makes an EOS connection that carries it as the remote user id.
                    // With only USERID, the device is a plain connection and USERID goes to the
                    // player.
                    var connection = words.Length > 5
                        ? new EOSConnection(nextConnectionId++, words[1], words[2], words[5])
                        : new HawkConnection(nextConnectionId++, words[1], words[2]);
                    // The platform name is matched case-insensitively; an unknown one throws, and
                    // Program's loop prints the message.
                    var player = NewPlayer(words[1], words.Length > 4 ? words[4] : null, Enum.Parse<CrossPlayPlatform>(words[3], true));
                    // A player who is turned away, or who finds no session, is destroyed rather
                    // than left behind.
                    if (manager == null || !manager.Join(connection, player)) UnityEngine.Object.Destroy(player);
                    break;
                case "badauth" when words.Length == 2:
                    manager?.OnAuthenticationFailed(new HawkConnection(nextConnectionId++, words[1], "STEAM"));
                    break;
                case "split" when words.Length == 3:
                    var owner = Find(words[1]);
                    localPlayers.ServerRequestLocalPlayerJoin(owner.Connection, NewPlayer(words[2], null, owner.Controller.GetCrossPlayPlatform()));
                    break;
                case "leave" when words.Length == 2:
                    manager.ConnectionLost(Find(words[1]).Connection);
                    break;
                case "walk" when words.Length == 5:
                    var character = Find(words[1]).Controller.GetPlayerCharacter();
                    // Only the position changes, because the current rotation is passed back.
                    // Number reads the coordinates with a dot decimal whatever the machine's
                    // culture.
                    character.SetPlayerPositionAndRotation(new Vector3(Number(words[2]), Number(words[3]), Number(words[4])),
                        character.GetPlayerTransform().rotation, false);
                    break;
                case "key" when words.Length == 2:
                    Engine.PressKey(Enum.Parse<KeyCode>(words[1], true));
                    break;
                case "click" when words.Length >= 2:
                    // This takes everything after the command word and splits it at '|': 'click
                    // Save game | 2' gives the text 'Save game' and the row '2'.
                    var parts = line.Trim().Split(' ', 2)[1].Split('|');
                    Engine.Click(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : null);
                    break;
                case "type" when words.Length >= 2:
                    // This splits into at most three pieces, so TEXT keeps its spaces: 'type 2
                    // hello world' gives 2 and 'hello world'.
                    var typed = line.Trim().Split(' ', 3);
                    Engine.Type(int.Parse(typed[1]), typed.Length > 2 ? typed[2] : "");
                    break;
                // This runs its own span of frames and returns, skipping the second at the end.
                case "wait" when words.Length == 2:
                    Engine.Run(Number(words[1]));
                    return;
                case "show":
                    // One frame of a tenth of a second runs before the screen is printed.
                    Engine.RunFrame(0.1f);
                    foreach (var shown in Engine.ScreenLines) Console.WriteLine("| " + shown);
                    Console.WriteLine("Banner: " + (notifications.Current ?? "(none)"));
                    foreach (var (_, controller) in Players())
                        Console.WriteLine(controller.GetPlayerName() + " stands at " + controller.GetPlayerCharacter()?.GetPlayerPosition());
                    return;
                case "kicked" when words.Length == 2:
                    WobblyNetworkManager.Instance.OnKicked(int.Parse(words[1]));
                    break;
                case "failed" when words.Length >= 3:
                    // The last word is the code and the words between are the message: 'failed
                    // Lobby is full 7' gives 'Lobby is full' and 7.
                    WobblyNetworkManager.Instance.OnFailedToConnect(string.Join(" ", words, 1, words.Length - 2), null, int.Parse(words[^1]));
                    break;
                default:
                    Console.WriteLine(Usage);
                    return;
            }
            Engine.Run(1f);
        }

        PlayerController NewPlayer(string name, string userId, CrossPlayPlatform platform) =>
            new PlayerController(name, userId, platform) { playerCharacterPrefab = prefab };

        /// <summary>Every player in the session, with their device.</summary>
        static IEnumerable<(HawkConnection Connection, PlayerController Controller)> Players() =>
            (HawkNetworkManager.DefaultInstance?.GetPlayers().ToArray() ?? new HawkConnection[0])
                .SelectMany(connection => GameInstance.Instance.PlayersOn(connection).Select(controller => (connection, controller)));

        /// <summary>The player with that name ('me' for the host) and their device.</summary>
        static (HawkConnection Connection, PlayerController Controller) Find(string name)
        {
            // 'me' is the first player listed on this machine's own device, which is the host's
            // player. Other names match case-insensitively, and the first match wins.
            foreach (var player in Players())
                if (name == "me" ? player.Connection.Me : string.Equals(player.Controller.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase))
                    return player;
            throw new ArgumentException("Nobody called '" + name + "' is in the session.");
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
