/*
 * Builds a host-only IMGUI panel, toggled by a configured key, that lists connected devices with
 * the local players on each and drives kicks, bans, repeated announcements and the teleport, jail
 * and world tools. Update polls the key, sends any announcement copy that is due and ticks the
 * teleporter every frame. Once per ScanInterval of unscaled time it rebuilds the device rows from
 * the network manager, then enforces bans and jail against them. OnGUI draws from those cached
 * rows, so the lists can trail the lobby by up to a second. Button handlers only set shared fields
 * (tab, confirmation flags, pending text, status) or call the Bans, Jail, Teleporter and
 * WorldControl helpers, and most of them report through the single status line.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace LargerLobbyMod
{
    /// <summary>
    /// In-game player manager: a hotkey toggles a panel for the host to list, kick and ban
    /// players, send announcements and use the teleport, jail and world tools.
    ///
    /// Kick/ban works on the connection, which is the whole device, so it lists devices with the
    /// people sharing each one underneath.
    /// </summary>
    public class PlayerManagerUI : MonoBehaviour
    {
        /// <summary>
        /// Refresh asks for local slots 0 to 3 on each connection, so a person in any higher slot
        /// is not listed, banned by user id or passed to jail enforcement.
        /// </summary>
        const int MaxLocalPlayersPerDevice = 4;
        /// <summary>
        /// Seconds of unscaled time between rebuilds of rows, so scanning and ban checks run once a
        /// second instead of every frame.
        /// </summary>
        const float ScanInterval = 1f;

        /// <summary>
        /// True while the panel is shown; only Toggle flips it, and Toggle also saves and restores
        /// the cursor and game input around it.
        /// </summary>
        bool open;
        /// <summary>
        /// Saved when the panel opens, because OnGUI then forces the cursor visible and unlocked on
        /// every GUI pass until it closes.
        /// </summary>
        bool savedCursorVisible;
        CursorLockMode savedCursorLock;
        /// <summary>
        /// Scroll positions persist between frames because IMGUI rebuilds the whole layout on every
        /// pass.
        /// </summary>
        Vector2 scroll;
        Vector2 bannedScroll;
        // The message is held back until Confirm is clicked.
        string pendingAnnouncement;
        /// <summary>
        /// While true, DrawPanel draws only the announcement prompt in place of the tabs and lists.
        /// </summary>
        bool confirming;
        /// <summary>
        /// Unscaled time before which TrySendAnnouncement refuses a new message; SendAnnouncement
        /// sets it to when the last copy's banner should be gone.
        /// </summary>
        float nextAnnounceAllowed;
        /// <summary>
        /// Records whether SetGameInputBlocked really disabled the devices, so closing restores
        /// only what opening changed.
        /// </summary>
        bool inputBlocked;
        /// <summary>
        /// Keyboard and mouse enabled flags as they were before blocking, written back on unblock.
        /// </summary>
        bool savedKeyboardEnabled;
        bool savedMouseEnabled;
        /// <summary>
        /// Used both as the TextArea typing limit and as the cut-off in TrySendAnnouncement.
        /// </summary>
        const int MaxAnnouncementLength = 80;
        /// <summary>
        /// Upper bound on copies however long the configured announcement time is.
        /// </summary>
        const int MaxAnnouncementCopies = 15;
        const float AnnounceBoxHeight = 44f;
        // Announcements are repeated so late arrivals see them.
        string announceCurrent;
        /// <summary>
        /// Copies still to send; UpdateAnnouncement does nothing while this is zero, and it is
        /// zeroed when sending fails or hosting stops.
        /// </summary>
        int announceCopiesLeft;
        /// <summary>
        /// Seconds between copies of the current announcement, fixed when it is sent.
        /// </summary>
        float announceInterval;
        /// <summary>
        /// Unscaled time at which UpdateAnnouncement may send the next copy.
        /// </summary>
        float nextCopyTime;
        /// <summary>
        /// Unscaled time of the next Refresh.
        /// </summary>
        float nextScan;
        /// <summary>
        /// Filter text; empty shows everything. It is trimmed only when compared, and the
        /// comparison ignores case.
        /// </summary>
        string search = "";
        string announceText = "";
        /// <summary>
        /// Device snapshot cleared and refilled by Refresh and read by the drawing code, which
        /// mostly iterates a ToArray copy.
        /// </summary>
        readonly List<DeviceRow> rows = new List<DeviceRow>();
        /// <summary>
        /// Connection id mapped to the unscaled time before which EnforceBan will not kick that id
        /// again.
        /// </summary>
        readonly Dictionary<int, float> recentlyKicked = new Dictionary<int, float>();
        /// <summary>
        /// Keys of messages already logged; shared by LogOnce and the EOS id format warning.
        /// </summary>
        readonly HashSet<string> loggedErrors = new HashSet<string>();
        /// <summary>
        /// Text of the status line; when empty the panel draws a single space so the line keeps its
        /// height.
        /// </summary>
        string status = "";
        // Which tab is showing: 0 is the players list, 1 is Teleport, 2 is Jail, 3 is World.
        int tab;
        Vector2 teleportScroll;
        Vector2 jailScroll;
        Vector2 worldScroll;
        // "Bring everyone to me" has to be confirmed first.
        bool confirmingBringAll;

        /// <summary>
        /// Il2CppInterop wraps the native object through this pointer constructor.
        /// </summary>
        public PlayerManagerUI(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Shared empty option array for GUILayout calls that take no options, so those calls do
        /// not allocate one each frame.
        /// </summary>
        static readonly Il2CppReferenceArray<GUILayoutOption> NoOptions = new Il2CppReferenceArray<GUILayoutOption>(0);

        /// <summary>
        /// One connection as seen at the last scan. IsHost is true for the host's own connection,
        /// which keeps it out of kicking, banning, jailing and teleporting.
        /// </summary>
        internal class DeviceRow
        {
            public HawkConnection Connection;
            public int Id;
            public string Name;
            public string Platform;
            public bool IsHost;
            public string EosId;
            public readonly List<PersonRow> People = new List<PersonRow>();
        }

        /// <summary>
        /// One local player on a device. Local is the slot index 0 to 3 used to look up the
        /// controller, and EosId and DevicePlatform are copied from the device so ban, jail and
        /// platform naming can work from a person alone.
        /// </summary>
        internal class PersonRow
        {
            public string Name;
            public string UserId;
            public CrossPlayPlatform Platform;
            public PlayerController Controller;
            public int Local;
            public string EosId;
            public string DevicePlatform;
        }

        /// <summary>
        /// Each stage has its own try so a failure in one still lets the rest run; a failing
        /// announcement stage also drops the copies still waiting.
        /// </summary>
        void Update()
        {
            try { if (Input.GetKeyDown(Plugin.PlayerManagerKey.Value)) Toggle(); }
            catch (Exception e) { LogOnce("input", e); }

            try { UpdateAnnouncement(); }
            catch (Exception e) { announceCopiesLeft = 0; LogOnce("announce", e); }

            try { Teleporter.Tick(); }
            catch (Exception e) { LogOnce("teleport", e); }

            // Until the scan time comes this return skips Refresh, while the stages above keep
            // running every frame.
            if (Time.unscaledTime < nextScan) return;
            // The next scan time is set before calling Refresh, so a Refresh that throws still
            // waits a full interval before it is tried again.
            nextScan = Time.unscaledTime + ScanInterval;
            try { Refresh(); }
            catch (Exception e) { LogOnce("refresh", e); }
        }

        /// <summary>
        /// Also called by the hint button. Closing drops any pending confirmation, so a reopened
        /// panel starts on the normal view.
        /// </summary>
        void Toggle()
        {
            open = !open;
            status = "";
            if (open)
            {
                savedCursorVisible = Cursor.visible;
                savedCursorLock = Cursor.lockState;
            }
            else
            {
                Cursor.visible = savedCursorVisible;
                Cursor.lockState = savedCursorLock;
                confirming = false;
                pendingAnnouncement = null;
                confirmingBringAll = false;
            }
            // Called on every toggle; SetGameInputBlocked returns early when the requested state
            // already holds.
            SetGameInputBlocked(open);
            Plugin.Logger.LogInfo("[PlayerManager] " + (open ? "opened" : "closed"));
        }

        // Stops keyboard and mouse input from reaching the game while the panel is open,
        // and restores the previous state when it closes.
        void SetGameInputBlocked(bool block)
        {
            try
            {
                // Skipping repeat calls keeps the saved flags from being overwritten with the
                // already-disabled values.
                if (block == inputBlocked) return;
                // With the option off nothing is disabled and inputBlocked stays false, so the
                // matching close also returns at the first check.
                if (block && !Plugin.PlayerManagerBlockInput.Value) return;
                // If Rewired is not ready the state is left as it was, and the next toggle tries
                // again.
                if (!Rewired.ReInput.isReady) return;

                var controllers = Rewired.ReInput.controllers;
                if (block)
                {
                    // Saved before disabling, otherwise the restore would write back false.
                    savedKeyboardEnabled = controllers.Keyboard.enabled;
                    savedMouseEnabled = controllers.Mouse.enabled;
                    controllers.Keyboard.enabled = false;
                    controllers.Mouse.enabled = false;
                }
                else
                {
                    controllers.Keyboard.enabled = savedKeyboardEnabled;
                    controllers.Mouse.enabled = savedMouseEnabled;
                }
                // Set only after the change has gone through; an exception above leaves the flag
                // as it was.
                inputBlocked = block;
            }
            catch (Exception e) { LogOnce("input-block", e); }
        }

        /// <summary>
        /// Only stages the text: Send trims it, rejects an empty message, cuts it to the length
        /// limit and applies the cool-down, and DrawConfirm does the actual sending.
        /// </summary>
        void TrySendAnnouncement()
        {
            var text = (announceText ?? "").Trim();
            if (text.Length == 0) { status = "Type a message first."; return; }
            // The TextArea already limits typing, so this cut only matters when the field holds
            // more than the limit when Send is clicked.
            if (text.Length > MaxAnnouncementLength) text = text.Substring(0, MaxAnnouncementLength);

            if (Time.unscaledTime < nextAnnounceAllowed)
            {
                // Rounded up, so 2.3 seconds remaining reads as 3 more seconds.
                status = "The last announcement is still showing. Wait "
                    + Mathf.CeilToInt(nextAnnounceAllowed - Time.unscaledTime) + " more seconds.";
                return;
            }

            pendingAnnouncement = text;
            confirming = true;
        }

        /// <summary>
        /// Drawn in place of everything below the status line; both buttons clear confirming, so
        /// the next frame shows the normal view again.
        /// </summary>
        void DrawConfirm()
        {
            GUILayout.Space(10);
            GUILayout.Label("Send this to everyone in your world?", NoOptions);
            GUILayout.Space(6);
            GUILayout.Label("\"" + pendingAnnouncement + "\"", NoOptions);
            GUILayout.Space(10);
            GUILayout.BeginHorizontal(NoOptions);
            if (GUILayout.Button("Back", Width(100)))
            {
                confirming = false;
                pendingAnnouncement = null;
                status = "Announcement not sent.";
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Confirm", Width(100)))
            {
                confirming = false;
                // The text is taken and the field cleared before sending, so the pending message
                // cannot be sent twice.
                var text = pendingAnnouncement;
                pendingAnnouncement = null;
                if (text != null) SendAnnouncement(text);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Fixes the copy count and spacing and stores them for UpdateAnnouncement; nextCopyTime is
        /// set to now, so the first copy goes out on the next Update.
        /// </summary>
        void SendAnnouncement(string text)
        {
            if (UnityEngine.Object.FindObjectOfType<NotificationManager>() == null)
            {
                status = "Can't send: the game's notification system wasn't found.";
                return;
            }

            // Copies are spaced at least one banner time apart. Copy count = how much of the
            // announcement time fits (first copy included).
            float promptShowTime = NotificationManager.PromptShowTime;
            // Short or non-positive banner times fall back to 3 seconds so the spacing cannot
            // shrink toward zero.
            if (promptShowTime <= 0.5f) promptShowTime = 3f;
            // Half a second of margin is added to each banner slot.
            float queueTime = promptShowTime + 0.5f;
            float interval = Mathf.Max(queueTime, Plugin.AnnouncementInterval.Value);
            // Worked example: banner 3 s gives queueTime 3.5; with interval setting 10 and
            // announcement time 60, floor((60 - 3.5) / 10) + 1 = 6 copies. An announcement time
            // below queueTime makes the floor negative, and the clamp raises the count to 1.
            int copies = Mathf.Clamp(Mathf.FloorToInt((Plugin.AnnouncementSeconds.Value - queueTime) / interval) + 1, 1, MaxAnnouncementCopies);

            announceCurrent = text;
            announceCopiesLeft = copies;
            announceInterval = interval;
            nextCopyTime = Time.unscaledTime;
            // With 6 copies 10 s apart and queueTime 3.5, new announcements are refused for 5 * 10
            // + 3.5 = 53.5 s, when the last banner ends.
            nextAnnounceAllowed = Time.unscaledTime + (copies - 1) * interval + queueTime;
            // Cleared for the next message
            announceText = "";
            // Clears any earlier refusal message once the send is accepted.
            status = "";
            Plugin.Logger.LogInfo("[Announce] Sending x" + copies + ", one every " + interval
                + "s (banner time " + promptShowTime + "s): " + text);
        }

        /// <summary>
        /// Runs every frame from Update and sends at most one copy per call.
        /// </summary>
        void UpdateAnnouncement()
        {
            if (announceCopiesLeft <= 0 || Time.unscaledTime < nextCopyTime) return;

            var manager = HawkNetworkManager.DefaultInstance;
            var notificationManager = UnityEngine.Object.FindObjectOfType<NotificationManager>();
            // Host only; the remaining copies are dropped otherwise.
            if (manager == null || !manager.IsServer() || notificationManager == null)
            {
                announceCopiesLeft = 0;
                return;
            }
            // The next copy is timed from this send, so a late frame pushes every following copy
            // back by the same amount.
            notificationManager.ServerQueuePrompt(announceCurrent);
            announceCopiesLeft--;
            nextCopyTime = Time.unscaledTime + announceInterval;
        }

        /// <summary>
        /// Rebuilds rows from scratch each scan, then runs ban enforcement on each device, jail
        /// enforcement and the world tick.
        /// </summary>
        void Refresh()
        {
            // Cleared first, so when not hosting the lists are empty and the later steps are
            // skipped.
            rows.Clear();
            var manager = HawkNetworkManager.DefaultInstance;
            if (manager == null || !manager.IsServer()) return;
            // Without a GameInstance the devices are still listed but with no people, which also
            // removes them from jail and teleport lists.
            var game = UnitySingleton<GameInstance>.InstanceExists ? UnitySingleton<GameInstance>.Instance : null;

            var connections = manager.GetPlayers();
            if (connections == null) return;
            for (int i = 0; i < connections.Count; i++)
            {
                var conn = connections[i];
                if (conn == null) continue;

                // Me is included in IsHost, so the local connection counts as the host row.
                var row = new DeviceRow
                {
                    Connection = conn,
                    Id = conn.Id,
                    Name = conn.Name,
                    Platform = conn.Platform,
                    IsHost = conn.IsHost || conn.Me,
                    EosId = GetEosId(conn)
                };

                if (game != null)
                {
                    // Every slot is tried; an empty slot does not end the loop, so slot 2 can be
                    // found with slot 1 empty.
                    for (int j = 0; j < MaxLocalPlayersPerDevice; j++)
                    {
                        PlayerController controller = null;
                        // A throwing lookup is treated like an empty slot.
                        try { controller = game.GetPlayerController(conn, j); }
                        catch { }
                        if (controller == null) continue;
                        row.People.Add(new PersonRow
                        {
                            Name = controller.GetPlayerName(),
                            UserId = controller.PlatformUserId,
                            Platform = controller.GetCrossPlayPlatform(),
                            Controller = controller,
                            Local = j,
                            EosId = row.EosId,
                            DevicePlatform = row.Platform
                        });
                    }
                }
                // The row is added before the ban check, so a banned device still appears in this
                // scan's list.
                rows.Add(row);
                EnforceBan(row);
            }

            // Gets only non-host people that have a controller.
            if (Plugin.JailEnabled.Value) Jail.Enforce(OtherPeople());

            // Runs once per scan and only while hosting, because Refresh returns earlier
            // otherwise.
            try { WorldControl.Tick(); }
            catch (Exception e) { LogOnce("world", e); }
        }

        // EOS ids are 32 hex characters. Anything else is logged once and not used.
        string GetEosId(HawkConnection conn)
        {
            // TryCast returns null for connections that are not EOS connections, and they get no
            // EOS id.
            try
            {
                var eos = conn.TryCast<EOSConnection>();
                var puid = eos == null ? null : eos.remoteUserId;
                if (puid == null) return null;

                var str = puid.ToString();
                // A valid id must be exactly 32 characters, each a hex digit in either case.
                if (str != null && str.Length == 32
                    && Array.TrueForAll(str.ToCharArray(), Uri.IsHexDigit))
                    return str;

                // One fixed key for every connection, so only the first malformed id of the
                // session is logged.
                if (loggedErrors.Add("eos-format"))
                    Plugin.Logger.LogWarning("[PlayerManager] Unexpected EOS id format: '" + str + "'");
            }
            catch (Exception e) { LogOnce("eos-id", e); }
            return null;
        }

        // Kicks banned devices, at most once every 5 seconds per connection.
        void EnforceBan(DeviceRow row)
        {
            // Called for every device on every scan.
            if (row.IsHost) return;
            string matchedBy = Bans.FindMatch(row);
            if (matchedBy == null) return;
            // Example: kicked at t = 100 stores 105, scans at 101 to 104 return here, and at 105
            // the device is kicked again if still connected.
            if (recentlyKicked.TryGetValue(row.Id, out var until) && Time.unscaledTime < until) return;
            recentlyKicked[row.Id] = Time.unscaledTime + 5f;
            Plugin.Logger.LogWarning("[Ban] Kicking banned player '" + row.Name + "' (" + matchedBy + ")");
            Kick(row);
        }

        /// <summary>
        /// Used by the Kick and Ban buttons and by EnforceBan, so an automatic ban kick also
        /// replaces the status line.
        /// </summary>
        void Kick(DeviceRow row)
        {
            if (row.IsHost) return;
            // Kicking goes through WobblyNetworkManager rather than the HawkNetworkManager used
            // for listing.
            var wob = WobblyNetworkManager.InstanceExists ? WobblyNetworkManager.Instance : null;
            if (wob == null) { status = "Can't kick: network manager not found."; return; }
            wob.KickPlayer(row.Connection);
            Plugin.Logger.LogInfo("[PlayerManager] Kicked '" + row.Name + "' (connection " + row.Id + ")");
            status = "Kicked " + row.Name;
        }

        // Opens the public profile page for the player's platform in the web browser.
        void ShowProfile(PersonRow person)
        {
            // The page is chosen by the player's own platform: name-based pages for the Xbox,
            // PCXbox and PSN values and an id-based page for Steam, which needs an id that passes
            // IsSteamId.
            string url = null;
            // Words used in the status message; only the PSN branch changes it.
            string wasOpened = "profile";
            if ((person.Platform == CrossPlayPlatform.Xbox || person.Platform == CrossPlayPlatform.PCXbox)
                && !string.IsNullOrEmpty(person.Name))
            {
                // The name is escaped so spaces and other reserved characters survive in the
                // address.
                url = "https://www.xbox.com/en-US/play/user/" + Uri.EscapeDataString(person.Name);
            }
            else if (person.Platform == CrossPlayPlatform.Steam && IsSteamId(person.UserId))
            {
                url = "https://steamcommunity.com/profiles/" + person.UserId;
            }
            else if (person.Platform == CrossPlayPlatform.PSN && !string.IsNullOrEmpty(person.Name))
            {
                url = "https://psnprofiles.com/" + Uri.EscapeDataString(person.Name);
                wasOpened = "PSNProfiles page";
            }

            // No address means the platform has no page here or the needed name or id is missing;
            // the log line records the platform and id for checking.
            if (url == null)
            {
                if (person.Platform == CrossPlayPlatform.Switch)
                    status = "Nintendo doesn't have public profile pages, so there's nothing to open for " + person.Name + ".";
                else if (person.Platform == CrossPlayPlatform.Luna)
                    status = "Amazon Luna doesn't have public profile pages, so there's nothing to open for " + person.Name + ".";
                else
                    status = "No profile page for " + person.Name + " (" + PlatformName(person) + ").";
                Plugin.Logger.LogInfo("[PlayerManager] No profile page for '" + person.Name
                    + "', platform " + person.Platform + ", id '" + person.UserId + "'");
                return;
            }

            // Application.OpenURL passes the address to the system's default handler.
            Application.OpenURL(url);
            status = "Opened " + person.Name + "'s " + wasOpened + " in your web browser.";
            Plugin.Logger.LogInfo("[PlayerManager] Opened profile page for '" + person.Name
                + "' (" + person.Platform + ")");
        }

        /// <summary>
        /// Order of precedence: a known device string (any letter case), then the player's
        /// CrossPlayPlatform, then "GAMECORE", then the raw device string or "Unknown". Example:
        /// device "ps4" gives "PlayStation 4" whatever the player; device "GAMECORE" with player
        /// PCXbox gives "PC (Xbox app)", and with no player gives "Xbox".
        /// </summary>
        internal static string PlatformName(string devicePlatform, CrossPlayPlatform? player)
        {
            // The device's platform takes precedence over the player's own platform.
            switch ((devicePlatform ?? "").ToUpperInvariant())
            {
                case "PS5": return "PlayStation 5";
                case "PS4": return "PlayStation 4";
                case "SWITCH2": return "Nintendo Switch 2";
                case "SWITCH": return "Nintendo Switch";
                case "LUNA": return "Amazon Luna";
                case "STEAM": return "Steam";
            }

            // Reached only when the device string is not one of the known values.
            if (player.HasValue)
            {
                switch (player.Value)
                {
                    case CrossPlayPlatform.Xbox: return "Xbox";
                    case CrossPlayPlatform.PCXbox: return "PC (Xbox app)";
                    case CrossPlayPlatform.PSN: return "PlayStation";
                    case CrossPlayPlatform.Switch: return "Nintendo Switch";
                    case CrossPlayPlatform.Steam: return "Steam";
                    case CrossPlayPlatform.Luna: return "Amazon Luna";
                    case CrossPlayPlatform.PC: return "PC";
                    case CrossPlayPlatform.Console: return "Console";
                }
            }

            // Checked after the player's platform, so for this device type the player's own value
            // gives the finer label.
            if (string.Equals(devicePlatform, "GAMECORE", StringComparison.OrdinalIgnoreCase))
                return "Xbox";
            // A device string that matches nothing is shown as it stands.
            return string.IsNullOrEmpty(devicePlatform) ? "Unknown" : devicePlatform;
        }

        /// <summary>
        /// Uses the device platform copied into the person at scan time.
        /// </summary>
        internal static string PlatformName(PersonRow person)
        {
            return PlatformName(person.DevicePlatform, person.Platform);
        }

        // A 17 digit Steam id starts with 7656119.
        static bool IsSteamId(string id)
        {
            // Length, prefix and digits are all required; the loop below accepts only the ASCII
            // digits 0 to 9.
            if (string.IsNullOrEmpty(id) || id.Length != 17 || !id.StartsWith("7656119")) return false;
            foreach (char c in id) if (c < '0' || c > '9') return false;
            return true;
        }

        // ------------------------------------------------------------------
        // IMGUI panel
        // ------------------------------------------------------------------

        bool MatchesSearch(string text)
        {
            // A search of only spaces trims to empty, which matches any non-null text but not
            // null, so rows with a null name are hidden then.
            return search.Length == 0 || (text != null
                && text.IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// A device matches when its own name or any of its people's names matches, and then all of
        /// its people are shown.
        /// </summary>
        bool MatchesSearch(DeviceRow row)
        {
            if (MatchesSearch(row.Name)) return true;
            foreach (var person in row.People)
                if (MatchesSearch(person.Name)) return true;
            return false;
        }

        /// <summary>
        /// While closed only the hint is drawn. While open the cursor is forced free on every GUI
        /// pass, overriding whatever the game sets in between.
        /// </summary>
        void OnGUI()
        {
            try
            {
                if (!open)
                {
                    DrawHint();
                    return;
                }
                // Keep the cursor free while the panel is open.
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                DrawPanel();
            }
            catch (Exception e) { LogOnce("gui", e); }
        }

        /// <summary>
        /// The hint is a semi-transparent button in the top-left corner that opens the panel like
        /// the key does.
        /// </summary>
        void DrawHint()
        {
            if (!Plugin.PlayerManagerShowHint.Value) return;
            // The previous colour is put back so later GUI drawing is not tinted.
            var previous = GUI.color;
            GUI.color = new Color(1, 1, 1, 0.7f);
            if (GUI.Button(new Rect(8, 8, 230, 24), "Press " + Plugin.PlayerManagerKey.Value + " for Player Manager"))
                Toggle();
            GUI.color = previous;
        }

        /// <summary>
        /// The panel is 620 by 700 or the screen size minus 40, whichever is smaller. Below the
        /// header, search, announce row and status line it draws one of: a confirmation prompt, a
        /// tool tab, or the player and ban lists. Every exit path ends the area begun here.
        /// </summary>
        void DrawPanel()
        {
            float w = Mathf.Min(620, Screen.width - 40);
            float h = Mathf.Min(700, Screen.height - 40);
            var panel = new Rect(20, 20, w, h);
            GUI.Box(panel, "");
            GUILayout.BeginArea(new Rect(panel.x + 10, panel.y + 10, panel.width - 20, panel.height - 20));

            var manager = HawkNetworkManager.DefaultInstance;
            if (manager == null || !manager.IsServer())
            {
                GUILayout.Label("Player Manager (" + Plugin.PlayerManagerKey.Value + " to close)", NoOptions);
                GUILayout.Label("Only works while you are hosting.", NoOptions);
                // EndArea is needed before each early return to balance BeginArea.
                GUILayout.EndArea();
                return;
            }

            int totalPeople = 0;
            foreach (var r in rows)
            {
                // A device with no people found still counts as one, so devices with 0 and 3
                // people give 4.
                totalPeople += Math.Max(1, r.People.Count);
            }

            int maxPlayers = manager.GetMaxPlayerCount();

            GUILayout.Label("Player Manager (" + Plugin.PlayerManagerKey.Value + " to close)"
                + "   Devices: " + rows.Count + "   People: " + totalPeople
                + "   Max: " + maxPlayers, NoOptions);

            GUILayout.BeginHorizontal(NoOptions);
            GUILayout.Label("Search:", Width(55));
            float inner = panel.width - 20;
            // The field takes what is left of the inner width after the 55 px label, the 60 px
            // button and 20 px of spacing.
            search = GUILayout.TextField(search ?? "", Width(inner - 55 - 60 - 20));
            if (GUILayout.Button("Clear", Width(60))) search = "";
            GUILayout.EndHorizontal();

            if (Plugin.AnnouncementsEnabled.Value)
            {
                GUILayout.BeginHorizontal(NoOptions);
                GUILayout.Label("Announce\n" + (announceText ?? "").Length + "/" + MaxAnnouncementLength, Width(70));
                // This sets the shared skin style, so any TextArea drawn after it also wraps.
                GUI.skin.textArea.wordWrap = true;
                // Carriage returns are removed before newlines become spaces, so a CRLF pair turns
                // into one space and the message stays on one line.
                announceText = GUILayout.TextArea(announceText ?? "", MaxAnnouncementLength,
                    new Il2CppReferenceArray<GUILayoutOption>(new GUILayoutOption[] { GUILayout.Width(inner - 70 - 60 - 20), GUILayout.Height(AnnounceBoxHeight) }))
                    .Replace("\r", "").Replace("\n", " ");
                if (GUILayout.Button("Send", Width(60))) TrySendAnnouncement();
                GUILayout.EndHorizontal();
            }

            GUILayout.Label(status.Length > 0 ? status : " ", NoOptions);

            // Both confirmation prompts replace everything below the status line until answered.
            if (confirming)
            {
                DrawConfirm();
                GUILayout.EndArea();
                return;
            }

            if (confirmingBringAll)
            {
                DrawBringAllConfirm();
                GUILayout.EndArea();
                return;
            }

            // Everything below the controls shares what's left
            float fixedHeight = Plugin.AnnouncementsEnabled.Value ? 172f : 120f;
            // The 20 px taken off matches the inset of the layout area.
            float available = (panel.height - 20) - fixedHeight;

            // The tab row is only drawn when at least one of the tools is switched on.
            if (Plugin.TeleportEnabled.Value || Plugin.JailEnabled.Value || Plugin.WorldEnabled.Value)
            {
                // The tab row costs 30 px, taken off the space left for the list below.
                GUILayout.BeginHorizontal(NoOptions);
                if (GUILayout.Button(tab == 0 ? "[ Players ]" : "Players", Width(110))) tab = 0;
                if (Plugin.TeleportEnabled.Value && GUILayout.Button(tab == 1 ? "[ Teleport ]" : "Teleport", Width(110))) tab = 1;
                if (Plugin.JailEnabled.Value && GUILayout.Button(tab == 2 ? "[ Jail ]" : "Jail", Width(110))) tab = 2;
                if (Plugin.WorldEnabled.Value && GUILayout.Button(tab == 3 ? "[ World ]" : "World", Width(110))) tab = 3;
                GUILayout.EndHorizontal();
                available -= 30;

                // Each tab also checks its option, so a tab whose feature was switched off falls
                // through to the players list.
                if (tab == 3 && Plugin.WorldEnabled.Value)
                {
                    DrawWorldTab(available);
                    GUILayout.EndArea();
                    return;
                }
                if (tab == 1 && Plugin.TeleportEnabled.Value)
                {
                    DrawTeleportTab(available);
                    GUILayout.EndArea();
                    return;
                }
                if (tab == 2 && Plugin.JailEnabled.Value)
                {
                    DrawJailTab(available);
                    GUILayout.EndArea();
                    return;
                }
            }

            // Copies are drawn, so a Ban or Unban click during this pass changes the ban file, not
            // the arrays being iterated.
            var rowsNow = rows.ToArray();
            var bannedAll = Bans.All().ToArray();
            var visible = Array.FindAll(rowsNow, r => MatchesSearch(r));
            // A banned entry matches on its name or on its stored key.
            var bannedVisible = Array.FindAll(bannedAll, b => MatchesSearch(b.Name) || MatchesSearch(b.Key));

            // The banned list gets the rest of the space when it has entries
            float lobbyHeight = bannedAll.Length > 0 ? available * 0.6f : available;
            // Example: 400 px available with bans present gives 240 px to the lobby and 160 px to
            // bans; Height raises anything below 60 px to 60.
            float bannedHeight = available - lobbyHeight;

            int visiblePeople = 0;
            foreach (var r in visible) visiblePeople += Math.Max(1, r.People.Count);
            // The "of N" part appears only when the search hides some players.
            GUILayout.Label("In your world (" + visiblePeople + (visiblePeople != totalPeople ? " of " + totalPeople : "") + " players)", NoOptions);
            scroll = GUILayout.BeginScrollView(scroll, Height(lobbyHeight));
            foreach (var row in visible)
            {
                // A device with 0 or 1 person is one line, showing the person's name if there is
                // one and the connection name if not.
                bool oneLine = row.People.Count <= 1;
                var single = row.People.Count == 1 ? row.People[0] : null;

                GUILayout.BeginHorizontal(NoOptions);
                var who = single != null ? single.Name : row.Name;
                var more = oneLine ? "" : "   " + row.People.Count + " players";
                // Only the first person's platform feeds the device label.
                var p = row.People.Count > 0 ? (CrossPlayPlatform?)row.People[0].Platform : null;
                GUILayout.Label((row.IsHost ? "[You] " : "") + who + "   (" + PlatformName(row.Platform, p) + ")" + more, NoOptions);
                GUILayout.FlexibleSpace();

                // The host's own row gets no buttons.
                if (!row.IsHost)
                {
                    // Kick/Ban act on the whole device (the connection).
                    if (single != null && Plugin.PlayerManagerProfileButton.Value
                        && GUILayout.Button("Profile", Width(70))) ShowProfile(single);
                    if (GUILayout.Button("Kick", Width(60))) Kick(row);
                    if (GUILayout.Button("Ban", Width(60)))
                    {
                        // The ban is stored before the kick, so when the device reconnects
                        // EnforceBan finds it on the next scan.
                        Bans.Add(row);
                        status = "Banned " + row.Name;
                        Kick(row);
                    }
                }
                GUILayout.EndHorizontal();

                if (!oneLine)
                {
                    foreach (var person in row.People)
                    {
                        GUILayout.BeginHorizontal(NoOptions);
                        GUILayout.Label("      " + person.Name + "   (" + PlatformName(person) + ")", NoOptions);
                        GUILayout.FlexibleSpace();
                        // Profiles are per person, while Kick and Ban stay on the device line
                        // above.
                        if (!row.IsHost && Plugin.PlayerManagerProfileButton.Value
                            && GUILayout.Button("Profile", Width(70))) ShowProfile(person);
                        GUILayout.EndHorizontal();
                    }
                }
            }
            GUILayout.EndScrollView();

            // Shown whenever the file has entries, even when the search hides all of them.
            if (bannedAll.Length > 0)
            {
                GUILayout.Label("Banned (" + bannedVisible.Length + (bannedVisible.Length != bannedAll.Length ? " of " + bannedAll.Length : "") + ")", NoOptions);
                bannedScroll = GUILayout.BeginScrollView(bannedScroll, Height(bannedHeight));
                foreach (var b in bannedVisible)
                {
                    GUILayout.BeginHorizontal(NoOptions);
                    GUILayout.Label("      " + b.Name, NoOptions);
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button("Unban", Width(70)))
                    {
                        // Removed by key; the next frame re-reads the list, so the row disappears
                        // then.
                        Bans.Remove(b.Key);
                        status = "Unbanned " + b.Name;
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndScrollView();
            }

            GUILayout.EndArea();
        }

        /// <summary>
        /// Everyone in the room except the host, one entry per person that has a controller.
        /// </summary>
        List<PersonRow> OtherPeople()
        {
            var people = new List<PersonRow>();
            foreach (var row in rows.ToArray())
            {
                if (row.IsHost) continue;
                foreach (var person in row.People)
                {
                    if (person.Controller != null) people.Add(person);
                }
            }
            return people;
        }

        /// <summary>
        /// The heading shows the filtered count against the full count; "Bring everyone" uses the
        /// full list, not the filtered one.
        /// </summary>
        void DrawTeleportTab(float listHeight)
        {
            var all = OtherPeople();
            var people = all.FindAll(p => MatchesSearch(p.Name));

            GUILayout.BeginHorizontal(NoOptions);
            GUILayout.Label("Players (" + people.Count + (people.Count != all.Count ? " of " + all.Count : "") + ")", NoOptions);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Bring everyone to me", Width(170)))
            {
                if (all.Count == 0)
                    status = "There's nobody else in your world.";
                else
                {
                    // Asks for confirmation first.
                    confirmingBringAll = true;
                }
            }
            GUILayout.EndHorizontal();

            // 30 px goes to the heading row with the bring-all button.
            teleportScroll = GUILayout.BeginScrollView(teleportScroll, Height(listHeight - 30));
            foreach (var person in people)
            {
                GUILayout.BeginHorizontal(NoOptions);
                GUILayout.Label(person.Name + "   (" + PlatformName(person) + ")", NoOptions);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Go to", Width(70)))
                    status = Teleporter.GoTo(person.Controller, person.Name);
                if (GUILayout.Button("Bring here", Width(90)))
                    status = Teleporter.Bring(person.Controller, person.Name, 0, 1);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Jail tab: where the jail is, and who's locked in it. "Set jail at my position" reads
        /// the host's own character.
        /// </summary>
        void DrawJailTab(float listHeight)
        {
            // The host character can be missing, which disables setting the jail but not the list.
            var hostChar = Teleporter.HostCharacter();
            Vector3 pos;
            // pos is only meaningful when hasJail is true, which is why the nudge buttons are
            // drawn only then.
            bool hasJail = Jail.TryGetPosition(out pos);

            GUILayout.Label("Your position:   " + (hostChar != null ? Jail.Format(hostChar.GetPlayerPosition()) : "(no character)"), NoOptions);
            GUILayout.Label("Jail:   " + (hasJail ? Jail.Format(pos) : "not set yet"), NoOptions);

            GUILayout.BeginHorizontal(NoOptions);
            if (GUILayout.Button("Set jail at my position", Width(170)))
            {
                if (hostChar == null)
                    status = "Your character isn't spawned right now.";
                else
                {
                    Jail.SetPosition(hostChar.GetPlayerPosition());
                    status = "Jail set to your position.";
                }
            }
            if (hasJail)
            {
                // Each nudge is relative to the position read at the start of this pass.
                if (GUILayout.Button("Up 1m", Width(60))) Jail.SetPosition(pos + Vector3.up);
                if (GUILayout.Button("Up 5m", Width(60))) Jail.SetPosition(pos + Vector3.up * 5);
                if (GUILayout.Button("Down 1m", Width(70))) Jail.SetPosition(pos - Vector3.up);
                if (GUILayout.Button("Down 5m", Width(70))) Jail.SetPosition(pos - Vector3.up * 5);
                if (GUILayout.Button("Go to jail", Width(90))) status = Teleporter.GoToPoint(pos, "the jail");
            }
            GUILayout.EndHorizontal();

            var all = OtherPeople();
            var people = all.FindAll(p => MatchesSearch(p.Name));

            // Jailed people who are not in the lobby right now.
            var presentKeys = new HashSet<string>();
            // People in the lobby are keyed the same way the jail list stores them, so jailed
            // entries for absent players can be picked out.
            foreach (var person in all) presentKeys.Add(Jail.KeyFor(person));
            var absent = Jail.All().FindAll(e => !presentKeys.Contains(e.Key) && (MatchesSearch(e.Name) || MatchesSearch(e.Key)));

            GUILayout.Label("Players (" + people.Count + (people.Count != all.Count ? " of " + all.Count : "") + ")", NoOptions);
            // 110 px covers the position lines, button row, heading and the note at the bottom.
            jailScroll = GUILayout.BeginScrollView(jailScroll, Height(listHeight - 110));
            foreach (var person in people)
            {
                bool jailed = Jail.IsJailed(person);
                GUILayout.BeginHorizontal(NoOptions);
                GUILayout.Label(person.Name + "   (" + PlatformName(person) + ")" + (jailed ? "   [In jail]" : ""), NoOptions);
                GUILayout.FlexibleSpace();
                if (jailed)
                {
                    if (GUILayout.Button("Release", Width(80))) status = Jail.Release(person);
                }
                else
                {
                    if (GUILayout.Button("Jail", Width(80))) status = Jail.Lock(person);
                }
                GUILayout.EndHorizontal();
            }
            foreach (var entry in absent)
            {
                GUILayout.BeginHorizontal(NoOptions);
                GUILayout.Label(entry.Name + "   (not here, still jailed)", NoOptions);
                GUILayout.FlexibleSpace();
                // Absent entries are released through their stored entry, and the status text is
                // written here.
                if (GUILayout.Button("Release", Width(80))) { Jail.Release(entry); status = "Released " + entry.Name + "."; }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            GUILayout.Label("Jailed players are pulled back if they get more than " + Plugin.JailRadius.Value.ToString("0") + "m from the jail. Release brings them to you.", NoOptions);
        }

        /// <summary>
        /// World tab: time of day and weather, host only like the rest of this panel.
        /// </summary>
        void DrawWorldTab(float listHeight)
        {
            // Time and weather settings are stored in plugin options and applied through
            // WorldControl.
            GUILayout.Label("Time now:   " + WorldControl.TimeText() + "        Weather now:   " + WorldControl.WeatherText(), NoOptions);
            GUILayout.Space(6);

            string mode = Plugin.WorldTimeMode.Value;
            GUILayout.Label("Time of day", NoOptions);
            GUILayout.BeginHorizontal(NoOptions);
            // Normal is marked for any saved mode other than Day or Night, so an unrecognised
            // value shows as Normal.
            if (GUILayout.Button(Mark("Normal cycle", mode != WorldControl.Day && mode != WorldControl.Night), Width(140))) WorldControl.SetTimeMode(WorldControl.Normal);
            if (GUILayout.Button(Mark("Always day", mode == WorldControl.Day), Width(140))) WorldControl.SetTimeMode(WorldControl.Day);
            if (GUILayout.Button(Mark("Always night", mode == WorldControl.Night), Width(140))) WorldControl.SetTimeMode(WorldControl.Night);
            GUILayout.EndHorizontal();

            GUILayout.Space(10);
            // The saved weather passes through WorldControl.FixSpelling before being compared with
            // the button names.
            string selected = WorldControl.FixSpelling(Plugin.WorldWeather.Value);
            var names = WorldControl.WeatherNames();
            GUILayout.Label("Weather", NoOptions);
            worldScroll = GUILayout.BeginScrollView(worldScroll, Height(listHeight - 120));
            GUILayout.BeginHorizontal(NoOptions);
            // Normal is marked when no weather is saved or the saved value is Normal.
            if (GUILayout.Button(Mark("Normal cycle", string.IsNullOrEmpty(selected) || selected == WorldControl.Normal), Width(180))) WorldControl.SetWeather(WorldControl.Normal);
            // Starts at 1 because the Normal button already fills the first slot. Example: names
            // A, B, C, D give the lines Normal A B and C D.
            int inLine = 1;
            // Skips repeated names; three buttons per line.
            var drawn = new HashSet<string>();
            foreach (var name in names)
            {
                if (!drawn.Add(name)) continue;
                if (inLine == 3)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal(NoOptions);
                    inLine = 0;
                }
                if (GUILayout.Button(Mark(name, selected == name), Width(180))) WorldControl.SetWeather(name);
                inLine++;
            }
            GUILayout.EndHorizontal();
            // With no names only the Normal button and this note are shown.
            if (names.Count == 0)
                GUILayout.Label("The weather system isn't available here.", NoOptions);
            GUILayout.EndScrollView();

            GUILayout.Label("Your choices are saved and applied whenever you host.", NoOptions);
        }

        /// <summary>
        /// Brackets mark the selected choice, like the tab buttons.
        /// </summary>
        static string Mark(string text, bool selected)
        {
            return selected ? "[ " + text + " ]" : text;
        }

        /// <summary>
        /// Asks before teleporting every other player to the host at once.
        /// </summary>
        void DrawBringAllConfirm()
        {
            var count = OtherPeople().Count;
            GUILayout.Space(10);
            GUILayout.Label("Teleport all " + count + " players to you?", NoOptions);
            GUILayout.Space(6);
            GUILayout.Label("Everyone will be pulled away from whatever they're doing, including vehicles, jobs and missions.", NoOptions);
            GUILayout.Space(10);
            GUILayout.BeginHorizontal(NoOptions);
            if (GUILayout.Button("Back", Width(100)))
            {
                confirmingBringAll = false;
                status = "Nobody was teleported.";
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Confirm", Width(100)))
            {
                confirmingBringAll = false;
                var everyone = OtherPeople();
                for (int i = 0; i < everyone.Count; i++)
                {
                    // Each person gets its index and the total so Teleporter can tell them apart
                    // within the group.
                    Teleporter.Bring(everyone[i].Controller, everyone[i].Name, i, everyone.Count);
                }
                status = "Teleporting " + everyone.Count + " players to you.";
                Plugin.Logger.LogInfo("[Teleport] Bringing everyone (" + everyone.Count + ") to the host");
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Each call allocates a new option array. Height puts a floor of 60 px under every
        /// requested height, so small screens with little or negative space still get usable lists.
        /// </summary>
        static Il2CppReferenceArray<GUILayoutOption> Width(float w) { return new Il2CppReferenceArray<GUILayoutOption>(new GUILayoutOption[] { GUILayout.Width(w) }); }
        static Il2CppReferenceArray<GUILayoutOption> Height(float h) { return new Il2CppReferenceArray<GUILayoutOption>(new GUILayoutOption[] { GUILayout.Height(Mathf.Max(60, h)) }); }

        void LogOnce(string where, Exception e)
        {
            // The key is the stage plus the exception type, so each different type from one stage
            // is logged once and repeats are silent for the rest of the session.
            if (loggedErrors.Add(where + e.GetType().Name))
                Plugin.Logger.LogError("[PlayerManager] " + where + ": " + e);
        }

        // ------------------------------------------------------------------
        // The ban list, kept in a file.
        // ------------------------------------------------------------------
        internal static class Bans
        {
            /// <summary>
            /// Ban list backed by a PlayerListFile: entries keyed "eos:" plus the EOS id, a
            /// person's user id, or "name:" plus the device name.
            /// </summary>
            internal static List<PlayerListFile.Entry> All() { return file.All(); }

            /// <summary>
            /// A device with an EOS id and two people with user ids gets three entries, so a later
            /// match on any of them is enough.
            /// </summary>
            internal static void Add(DeviceRow row)
            {
                var added = false;
                if (!string.IsNullOrEmpty(row.EosId)) { file.Add("eos:" + row.EosId, row.Name); added = true; }
                foreach (var p in row.People)
                    if (!string.IsNullOrEmpty(p.UserId)) { file.Add(p.UserId, p.Name); added = true; }
                // Name-only fallback when no account id is available
                if (!added) file.Add("name:" + row.Name, row.Name);
                Plugin.Logger.LogInfo("[Ban] Banned '" + row.Name + "'" + (added ? "" : " (by name only: no account id available)"));
            }

            internal static void Remove(string key) { file.Remove(key); }

            /// <summary>
            /// Checks EOS id, then each person's user id, then the name key, and returns the first
            /// match as text for the log.
            /// </summary>
            internal static string FindMatch(DeviceRow row)
            {
                // An empty file needs no lookups.
                if (file.All().Count == 0) return null;
                if (!string.IsNullOrEmpty(row.EosId) && file.Contains("eos:" + row.EosId)) return "EOS id " + row.EosId;

                foreach (var p in row.People)
                    if (!string.IsNullOrEmpty(p.UserId) && file.Contains(p.UserId)) return "id " + p.UserId;
                // The name key is checked for every device, so a name-only ban matches any device
                // that connects with the same connection name.
                if (file.Contains("name:" + row.Name)) return "name " + row.Name;
                return null;
            }

            /// <summary>
            /// The second argument is the header line describing the one-entry-per-line format.
            /// </summary>
            static readonly PlayerListFile file = new PlayerListFile("LargerLobbyMod.bans.txt",
                "# Larger Lobby Mod ban list: platform-user-id|name (one per line)");
        }
    }
}
