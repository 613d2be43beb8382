// Stand-in for the game's networking (a plain stand-in, not the game or its online services):
// hosting, devices joining and leaving, kicks, split-screen joins and the player counts the
// host publishes. Each method the plug-in hooks has one overload, in the argument order its
// patch binds by position, and is never inlined, so the patch is always reached.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HawkNetworking;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>A device in the session. Platform is the device's own text: STEAM, PS5, GAMECORE, SWITCH, ...</summary>
    public class HawkConnection : Il2CppSystem.Object
    {
        public HawkConnection(int id, string name, string platform, bool me = false)
        {
            Id = id;
            Name = name;
            Platform = platform;
            IsHost = Me = me;
        }

        public int Id { get; }
        public string Name { get; }
        public string Platform { get; }
        public bool IsHost { get; }
        public bool Me { get; }
    }

    public class HawkNetworkManager : MonoBehaviour
    {
        static HawkNetworkManager current;
        readonly List<HawkConnection> players = new List<HawkConnection>();
        int maxPlayers;
        bool joinable;
        bool server;

        protected HawkNetworkManager()
        {
            if (DefaultInstance == null) current = this;
        }

        /// <summary>The manager of the session this machine is in: the one that hosted last.</summary>
        public static HawkNetworkManager DefaultInstance => Engine.IsAlive(current) ? current : null;

        public List<HawkConnection> GetPlayers() => players;
        public int GetMaxPlayerCount() => maxPlayers;
        public bool IsJoinable() => joinable;
        public bool IsServer() => server;

        /// <summary>Players on the devices in the session, split-screen players included.</summary>
        public int GetCurrentPlayerCount() => players.Sum(c => PlayersOn(c).Count);

        internal static List<PlayerController> PlayersOn(HawkConnection connection) =>
            GameInstance.InstanceExists ? GameInstance.Instance.PlayersOn(connection) : new List<PlayerController>();

        /// <summary>This machine becomes the server, with its own device and player.</summary>
        protected void StartHosting(int maxPlayers, string hostName, string platform, CrossPlayPlatform hostPlatform)
        {
            DefaultInstance?.StopHosting();
            current = this;
            this.maxPlayers = maxPlayers;
            server = true;
            var me = new HawkConnection(0, hostName, platform, true);
            players.Add(me);
            if (GameInstance.InstanceExists) GameInstance.Instance.AddPlayer(me, new PlayerController(hostName, null, hostPlatform));
            SetJoinable(this, true);
            Console.WriteLine("[Game] Hosting a lobby of " + maxPlayers);
        }

        public void StopHosting()
        {
            if (!server) return;
            server = false;
            joinable = false;
            players.Clear();
            if (GameInstance.InstanceExists) GameInstance.Instance.Clear();
            Console.WriteLine("[Game] Stopped hosting");
        }

        /// <summary>A device asks to join with one player; it is accepted while the session is joinable and has room.</summary>
        public bool Join(HawkConnection connection, PlayerController player)
        {
            OnAuthenticationSucceeded(connection);
            if (!server || !joinable || GetCurrentPlayerCount() >= maxPlayers)
            {
                OnPlayerNotAccepted(connection);
                return false;
            }
            if (GameInstance.InstanceExists) GameInstance.Instance.AddPlayer(connection, player);
            OnPlayerAccepted(connection);
            return true;
        }

        /// <summary>The device went away by itself.</summary>
        public void ConnectionLost(HawkConnection connection) => RemoveConnection(connection);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAuthenticationSucceeded(HawkConnection connection) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAuthenticationFailed(HawkConnection connection)
        {
            Console.WriteLine("[Game] " + connection.Name + " failed authentication and was turned away");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerAccepted(HawkConnection connection)
        {
            players.Add(connection);
            UpdateJoinable();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerNotAccepted(HawkConnection connection)
        {
            if (WobblyNetworkManager.InstanceExists) WobblyNetworkManager.Instance.OnDisconnectNotJoinableOverride(connection);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerDisconnected(HawkConnection connection)
        {
            UpdateJoinable();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetJoinable(Il2CppSystem.Object requester, bool joinable)
        {
            this.joinable = joinable;
        }

        /// <summary>The host drops a device, telling it why.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisconnectPlayer(HawkConnection connection, int reason)
        {
            CloseConnection(connection);
        }

        protected virtual void CloseConnection(HawkConnection connection) => RemoveConnection(connection);

        protected void RemoveConnection(HawkConnection connection)
        {
            if (!players.Remove(connection)) return;
            if (GameInstance.InstanceExists) GameInstance.Instance.RemovePlayers(connection);
            Console.WriteLine("[Game] " + connection.Name + " left the session");
            OnPlayerDisconnected(connection);
        }

        /// <summary>A full session stops being joinable, and is joinable again when a place frees up.</summary>
        internal void UpdateJoinable()
        {
            bool room = GetCurrentPlayerCount() < maxPlayers;
            if (server && room != joinable) SetJoinable(this, room);
        }
    }
}

public class EOSConnection : HawkConnection
{
    public EOSConnection(int id, string name, string platform, string remoteUserId) : base(id, name, platform)
    {
        this.remoteUserId = remoteUserId;
    }

    /// <summary>The device's EOS product user id, 32 hex characters.</summary>
    public string remoteUserId;
}

/// <summary>Hosts through the online lobby service and publishes the counts there once a second.</summary>
public class EOSNetworkManager : HawkNetworkManager
{
    float nextPublish;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HostServer(int maxPlayers, string hostName)
    {
        StartHosting(maxPlayers, hostName, "STEAM", CrossPlayPlatform.Steam);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceDisconnectPlayer(HawkConnection connection)
    {
        RemoveConnection(connection);
    }

    protected override void CloseConnection(HawkConnection connection) => ForceDisconnectPlayer(connection);

    /// <summary>Players, Steam players and PlayStation players, as the lobby service shows them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerUpdatePlayerCount(int players, int steam, int ps) { }

    protected virtual void PublishCounts(int players, int steam, int ps) => ServerUpdatePlayerCount(players, steam, ps);

    void Update()
    {
        if (!IsServer() || Time.unscaledTime < nextPublish) return;
        nextPublish = Time.unscaledTime + 1f;
        int On(params string[] platforms) => GetPlayers().Where(c => platforms.Contains(c.Platform)).Sum(c => PlayersOn(c).Count);
        PublishCounts(GetCurrentPlayerCount(), On("STEAM"), On("PS4", "PS5"));
    }
}

/// <summary>Hosting on Xbox: the counts also go to the Xbox multiplayer activity.</summary>
public class GameCoreNetworkManager : EOSNetworkManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void HostServer(int maxPlayers, string hostName)
    {
        StartHosting(maxPlayers, hostName, "GAMECORE", CrossPlayPlatform.Xbox);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncGameCoreMPActivityWithEOSSession(int players, int steam, int ps) { }

    protected override void PublishCounts(int players, int steam, int ps)
    {
        base.PublishCounts(players, steam, ps);
        SyncGameCoreMPActivityWithEOSSession(players, steam, ps);
    }
}

/// <summary>The game's side of the session: kicks, and what a client is told when it is turned away.</summary>
public class WobblyNetworkManager : UnitySingleton<WobblyNetworkManager>
{
    /// <summary>The reason code a kicked device is sent.</summary>
    public const int KickedReason = 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KickPlayer(HawkConnection connection)
    {
        var manager = HawkNetworkManager.DefaultInstance;
        if (manager != null && manager.IsServer()) manager.DisconnectPlayer(connection, KickedReason);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisconnectNotJoinableOverride(HawkConnection connection)
    {
        Console.WriteLine("[Game] " + connection.Name + " was turned away: the session is not joinable");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnKicked(int reason)
    {
        Console.WriteLine("[Game] You were kicked from the session (reason " + reason + ")");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFailedToConnect(string message, Il2CppSystem.Object detail, int code)
    {
        Console.WriteLine("[Game] Couldn't join: " + message + " (code " + code + ")");
    }
}

/// <summary>Split screen: more players on a device that is already in the session, up to 4 a device.</summary>
public class LocalPlayerManager : UnitySingleton<LocalPlayerManager>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsLocalPlayerAbleToJoin()
    {
        var manager = HawkNetworkManager.DefaultInstance;
        return manager != null && manager.IsServer() && manager.IsJoinable()
            && manager.GetCurrentPlayerCount() < manager.GetMaxPlayerCount();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerRequestLocalPlayerJoin(HawkConnection connection, PlayerController player)
    {
        if (IsLocalPlayerAbleToJoin() && HawkNetworkManager.PlayersOn(connection).Count < 4)
            ServerSpawnLocalPlayer(connection, player);
        else
            Console.WriteLine("[Game] " + player.GetPlayerName() + " can't join on " + connection.Name + "'s device");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerSpawnLocalPlayer(HawkConnection connection, PlayerController player)
    {
        GameInstance.Instance.AddPlayer(connection, player);
        HawkNetworkManager.DefaultInstance.UpdateJoinable();
    }
}
