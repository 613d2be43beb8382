using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

namespace LargerLobbyMod;

/// <summary>
/// Pins the time of day and the weather while "World Control" is on.
///
/// This runs on the host only: the host owns world time and weather, so the host is the one
/// who controls the whole lobby.
/// </summary>
internal static class WorldControl
{
    internal const string Normal = "Normal";
    internal const string Day = "Day";
    internal const string Night = "Night";

    private const float TimeTolerance = 0.01f;

    /// <summary>bAuto as the game had it before weather control took it over, so it can be restored.</summary>
    private static bool? savedAuto;

    /// <summary>The weather currently written in, so it is not written in again every tick.</summary>
    private static string appliedWeather;

    /// <summary>
    /// How long to wait before setting the chosen weather again when the game has put
    /// something else in its place.
    /// </summary>
    private const float WeatherRetrySeconds = 15f;

    /// <summary>
    /// Unscaled time before which the same weather is not set again.
    /// </summary>
    private static float nextWeatherSet;

    /// <summary>
    /// Both return null when the game object is not present, and every caller checks for that.
    /// </summary>
    private static DayNightCycle Clock() => DayNightCycle.InstanceExists ? DayNightCycle.Instance : null;

    private static WeatherSystem Weather() =>
        UnitySingleton<WeatherSystem>.InstanceExists ? UnitySingleton<WeatherSystem>.Instance : null;

    /// <summary>The current time of day, for showing on the Host panel.</summary>
    internal static string TimeText()
    {
        var clock = Clock();
        return clock != null ? clock.GetTimeString() : "(not available here)";
    }

    /// <summary>The current weather, for showing on the Host panel.</summary>
    internal static string WeatherText()
    {
        var weather = Weather();
        var data = weather == null ? null : weather.GetCurrentWeatherData();
        return data != null ? WeatherName(data) : "(not available here)";
    }

    /// <summary>The weather names the game has.</summary>
    internal static List<string> WeatherNames()
    {
        var names = new List<string>();
        var weather = Weather();
        if (weather == null) return names;

        var all = weather.GetAllWeatherData();
        if (all == null) return names;

        for (int i = 0; i < all.Length; i++)
            names.Add(WeatherName(all[i]));

        return names;
    }

    private static string WeatherName(WeatherData data)
    {
        var so = data == null ? null : data.data;
        if (so == null) return "Unknown";

        string name = so.title;
        // Falls back to the object's own name when the title is blank.
        if (string.IsNullOrWhiteSpace(name)) name = so.name;
        return FixSpelling(name);
    }

    /// <summary>
    /// "Thunder and Lighting" and "Thunder and Lightning" are accepted as the same weather,
    /// and "Thunder and Lightning" is the spelling that gets shown.
    /// </summary>
    internal static string FixSpelling(string name)
    {
        return name == null ? null : name.Replace("Thunder and Lighting", "Thunder and Lightning");
    }

    internal static void SetTimeMode(string mode)
    {
        Plugin.WorldTimeMode.Value = mode;
        Plugin.Logger.LogInfo($"[World] Time set to {mode}");
        Tick();
    }

    internal static void SetWeather(string name)
    {
        Plugin.WorldWeather.Value = name;
        // Cleared so the new choice is not held back by the retry wait.
        appliedWeather = null;
        Plugin.Logger.LogInfo($"[World] Weather set to {name}");
        Tick();
    }

    internal static void Tick()
    {
        var net = HawkNetworkManager.DefaultInstance;
        // Nothing is applied on clients. While World Control is off, the time and the weather count
        // as Normal, so what was saved is given back.
        if (net == null || !net.IsServer()) return;

        ApplyTime();
        ApplyWeather();
    }

    /// <summary>The game's exact speed while it is cycling normally, remembered so it can be given back.</summary>
    private static float savedSpeed = -1f;

    /// <summary>
    /// The times of day the game uses for "Midday" and "Midnight". They come from the game's
    /// own methods, so "Day" here is the time the game sets for Midday and "Night" the one
    /// it sets for Midnight.
    /// </summary>
    private static float middayTime = -1f;
    private static float midnightTime = -1f;

