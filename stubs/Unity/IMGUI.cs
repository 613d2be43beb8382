// Stand-in for the engine's immediate-mode GUI (IMGUI): nothing is rendered; what is drawn in a
// frame is kept as lines of text, which is the screen that the example prints and the tests
// read. A horizontal group, or a lone widget, is one line; a button shows as [Text] and a text
// field as {N: contents}, N counting the fields of the frame from 0. Clicks (by a button's text)
// and typing (by a field's number) are queued through Engine for the next frame.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class GUI
    {
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static GUISkin skin { get; } = new GUISkin();

        public static void Box(Rect position, string text)
        {
            if (!string.IsNullOrEmpty(text)) Frame.Add(text);
        }

        public static bool Button(Rect position, string text) => Frame.Button(text);
    }

    public class GUISkin
    {
        public GUIStyle textArea { get; } = new GUIStyle();
    }

    public class GUIStyle
    {
        public bool wordWrap { get; set; }
    }

    public class GUILayoutOption { }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }

        public static void Label(string text, Il2CppReferenceArray<GUILayoutOption> options) => Frame.Add(text.Replace("\n", " "));
        public static bool Button(string text, Il2CppReferenceArray<GUILayoutOption> options) => Frame.Button(text);
        public static string TextField(string text, Il2CppReferenceArray<GUILayoutOption> options) => Frame.Field(text, int.MaxValue);
        public static string TextArea(string text, int maxLength, Il2CppReferenceArray<GUILayoutOption> options) => Frame.Field(text, maxLength);

        public static void BeginHorizontal(Il2CppReferenceArray<GUILayoutOption> options) => Frame.BeginLine();
        public static void EndHorizontal() => Frame.EndLine();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, Il2CppReferenceArray<GUILayoutOption> options) => scrollPosition;
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }

    /// <summary>One frame's drawing as text, and the clicks and typing queued for it.</summary>
    internal static class Frame
    {
        internal static List<string> Lines = new List<string>();
        internal static readonly List<(string Text, string Row)> Clicks = new List<(string, string)>();
        internal static readonly Dictionary<int, string> Typed = new Dictionary<int, string>();
        static List<string> line;
        static int fields;

        internal static void Begin()
        {
            Lines = new List<string>();
            line = null;
            fields = 0;
        }

        internal static void Add(string part)
        {
            if (line != null) line.Add(part);
            else Lines.Add(part);
        }

        internal static void BeginLine() => line = new List<string>();

        internal static void EndLine()
        {
            if (line != null) Lines.Add(string.Join("  ", line));
            line = null;
        }

        /// <summary>Clicked when a queued click has this text and, if it names a row, the line so far holds it.</summary>
        internal static bool Button(string text)
        {
            string row = line == null ? "" : string.Join("  ", line);
            int i = Clicks.FindIndex(c => c.Text == text && (c.Row == null || row.Contains(c.Row, StringComparison.OrdinalIgnoreCase)));
            if (i >= 0) Clicks.RemoveAt(i);
            Add("[" + text + "]");
            return i >= 0;
        }

        internal static string Field(string text, int maxLength)
        {
            int number = fields++;
            if (Typed.Remove(number, out var typed))
                text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            Add("{" + number + ": " + text + "}");
            return text;
        }
    }
}
