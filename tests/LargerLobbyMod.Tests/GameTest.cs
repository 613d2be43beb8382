using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Example;
using HarmonyLib;
using HawkNetworking;
using LargerLobbyMod;
using Rewired;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LargerLobbyMod.Tests
{
    /// <summary>
    /// Each test starts from a new process-like state: no patches, no engine objects, the plug-in's
    /// static fields as they were at first load, an empty config folder, and the console captured.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        protected static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "largerlobbymod-tests-" + Environment.ProcessId);
        static readonly List<(FieldInfo Field, object Value)> initial = new List<(FieldInfo, object)>();
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        protected ExampleHost Host;

        static GameTest()
        {
            // The ban and jail lists take their path from the config folder when first used.
            Paths.ConfigPath = ConfigDir;
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
                if (!type.ContainsGenericParameters)
                    foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsLiteral) initial.Add((field, field.GetValue(null)));
        }

        protected GameTest()
        {
            Console.SetOut(output);
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
            Directory.CreateDirectory(ConfigDir);
        }

        protected static string ConfigFile => Path.Combine(ConfigDir, Plugin.PluginGuid + ".cfg");

        /// <summary>Starts the game with the plug-in, as the example does, after writing any config lines given.</summary>
        protected void Start(params string[] config)
        {
            Reset(config);
            Host = new ExampleHost(ConfigDir);
        }

        /// <summary>Undoes the last start: patches, engine objects and the plug-in's static fields.</summary>
        protected void Reset(params string[] config)
        {
            if (config.Length > 0) File.WriteAllLines(ConfigFile, config);
            new Harmony("tests").UnpatchAll(Plugin.PluginGuid);
            Engine.Reset();
            NotificationManager.PromptShowTime = 3.5f;
            ReInput.controllers.Keyboard.enabled = ReInput.controllers.Mouse.enabled = true;
            foreach (var (field, value) in initial)
            {
                var now = field.GetValue(null);
                if (!field.IsInitOnly) field.SetValue(null, value);
                else if (now is IList list) list.Clear();
                else if (now is IDictionary map) map.Clear();
                else if (now is PlayerListFile file)
                    foreach (var state in typeof(PlayerListFile).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                        if (!state.IsInitOnly) state.SetValue(file, null);
            }
        }

        protected void Run(params string[] commands)
        {
            foreach (var command in commands) Host.Execute(command);
        }

        protected string Output => output.ToString();

        protected int Count(string pattern) => System.Text.RegularExpressions.Regex.Matches(Output, pattern).Count;

        protected static List<HawkConnection> Devices => HawkNetworkManager.DefaultInstance.GetPlayers();

        /// <summary>Draws a frame and gives what it showed.</summary>
        protected string Screen()
        {
            Engine.RunFrame(0.1f);
            return string.Join("\n", Engine.ScreenLines);
        }

        protected static PlayerController Player(string name) => Devices
            .SelectMany(c => GameInstance.Instance.PlayersOn(c)).First(p => p.GetPlayerName() == name);

        protected static Vector3 Position(string name) => Player(name).GetPlayerCharacter().GetPlayerPosition();

        protected static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 0.01f, actual + " is not " + expected);

        public void Dispose()
        {
            Console.SetOut(console);
            Directory.Delete(ConfigDir, true);
        }
    }
}
