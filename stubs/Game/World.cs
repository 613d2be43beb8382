// Stand-in for the game's own world classes (a plain stand-in, not the game): singletons, the
// players and their characters, the clock, the weather and the notification banners. Only what
// the plug-in calls, plus constructors for the example and the tests to set the world up.
using System;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class UnitySingleton<T> : MonoBehaviour where T : UnitySingleton<T>
{
    static T instance;

    protected UnitySingleton()
    {
        instance = (T)this;
    }

    public static bool InstanceExists => Engine.IsAlive(instance);
    public static T Instance => InstanceExists ? instance : null;
}

public enum CrossPlayPlatform { Xbox, PCXbox, PSN, Switch, Steam, Luna, PC, Console }

public class PlayerCharacter : MonoBehaviour
{
    readonly Transform body = new Transform();

    public Transform GetPlayerTransform() => body;
    public Vector3 GetPlayerPosition() => body.position;

    public void SetPlayerPositionAndRotation(Vector3 position, Quaternion rotation, bool teleport)
    {
        body.position = position;
        body.rotation = rotation;
    }
}

public class PlayerController : MonoBehaviour
{
    readonly string playerName;
    readonly CrossPlayPlatform platform;
    PlayerCharacter character;

    public PlayerCharacter playerCharacterPrefab;

    public PlayerController(string name, string platformUserId, CrossPlayPlatform platform)
    {
        playerName = name;
        PlatformUserId = platformUserId;
        this.platform = platform;
    }

    public string PlatformUserId { get; }
    public string GetPlayerName() => playerName;
    public CrossPlayPlatform GetCrossPlayPlatform() => platform;
    public PlayerCharacter GetPlayerCharacter() => character;

    public void ServerDestoryPlayerCharacter(bool first, bool second)
    {
        Destroy(character);
        character = null;
    }

    public void ServerSpawnPlayerCharacter(PlayerCharacter prefab, Transform spawnPoint, Il2CppSystem.Nullable<Vector3> position,
        Il2CppSystem.Nullable<Quaternion> rotation, bool teleport, Il2CppSystem.Nullable<uint> owner)
    {
        character = new PlayerCharacter();
        character.SetPlayerPositionAndRotation(position.HasValue ? position.Value : Vector3.zero,
            rotation.HasValue ? rotation.Value : Quaternion.identity, true);
        Console.WriteLine("[Game] " + playerName + " spawned at " + character.GetPlayerPosition());
    }
}

/// <summary>Who plays on which connection, by local index (split screen) on that device.</summary>
public class GameInstance : UnitySingleton<GameInstance>
{
    readonly List<(HawkConnection Connection, int Local, PlayerController Controller)> players =
        new List<(HawkConnection, int, PlayerController)>();
    int spawned;

    public PlayerController GetFirstLocalPlayerController() =>
        players.FirstOrDefault(p => p.Connection.Me && p.Local == 0).Controller;

    public PlayerController GetPlayerController(HawkConnection connection, int local) =>
        players.FirstOrDefault(p => p.Connection == connection && p.Local == local).Controller;

    public List<PlayerController> PlayersOn(HawkConnection connection) =>
        players.Where(p => p.Connection == connection).Select(p => p.Controller).ToList();

    /// <summary>Gives the player the device's next local index and a character 10 m from the last one.</summary>
    internal void AddPlayer(HawkConnection connection, PlayerController controller)
    {
        int local = 0;
        while (GetPlayerController(connection, local) != null) local++;
        players.Add((connection, local, controller));
        controller.ServerSpawnPlayerCharacter(controller.playerCharacterPrefab, null,
            new Il2CppSystem.Nullable<Vector3>(new Vector3(10f * spawned++, 0f, 0f)), new Il2CppSystem.Nullable<Quaternion>(), false,
            new Il2CppSystem.Nullable<uint>());
    }

    internal void RemovePlayers(HawkConnection connection)
    {
        foreach (var controller in PlayersOn(connection))
        {
            controller.ServerDestoryPlayerCharacter(false, true);
            Destroy(controller);
        }
        players.RemoveAll(p => p.Connection == connection);
    }

    internal void Clear()
    {
        foreach (var connection in players.Select(p => p.Connection).Distinct().ToList()) RemovePlayers(connection);
        spawned = 0;
    }
}

/// <summary>The time of day as a fraction of the day (midnight 0, midday 0.5); a day lasts 24 minutes at speed 1.</summary>
public class DayNightCycle : UnitySingleton<DayNightCycle>
{
    const float SecondsPerDay = 1440f;
    float timeOfDay = 0.25f;
    float speed = 1f;

    void Update() => timeOfDay = (timeOfDay + speed * Time.deltaTime / SecondsPerDay) % 1f;

    public string GetTimeString()
    {
        int minutes = (int)(timeOfDay * 24 * 60);
        return (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
    }

    public float GetSpeed() => speed;
    public void SetSpeed(float value) => speed = value;
    public float GetTimeOfDay() => timeOfDay;
    public void SetTimeOfDay(float value) => timeOfDay = value;
    public void SetMidday() => timeOfDay = 0.5f;
    public void SetMidnight() => timeOfDay = 0f;
}

public class WeatherProfile : ScriptableObject
{
    public string title;
}

public class WeatherData : Il2CppSystem.Object
{
    public WeatherProfile data;
}

/// <summary>While bAuto is on, the weather moves on to the next kind every minute.</summary>
public class WeatherSystem : UnitySingleton<WeatherSystem>
{
    const float ChangeEverySeconds = 60f;
    readonly Il2CppReferenceArray<WeatherData> all;
    int current;
    float nextChange = Time.unscaledTime + ChangeEverySeconds;

    public bool bAuto = true;

    public WeatherSystem(params string[] titles)
    {
        all = new Il2CppReferenceArray<WeatherData>(titles.Select(t => new WeatherData { data = new WeatherProfile { title = t } }).ToArray());
    }

    public WeatherData GetCurrentWeatherData() => all.Length == 0 ? null : all[current];
    public Il2CppReferenceArray<WeatherData> GetAllWeatherData() => all;

    public void ServerSetWeatherByIndex(int index, bool instant, Il2CppSystem.Nullable<float> duration)
    {
        current = index;
        Console.WriteLine("[Game] The weather is now " + all[index].data.title);
    }

    void Update()
    {
        if (!bAuto || all.Length == 0 || Time.unscaledTime < nextChange) return;
        nextChange = Time.unscaledTime + ChangeEverySeconds;
        ServerSetWeatherByIndex((current + 1) % all.Length, false, new Il2CppSystem.Nullable<float>());
    }
}

/// <summary>Banners that every player sees, one at a time, each for PromptShowTime seconds.</summary>
public class NotificationManager : MonoBehaviour
{
    readonly Queue<string> queue = new Queue<string>();
    float downAt;

    public static float PromptShowTime { get; set; } = 3.5f;

    /// <summary>The banner up now, or null.</summary>
    public string Current { get; private set; }

    public void ServerQueuePrompt(string text) => queue.Enqueue(text);

    void Update()
    {
        if (Current != null && Time.unscaledTime < downAt) return;
        Current = queue.Count > 0 ? queue.Dequeue() : null;
        downAt = Time.unscaledTime + PromptShowTime;
        if (Current != null) Console.WriteLine("[Banner] " + Current);
    }
}
