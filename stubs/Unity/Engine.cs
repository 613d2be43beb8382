// Stand-in for the engine's main loop, for the example and the tests: each frame moves the clock
// on, then calls Update and then OnGUI on every live component (by reflection, as the engine
// calls these private methods), with the keys, clicks and typing queued for that frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Object> Live = new List<Object>();
        static readonly List<KeyCode> keys = new List<KeyCode>();

        public static bool IsAlive(Object obj) => obj != null && Live.Contains(obj);

        /// <summary>What OnGUI drew in the last frame, a line each.</summary>
        public static IReadOnlyList<string> ScreenLines => Frame.Lines;

        public static void PressKey(KeyCode key) => keys.Add(key);

        /// <summary>Clicks the first button with this text, on the first line holding 'row' if one is given.</summary>
        public static void Click(string text, string row = null) => Frame.Clicks.Add((text, row));

        /// <summary>Text field 'field' (counted from 0 in drawing order) holds 'text' next frame.</summary>
        public static void Type(int field, string text) => Frame.Typed[field] = text;

        public static void RunFrame(float seconds)
        {
            Time.deltaTime = seconds;
            Time.unscaledTime += seconds;
            Input.Down.UnionWith(keys);
            keys.Clear();
            var behaviours = Live.OfType<MonoBehaviour>().ToArray();
            foreach (var behaviour in behaviours) Call(behaviour, "Update");
            Frame.Begin();
            foreach (var behaviour in behaviours) Call(behaviour, "OnGUI");
            Input.Down.Clear();
            foreach (var click in Frame.Clicks) Console.WriteLine("[Engine] Nothing to click: '" + click.Text + "'" + (click.Row == null ? "" : " on a line with '" + click.Row + "'"));
            foreach (var field in Frame.Typed.Keys) Console.WriteLine("[Engine] No text field " + field);
            Frame.Clicks.Clear();
            Frame.Typed.Clear();
        }

        /// <summary>Runs frames of 'frame' seconds for 'seconds' in all.</summary>
        public static void Run(float seconds, float frame = 0.1f)
        {
            for (float done = 0f; done < seconds - frame / 2; done += frame) RunFrame(frame);
        }

        /// <summary>Destroys every object and drops queued input, for a new start in the same process.</summary>
        public static void Reset()
        {
            Live.Clear();
            keys.Clear();
            Frame.Clicks.Clear();
            Frame.Typed.Clear();
            Frame.Begin();
        }

        static void Call(MonoBehaviour behaviour, string name)
        {
            if (!IsAlive(behaviour)) return;
            MethodInfo method = null;
            for (var type = behaviour.GetType(); method == null && type != null; type = type.BaseType)
                method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Engine] " + behaviour.GetType().Name + "." + name + " threw " + e.InnerException); }
        }
    }
}
