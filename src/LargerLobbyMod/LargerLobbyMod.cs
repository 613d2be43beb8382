/*
 * Binds the mod's settings, then uses Harmony to patch the game's networking classes. The
 * host-server prefixes raise the slot count passed to HostServer up to MaxPlayers. Logging
 * postfixes for accepted and disconnected players are applied on every load, while the join and
 * drop diagnostic hooks are applied only when their config flags are on at load time. Every hook
 * catches its own exceptions and logs them, so the game's call goes on even if the hook fails.
 * Teleporter moves characters and keeps a static list of pending checks; Tick resolves each check
 * once it falls due and respawns a character that snapped back to where it started.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using HawkNetworking;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;

namespace LargerLobbyMod
{
    /// <summary>
    /// The three constants identify the plugin to the BepInEx loader, and PluginGuid also serves as
    /// the id of the Harmony instance created in Load.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BasePlugin
    {
        public const string PluginGuid = "local.wobblylife.largerlobbymod";
        public const string PluginName = "Larger Lobby Mod";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Static copy of the plugin's Log so the static patch classes can write to it; Load sets
        /// it before any patch is applied.
        /// </summary>
        internal static ManualLogSource Logger;
        /// <summary>
        /// A value of zero or less makes Limits.ApplyArg leave the game's argument unchanged,
        /// because it only raises when wanted &gt; 0.
        /// </summary>
        internal static ConfigEntry<int> MaxPlayers;
        internal static ConfigEntry<bool> JoinDiagnostics;
        internal static ConfigEntry<bool> DropDiagnostics;
        /// <summary>
        /// Holds patch class names separated by commas; Load trims each one and compares it to the
        /// hook type names without regard to case.
        /// </summary>
        internal static ConfigEntry<string> DropHooks;
        internal static ConfigEntry<bool> PlayerManagerEnabled;
        internal static ConfigEntry<KeyCode> PlayerManagerKey;
        internal static ConfigEntry<bool> PlayerManagerProfileButton;
        internal static ConfigEntry<bool> PlayerManagerShowHint;
        internal static ConfigEntry<bool> PlayerManagerBlockInput;
        internal static ConfigEntry<bool> AnnouncementsEnabled;
        internal static ConfigEntry<float> AnnouncementSeconds;
        internal static ConfigEntry<float> AnnouncementInterval;
        internal static ConfigEntry<bool> TeleportEnabled;
        internal static ConfigEntry<bool> TeleportRespawnFallback;
        internal static ConfigEntry<bool> JailEnabled;
        /// <summary>
        /// Empty by default; this file only binds the string and never parses it.
        /// </summary>
        internal static ConfigEntry<string> JailPosition;
        internal static ConfigEntry<float> JailRadius;
        internal static ConfigEntry<bool> WorldEnabled;
        internal static ConfigEntry<string> WorldTimeMode;
        internal static ConfigEntry<string> WorldWeather;

        public override void Load()
        {
            Logger = Log;

            MaxPlayers = Config.Bind("General", "MaxPlayers", 100,
                "Online lobby size used when you host. The mod only ever raises the game's own value.");
            JoinDiagnostics = Config.Bind("Debug", "JoinDiagnostics", false,
                "Log extra detail about joins, the joinable flag, kicks and failed connections.");
            DropDiagnostics = Config.Bind("Debug", "DropDiagnostics", false,
                "Log when the host drops a player after accepting them, and the player counts it publishes (added in 0.4.2).");
            DropHooks = Config.Bind("Debug", "DropHooks",
                "HostDisconnectPlayerLog,HostKickPlayerLog,HostNotJoinableOverrideLog,EosPlayerCountLog,XboxActivityCountLog",
                "Which DropDiagnostics hooks to turn on (comma-separated). Others: HostAuthFailedLog,HostAuthSucceededLog,HostNotAcceptedLog (untested). Do NOT add HostForceDisconnectLog: it crashes the game at the splash screen.");
            PlayerManagerEnabled = Config.Bind("PlayerManager", "Enabled", true,
                "In-game panel listing every player, with Profile / Kick / Ban (host only).");
            PlayerManagerKey = Config.Bind("PlayerManager", "ToggleKey", KeyCode.F8,
                "Key that opens and closes the player manager.");
            PlayerManagerShowHint = Config.Bind("PlayerManager", "ShowHint", true,
                "Show a small 'Press F8 for Player Manager' button in the top-left corner.");
            PlayerManagerBlockInput = Config.Bind("PlayerManager", "BlockGameInput", false,
                "While the player manager is open, the game ignores your keyboard and mouse (so typing doesn't move your character).");
            AnnouncementsEnabled = Config.Bind("Announcements", "Enabled", true,
                "Lets the host send a message that every player sees in the game's notification banner.");
            AnnouncementSeconds = Config.Bind("Announcements", "DisplaySeconds", 15f,
                "Roughly how long an announcement stays on players' screens. The message is re-sent every RepeatEverySeconds to cover this time, so the banner slides out and back in between copies.");
            AnnouncementInterval = Config.Bind("Announcements", "RepeatEverySeconds", 4f,
                "Seconds between copies of an announcement. Each banner shows for about 3.5s, so lower values cut copies short.");
            TeleportEnabled = Config.Bind("Teleport", "Enabled", true,
                "Adds a Teleport tab to the player manager (go to a player, bring a player or everyone to you).");
            TeleportRespawnFallback = Config.Bind("Teleport", "RespawnFallback", true,
                "If a pulled player's game snaps them back, respawn their character next to you instead. A respawn may make them drop what they're holding.");
            JailEnabled = Config.Bind("Jail", "Enabled", true,
                "Adds a Jail tab: jailed players are kept at the jail spot until you release them.");
            JailPosition = Config.Bind("Jail", "Position", "",
                "Jail location as X,Y,Z. Set it in game with 'Set jail at my position' on the Jail tab.");
            JailRadius = Config.Bind("Jail", "Radius", 4f,
                "How far (metres) a jailed player can move from the jail before being pulled back.");
            WorldEnabled = Config.Bind("World", "Enabled", true,
                "Adds a World tab to control the time of day and the weather while you host.");
            // Both World defaults come from WorldControl.Normal, so the stored text has to match
            // whatever that constant holds.
            WorldTimeMode = Config.Bind("World", "TimeMode", WorldControl.Normal,
                "Normal (day and night cycle as usual), Day (always midday) or Night (always midnight).");
            WorldWeather = Config.Bind("World", "Weather", WorldControl.Normal,
                "Normal (weather changes as usual) or the name of a weather type to keep (pick it on the World tab).");
            // Bound after the other entries, which is harmless because every entry is read only
            // after Load finishes binding.
            PlayerManagerProfileButton = Config.Bind("PlayerManager", "ProfileButton", true,
                "Show the Profile button. It opens the player's Xbox or Steam profile page in your web browser.");

            // DropHooks is added to the startup line only when DropDiagnostics is on, since it has
            // no effect otherwise.
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. MaxPlayers=" + MaxPlayers.Value
                + ", JoinDiagnostics=" + JoinDiagnostics.Value
                + ", DropDiagnostics=" + DropDiagnostics.Value
                + (DropDiagnostics.Value ? ", DropHooks=" + DropHooks.Value : ""));

            // A single Harmony instance applies every patch class, each one separately through
            // TryPatch.
            var harmony = new Harmony(PluginGuid);
            // These four are applied on every load; the flags below only add more hooks on top of
            // them.
            TryPatch(harmony, typeof(EosHostPatch));
            TryPatch(harmony, typeof(GameCoreHostPatch));
            TryPatch(harmony, typeof(PlayerAcceptedLog));
            TryPatch(harmony, typeof(PlayerDisconnectedLog));

            // The flags are read only here, so turning diagnostics on or off takes effect on the
            // next game start.
            if (JoinDiagnostics.Value)
            {
                TryPatch(harmony, typeof(SetJoinableLog));
                TryPatch(harmony, typeof(LocalJoinCheckLog));
                TryPatch(harmony, typeof(RemoteLocalJoinRequestLog));
                TryPatch(harmony, typeof(RemoteLocalSpawnLog));
                TryPatch(harmony, typeof(KickedLog));
                TryPatch(harmony, typeof(FailedToConnectLog));
            }

            if (DropDiagnostics.Value)
            {
                // Example: "HostKickPlayerLog, eosplayercountlog" splits into two names and trims
                // the leading space, and the case-insensitive set then matches both class names.
                // Names that fit no hook are ignored, and an empty setting enables nothing.
                var enabled = new HashSet<string>(DropHooks.Value.Split(',').Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
                // Each candidate hook is patched only when its exact class name, ignoring case,
                // appears in DropHooks.
                Type[] hooks =
                {
                    typeof(HostDisconnectPlayerLog), typeof(HostAuthFailedLog),
                    typeof(HostAuthSucceededLog), typeof(HostNotAcceptedLog),
                    typeof(HostKickPlayerLog), typeof(HostNotJoinableOverrideLog),
                    typeof(HostForceDisconnectLog), typeof(EosPlayerCountLog),
                    typeof(XboxActivityCountLog)
                };
                foreach (var hook in hooks)
                    if (enabled.Contains(hook.Name))
                        TryPatch(harmony, hook);
            }

            if (PlayerManagerEnabled.Value)
            {
                try
                {
                    // The catch lets the plugin keep its patches and run on without the panel if
                    // the component can't be created.
                    AddComponent<PlayerManagerUI>();
                    Log.LogInfo("Player manager ready (press " + PlayerManagerKey.Value + " while hosting).");
                }
                catch (Exception e) { Log.LogError("FAILED to start player manager: " + e); }
            }
        }

        /// <summary>
        /// PatchAll(Type) applies the HarmonyPatch attributes of one class only. Catching here
        /// means a class whose target can't be patched just logs an error and the following
        /// TryPatch calls still run.
        /// </summary>
        private void TryPatch(Harmony harmony, Type patchType)
        {
            try { harmony.PatchAll(patchType); Log.LogInfo("Patched: " + patchType.Name); }
            catch (Exception e) { Log.LogError("FAILED to patch " + patchType.Name + ": " + e); }
        }
    }

    // --- Player count ---

    // Makes sure the host asks for enough player slots when the lobby starts.
    internal static class Limits
    {
        /// <summary>
        /// Counts the log lines written for each call name, which caps logging at ten lines per
        /// name.
        /// </summary>
        private static readonly Dictionary<string, int> seen = new Dictionary<string, int>();

        // Raises the value a call is about to pass in. Never lowers it.
        internal static void ApplyArg(string name, ref int value, int wanted)
        {
            // Kept only for the log line, so it shows the value the game asked for.
            int original = value;
            // Examples: value 8 and wanted 100 give 100; value 120 and wanted 100 leave 120;
            // wanted 0 leaves any value alone.
            if (wanted > 0 && value < wanted)
                value = wanted;
            if (!seen.TryGetValue(name, out int count))
                count = 0;
            // Once a name reaches 10 its counter stays there and logging stops, but raising the
            // value above still happens on every call.
            if (count < 10)
            {
                seen[name] = count + 1;
                Plugin.Logger.LogInfo(name + " called: original=" + original + ", now=" + value);
            }
        }
    }

    /// <summary>
    /// Turns network state and objects into short text for log lines; both helpers catch failures
    /// so a log call from a patch doesn't throw.
    /// </summary>
    internal static class Net
    {
        // Current session state, for log lines.
        internal static string State()
        {
            try
            {
                var m = HawkNetworkManager.DefaultInstance;
                // Covers calls made before the game has created its network manager.
                if (m == null)
                    return "no network manager";
                return "players " + m.GetCurrentPlayerCount() + "/" + m.GetMaxPlayerCount()
                    + ", joinable=" + m.IsJoinable() + ", server=" + m.IsServer();
            }
            catch (Exception e)
            {
                // Only the exception's type name is logged, which keeps the line short.
                return "state unavailable (" + e.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Returns the IL2CPP runtime type name of the object, not its contents; it gives "null"
        /// for null and "unknown" if the type lookup throws.
        /// </summary>
        internal static string Describe(Il2CppSystem.Object obj)
        {
            if (obj == null)
                return "null";
            try { return obj.GetIl2CppType().FullName; }
            catch { return "unknown"; }
        }
    }

    /// <summary>
    /// Harmony binds __0 to the method's first parameter by position, and because it is ref, the
    /// prefix can raise it before the original HostServer runs.
    /// </summary>
    [HarmonyPatch(typeof(EOSNetworkManager), nameof(EOSNetworkManager.HostServer))]
    internal static class EosHostPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref int __0)
        {
            // If anything here throws, the error is logged and HostServer still runs with whatever
            // __0 holds.
            try { Limits.ApplyArg("EOSNetworkManager.HostServer", ref __0, Plugin.MaxPlayers.Value); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    /// <summary>
    /// Uses its own name key, so each HostServer path gets its own budget of ten log lines.
    /// </summary>
    [HarmonyPatch(typeof(GameCoreNetworkManager), nameof(GameCoreNetworkManager.HostServer))]
    internal static class GameCoreHostPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref int __0)
        {
            try { Limits.ApplyArg("GameCoreNetworkManager.HostServer", ref __0, Plugin.MaxPlayers.Value); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // --- Join diagnostics (off by default) ---

    // Runs after a player has been accepted.
    [HarmonyPatch(typeof(HawkNetworkManager), nameof(HawkNetworkManager.OnPlayerAccepted))]
    internal static class PlayerAcceptedLog
    {
        /// <summary>
        /// As a postfix it runs after the original, so the count it logs already includes the
        /// accepted player; Load applies it whatever the diagnostic flags say.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(HawkNetworkManager __instance)
        {
            try
            {
                Plugin.Logger.LogInfo($"[{DateTime.Now:HH:mm:ss.f}] Player accepted. Players now: {__instance.GetCurrentPlayerCount()} (max {__instance.GetMaxPlayerCount()})");
            }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // Runs after a player has disconnected.
    [HarmonyPatch(typeof(HawkNetworkManager), nameof(HawkNetworkManager.OnPlayerDisconnected))]
    internal static class PlayerDisconnectedLog
    {
        /// <summary>
        /// Runs after the original, so the count already leaves out the player who disconnected.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(HawkNetworkManager __instance)
        {
            try
            {
                Plugin.Logger.LogInfo($"[{DateTime.Now:HH:mm:ss.f}] Player disconnected. Players now: {__instance.GetCurrentPlayerCount()} (max {__instance.GetMaxPlayerCount()})");
            }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // Logs changes to the session's joinable flag.
    [HarmonyPatch(typeof(HawkNetworkManager), nameof(HawkNetworkManager.SetJoinable))]
    internal static class SetJoinableLog
    {
        /// <summary>
        /// __0 is logged only as its runtime type name. __1 is the requested value, shown next to
        /// the flag read back after the original ran.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(HawkNetworkManager __instance, Il2CppSystem.Object __0, bool __1)
        {
            try
            {
                Plugin.Logger.LogInfo($"[Joinable] {Net.Describe(__0)} set joinable={__1} -> session joinable now {__instance.IsJoinable()}");
            }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // Logs the answer to "may this machine place another player locally".
    // Logged only when it changes.
    [HarmonyPatch(typeof(LocalPlayerManager), nameof(LocalPlayerManager.IsLocalPlayerAbleToJoin))]
    internal static class LocalJoinCheckLog
    {
        /// <summary>
        /// Starts as null, so the first check always logs. Because the line includes Net.State(), a
        /// change in player count or in the joinable flag also logs a new line even when the result
        /// is the same.
        /// </summary>
        private static string last;

        [HarmonyPostfix]
        private static void Postfix(bool __result)
        {
            try
            {
                string line = "able=" + __result + " (" + Net.State() + ")";
                if (line != last)
                {
                    last = line;
                    Plugin.Logger.LogInfo("[LocalJoin] Split-screen join check: " + line);
                }
            }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // A remote machine asked to join this session as a split-screen (second) player.
    [HarmonyPatch(typeof(LocalPlayerManager), nameof(LocalPlayerManager.ServerRequestLocalPlayerJoin))]
    internal static class RemoteLocalJoinRequestLog
    {
        /// <summary>
        /// A prefix, so the logged state is the one from before the game handles the request.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix()
        {
            try { Plugin.Logger.LogInfo("[LocalJoin] Remote split-screen join request received. " + Net.State()); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // A split-screen player has been spawned on this machine.
    [HarmonyPatch(typeof(LocalPlayerManager), nameof(LocalPlayerManager.ServerSpawnLocalPlayer))]
    internal static class RemoteLocalSpawnLog
    {
        /// <summary>
        /// A postfix, so the logged state already includes the spawned player.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            try { Plugin.Logger.LogInfo("[LocalJoin] Split-screen player spawned. " + Net.State()); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // This machine is being kicked out of a session.
    [HarmonyPatch(typeof(WobblyNetworkManager), nameof(WobblyNetworkManager.OnKicked))]
    internal static class KickedLog
    {
        /// <summary>
        /// The reason code is logged as a raw integer.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(int __0)
        {
            try { Plugin.Logger.LogWarning($"[Join] Kicked from session, reason code {__0}"); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // This machine failed to connect to the session it was trying to join.
    [HarmonyPatch(typeof(WobblyNetworkManager), nameof(WobblyNetworkManager.OnFailedToConnect))]
    internal static class FailedToConnectLog
    {
        /// <summary>
        /// Binds the first three parameters by position: the message, an object logged by type
        /// name, and an integer code.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(string __0, Il2CppSystem.Object __1, int __2)
        {
            try { Plugin.Logger.LogWarning($"[Join] Failed to connect: message='{__0}', detail={Net.Describe(__1)}, code={__2}"); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // --- Drop diagnostics (off by default) ---
    // Each hook logs when it fires and patches independently, so one that the IL2CPP
    // interop layer rejects cannot break the rest. Enable with DropDiagnostics=true.

    // The host is booting somebody.
    [HarmonyPatch(typeof(HawkNetworkManager), nameof(HawkNetworkManager.DisconnectPlayer))]
    internal static class HostDisconnectPlayerLog
    {
        /// <summary>
        /// Binds only the second parameter, the reason code. As a prefix it reads the state before
        /// the disconnect, so the count still includes the departing player.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(int __1)
        {
            try { Plugin.Logger.LogWarning($"[{DateTime.Now:HH:mm:ss.f}] [Drop] Host is disconnecting a player, reason code {__1}. " + Net.State()); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    /// <summary>
    /// This hook and the three after it take no arguments; they log that the method was entered,
    /// along with the current network state.
    /// </summary>
    [HarmonyPatch(typeof(HawkNetworkManager), nameof(HawkNetworkManager.OnAuthenticationFailed))]
    internal static class HostAuthFailedLog
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            try { Plugin.Logger.LogWarning("[Drop] A joining player FAILED authentication. " + Net.State()); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    [HarmonyPatch(typeof(HawkNetworkManager), nameof(HawkNetworkManager.OnAuthenticationSucceeded))]
    internal static class HostAuthSucceededLog
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            try { Plugin.Logger.LogInfo("[Join] A joining player passed authentication. " + Net.State()); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    [HarmonyPatch(typeof(HawkNetworkManager), nameof(HawkNetworkManager.OnPlayerNotAccepted))]
    internal static class HostNotAcceptedLog
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            try { Plugin.Logger.LogWarning("[Drop] A joining player was NOT accepted. " + Net.State()); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    [HarmonyPatch(typeof(WobblyNetworkManager), nameof(WobblyNetworkManager.KickPlayer))]
    internal static class HostKickPlayerLog
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            try { Plugin.Logger.LogWarning("[Drop] Game called KickPlayer. " + Net.State()); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    [HarmonyPatch(typeof(WobblyNetworkManager), nameof(WobblyNetworkManager.OnDisconnectNotJoinableOverride))]
    internal static class HostNotJoinableOverrideLog
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            try { Plugin.Logger.LogWarning("[Drop] Player dropped because the session was not joinable. " + Net.State()); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    /// <summary>
    /// In the hooks array, so it is patched only when its class name appears in DropHooks.
    /// </summary>
    [HarmonyPatch(typeof(EOSNetworkManager), nameof(EOSNetworkManager.ForceDisconnectPlayer))]
    internal static class HostForceDisconnectLog
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            try { Plugin.Logger.LogWarning("[Drop] EOS force-disconnected a player. " + Net.State()); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // --- Player counts, diagnostics (off by default) ---

    // The host publishes the player count to the online lobby.
    // Only value changes are logged.
    [HarmonyPatch(typeof(EOSNetworkManager), nameof(EOSNetworkManager.ServerUpdatePlayerCount))]
    internal static class EosPlayerCountLog
    {
        /// <summary>
        /// Holds the last published line, so repeated calls with the same three values log once.
        /// For example, (5,2,0), (5,2,0), (6,2,0) gives two lines.
        /// </summary>
        private static string last;

        [HarmonyPrefix]
        private static void Prefix(int __0, int __1, int __2)
        {
            try
            {
                // The labels name the second and third arguments as shown; all three values are
                // logged exactly as passed.
                string line =
                    "players=" + __0 + ", steam=" + __1 + ", ps=" + __2;
                if (line == last)
                    return;
                last = line;
                Plugin.Logger.LogInfo("[Count] Host publishes to online lobby: " + line + ". " + Net.State());
            }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // The host publishes the player count to the Xbox Multiplayer Activity.
    [HarmonyPatch(typeof(GameCoreNetworkManager), nameof(GameCoreNetworkManager.SyncGameCoreMPActivityWithEOSSession))]
    internal static class XboxActivityCountLog
    {
        /// <summary>
        /// Has its own last value, so publishes on the EOS path don't suppress lines here.
        /// </summary>
        private static string last;

        [HarmonyPrefix]
        private static void Prefix(int __0, int __1, int __2)
        {
            try
            {
                string line =
                    "players=" + __0 + ", steam=" + __1 + ", ps=" + __2;
                if (line == last)
                    return;
                last = line;
                // Unlike the EOS hook, this line has no Net.State() added to it.
                Plugin.Logger.LogInfo("[Count] Host publishes to Xbox Multiplayer Activity: " + line);
            }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    // --- Teleport (pull or send a player) ---

    // Moves characters around and verifies that the move actually happened.
    // A move is checked shortly afterwards: if the character has snapped back to
    // where it started, the player is optionally respawned at the target instead.
    internal static class Teleporter
    {
        /// <summary>
        /// Seconds of unscaled time between a move and the check of where the character ended up.
        /// </summary>
        private const float CheckDelay = 1.5f;
        /// <summary>
        /// Worked case: origin (0,0,0), target (20,0,0), position (1,0,0) after the delay. That is
        /// 19 m from the target (&gt; 6), 1 m from the origin (&lt; 4), and the move spanned 20 m
        /// (&gt; 6), so it counts as a snap back. At (18,0,0) the character is 2 m from the target
        /// and the move worked.
        /// </summary>
        private const float StuckDistance = 6f;   // still farther than this from the target
        private const float SnapBackDistance = 4f; // and this close to where it started

        /// <summary>
        /// One scheduled verification. It keeps the controller rather than the character, because
        /// Tick fetches the character again when the check is due.
        /// </summary>
        private class PendingCheck
        {
            public PlayerController Controller;
            public string Name;
            public Vector3 Origin;
            public Vector3 Target;
            public Quaternion Rotation;
            public float CheckAt;
            public bool Quiet;
        }
        /// <summary>
        /// Shared by MoveTo, which adds entries; Tick, which removes them when due; and IsPending,
        /// which reads them. One controller can have several entries at once.
        /// </summary>
        private static readonly List<PendingCheck> pending = new List<PendingCheck>();

        /// <summary>
        /// Returns null when the GameInstance singleton doesn't exist, when there is no local
        /// controller, or when that controller has no character; the first local controller is
        /// treated as the host.
        /// </summary>
        internal static PlayerCharacter HostCharacter()
        {
            if (!UnitySingleton<GameInstance>.InstanceExists)
                return null;
            var gi = UnitySingleton<GameInstance>.Instance;
            var local = gi.GetFirstLocalPlayerController();
            return local == null ? null : local.GetPlayerCharacter();
        }

        // Walk the host to just behind a player.
        internal static string GoTo(PlayerController target, string name)
        {
            // Moves only the host's own character and schedules no snap-back check.
            var me = HostCharacter();
            if (me == null)
                return "Your character isn't spawned right now.";
            var targetChar = target == null ? null : target.GetPlayerCharacter();
            if (targetChar == null)
                return name + " doesn't have a character right now.";
            // Example: target at (10,0,10) facing +Z gives a destination of (10,0.5,8), 2 m behind
            // and 0.5 m up, and the host faces +Z, toward the target's back.
            Vector3 facing = Flat(targetChar.GetPlayerTransform().forward);
            Vector3 dest = targetChar.GetPlayerPosition() - facing * 2f + Vector3.up * 0.5f;
            me.SetPlayerPositionAndRotation(dest, Quaternion.LookRotation(facing), true);
            Plugin.Logger.LogInfo("[Teleport] Host went to '" + name + "'");
            return "Teleported to " + name + ".";
        }

        internal static string GoToPoint(Vector3 position, string what)
        {
            var me = HostCharacter();
            if (me == null)
                return "Your character isn't spawned right now.";
            // Keeps the host's current horizontal heading and moves only its position.
            me.SetPlayerPositionAndRotation(position, Quaternion.LookRotation(Flat(me.GetPlayerTransform().forward)), true);
            Plugin.Logger.LogInfo("[Teleport] Host went to " + what);
            return "Teleported to " + what + ".";
        }

        // Put a player right in front of the host, fanning several players out.
        internal static string Bring(PlayerController target, string name, int index, int count)
        {
            // Unlike GoTo, this goes through MoveTo, so the pulled player gets a snap-back check.
            var me = HostCharacter();
            if (me == null)
                return "Your character isn't spawned right now.";
            var targetChar = target == null ? null : target.GetPlayerCharacter();
            if (targetChar == null)
                return name + " doesn't have a character right now.";

            Vector3 hostPos = me.GetPlayerPosition();
            Vector3 facing = Flat(me.GetPlayerTransform().forward);
            // With count 1 or less the player lands 2 m straight ahead. With count 4, index 0 is
            // straight ahead and index 1 is rotated 90° about the vertical axis, each 2.5 m from
            // the host.
            Vector3 offset = count <= 1
                ? facing * 2f
                : Quaternion.Euler(0f, index * 360f / count, 0f) * facing * 2.5f;
            Vector3 dest = hostPos + offset + Vector3.up * 0.5f;
            // Face the host.
            Quaternion rot = Quaternion.LookRotation(Flat(-offset));

            Plugin.Logger.LogInfo("[Teleport] Moving '" + name + "' to the host");
            // MoveTo looks up the character again and returns false only if it is missing at that
            // moment.
            if (!MoveTo(target, name, dest, rot, false))
                return name + " doesn't have a character right now.";
            return "Teleporting " + name + " to you.";
        }

        // True while a move checker is still waiting on this character (or a respawn
        // could be about to put them back somewhere else).
        internal static bool IsPending(PlayerController target)
        {
            // Compares controller references, and stays true until Tick takes the entry off the
            // list when it is due.
            return pending.Exists(p => p.Controller == target);
        }

        // Move a character and schedule a check that it stuck. Returns false if
        // the character isn't available. 'quiet' skips the "it worked" log line,
        // for routine jail pull-backs.
        internal static bool MoveTo(PlayerController target, string name, Vector3 dest, Quaternion rotation, bool quiet)
        {
            // The start position is read before the move, because Tick needs it to spot a snap
            // back.
            var character = target == null ? null : target.GetPlayerCharacter();
            if (character == null)
                return false;
            Vector3 origin = character.GetPlayerPosition();
            character.SetPlayerPositionAndRotation(dest, rotation, true);
            // An entry is added even for quiet moves; the Quiet flag only skips the success log
            // line in Tick.
            pending.Add(new PendingCheck
            {
                Controller = target,
                Name = name,
                Origin = origin,
                Target = dest,
                Rotation = rotation,
                CheckAt = Time.unscaledTime + CheckDelay,
                Quiet = quiet
            });
            return true;
        }

        // Called once per frame by the manager UI.
        internal static void Tick()
        {
            // The loop goes backwards so that RemoveAt doesn't skip the next entry.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var p = pending[i];
                if (Time.unscaledTime < p.CheckAt)
                    continue;
                // The entry is removed before any test, so each check runs once. Entries whose
                // controller or character is gone are dropped without a log line.
                pending.RemoveAt(i);
                if (p.Controller == null)
                    continue;
                var character = p.Controller.GetPlayerCharacter();
                if (character == null)
                    continue;
                Vector3 now = character.GetPlayerPosition();
                float dTarget = Vector3.Distance(now, p.Target);
                bool snappedBack = dTarget > StuckDistance
                    && Vector3.Distance(now, p.Origin) < SnapBackDistance
                    && Vector3.Distance(p.Origin, p.Target) > StuckDistance;
                if (!snappedBack)
                {
                    if (!p.Quiet)
                        Plugin.Logger.LogInfo("[Teleport] Move worked for '" + p.Name + "'");
                    continue;
                }
                // With the fallback off, a snap back is only logged and the character stays where
                // it is.
                if (!Plugin.TeleportRespawnFallback.Value)
                {
                    Plugin.Logger.LogWarning("[Teleport] Move didn't stick for '" + p.Name + "' (snapped back, "
                        + dTarget.ToString("0") + "m away); RespawnFallback is off");
                    continue;
                }
                Plugin.Logger.LogWarning("[Teleport] Move didn't stick for '" + p.Name + "' (snapped back, "
                    + dTarget.ToString("0") + "m away); respawning them at the target");
                // The respawn uses the target and rotation stored when the move was scheduled.
                Respawn(p.Controller, p.Name, p.Target, p.Rotation);
            }
        }

        /// <summary>
        /// The prefab is read first, so a missing prefab returns before the current character is
        /// destroyed. Any exception from the destroy or spawn calls is logged.
        /// </summary>
        private static void Respawn(PlayerController pc, string name, Vector3 position, Quaternion rotation)
        {
            try
            {
                PlayerCharacter prefab = pc.playerCharacterPrefab;
                if (prefab == null)
                {
                    Plugin.Logger.LogWarning("[Teleport] Can't respawn '" + name + "': no character prefab");
                    return;
                }
                pc.ServerDestoryPlayerCharacter(false, true);
                // The position and rotation are wrapped in Il2CppSystem.Nullable to match the
                // interop signature; the last argument is an empty Nullable<uint>, which carries
                // no value.
                pc.ServerSpawnPlayerCharacter(prefab, null,
                    new Il2CppSystem.Nullable<Vector3>(position),
                    new Il2CppSystem.Nullable<Quaternion>(rotation),
                    true, new Il2CppSystem.Nullable<uint>());
            }
            catch (Exception e) { Plugin.Logger.LogError("[Teleport] Respawn failed for '" + name + "': " + e); }
        }

        /// <summary>
        /// Example: (3,5,4) becomes (3,0,4) and then normalizes to (0.6,0,0.8). A vector pointing
        /// straight up flattens to zero and returns Vector3.forward, so LookRotation never gets a
        /// zero vector.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude < 0.001f ? Vector3.forward : v.normalized;
        }
    }
}