    private static void ApplyTime()
    {
        var clock = Clock();
        if (clock == null) return;

        string mode = Plugin.WorldEnabled.Value ? Plugin.WorldTimeMode.Value : Normal;

        if (mode != Day && mode != Night)
        {
            // savedSpeed is -1 whenever nothing is saved, so this gives the speed back once only
            // and then forgets it.
            if (savedSpeed > 0f)
            {
                clock.SetSpeed(savedSpeed);
                Plugin.Logger.LogInfo($"[World] Time cycling normally again (speed {savedSpeed})");
                savedSpeed = -1f;
            }
            return;
        }

        float target = TargetTime(clock, mode);

        // The speed is saved only on the first pinned tick; later ticks see the zero written below
        // and must not save it. A speed of zero or less is saved as 1 so that switching back
        // always gives a moving clock.
        if (savedSpeed < 0f)
        {
            float now = clock.GetSpeed();
            savedSpeed = now > 0f ? now : 1f;
        }

        // The speed is zeroed before the time is written so the clock cannot move off the target
        // between ticks.
        if (clock.GetSpeed() != 0f) clock.SetSpeed(0f);

        // The time is only rewritten when it has drifted more than TimeTolerance, e.g. 0.5 against
        // a target of 0.505 is left alone.
        if (Mathf.Abs(clock.GetTimeOfDay() - target) > TimeTolerance)
            clock.SetTimeOfDay(target);
    }

    private static float TargetTime(DayNightCycle clock, string mode)
    {
        // These set the time and the lighting together. They are asked once because "Day" has to
        // be the same exact time every time and "Night" the same exact one, however the clock has
        // moved on since.
        if (mode == Day && middayTime < 0f)
        {
            clock.SetMidday();
            middayTime = clock.GetTimeOfDay();
            Plugin.Logger.LogInfo($"[World] Midday is time {middayTime}");
        }

        if (mode == Night && midnightTime < 0f)
        {
            clock.SetMidnight();
            midnightTime = clock.GetTimeOfDay();
            Plugin.Logger.LogInfo($"[World] Midnight is time {midnightTime}");
        }

        return mode == Day ? middayTime : midnightTime;
    }

    private static void ApplyWeather()
    {
        var weather = Weather();
        if (weather == null) return;

        // Weather is chosen by its name rather than by how it is spelled, so the
        // two spellings the game gives "Thunder and Lightning" are the same choice.
        string wanted = Plugin.WorldEnabled.Value ? FixSpelling(Plugin.WorldWeather.Value) : Normal;

        // An empty choice counts as Normal.
        if (string.IsNullOrEmpty(wanted) || wanted == Normal)
        {
            if (savedAuto.HasValue)
            {
                weather.bAuto = savedAuto.Value;
                Plugin.Logger.LogInfo("[World] Weather cycling normally again");
                savedAuto = null;
            }
            appliedWeather = null;
            return;
        }

        var all = weather.GetAllWeatherData();
        if (all == null) return;

        int index = -1;
        for (int i = 0; i < all.Length; i++)
        {
            if (WeatherName(all[i]) == wanted) { index = i; break; }
        }
        // With no match, bAuto is left as it is and nothing is saved.
        if (index < 0) return; // that weather is not in this save

        // bAuto is saved only once, before it is first turned off, so the value given back is the
        // game's own and not the false written here.
        if (!savedAuto.HasValue) savedAuto = weather.bAuto;

        // While auto is on, the game can start another weather over this one on its own.
        if (weather.bAuto) weather.bAuto = false;

        // The current weather is compared as the same native object rather than with equals.
        var current = weather.GetCurrentWeatherData();
        if (current != null && current.Pointer == all[index].Pointer)
        {
            appliedWeather = wanted;
            return;
        }

        // The same weather is only set again once the retry time has passed.
        if (appliedWeather == wanted && Time.unscaledTime < nextWeatherSet) return;

        weather.ServerSetWeatherByIndex(index, false, new Il2CppSystem.Nullable<float>());
        appliedWeather = wanted;
        // Time.unscaledTime is used so the wait is unaffected by the game's time scale.
        nextWeatherSet = Time.unscaledTime + WeatherRetrySeconds;
        Plugin.Logger.LogInfo($"[World] Weather changed to {wanted}");
    }
}
