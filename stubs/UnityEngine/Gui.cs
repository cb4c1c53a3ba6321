// Stand-in for the Unity engine (UnityEngine), written from the plug-ins' calls: keyboard input, the
// cursor and immediate-mode GUI, which draws as lines of text the host can print and click.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Queued = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);

        /// <summary>Host: the key is down during the next frame only.</summary>
        public static void PressKey(KeyCode key) => s_Queued.Add(key);

        internal static void BeginFrame()
        {
            s_Down.UnionWith(s_Queued);
            s_Queued.Clear();
        }

        internal static void EndFrame() => s_Down.Clear();
    }

    public static class Cursor
    {
        /// <summary>
        /// Starts Locked here, while Unity starts with None.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly List<string> s_Lines = new List<string>();
        private static readonly List<string> s_Row = new List<string>();
        private static int s_Horizontal;
        private static readonly List<KeyValuePair<string, int>> s_QueuedClicks = new List<KeyValuePair<string, int>>();
        private static readonly List<KeyValuePair<string, int>> s_Clicks = new List<KeyValuePair<string, int>>();
        private static readonly Dictionary<string, int> s_ButtonCounts = new Dictionary<string, int>();

        public static bool enabled { get; set; } = true;

        /// <summary>Host: the lines drawn during the most recent frame's OnGUI phase.</summary>
        public static string[] LastFrame { get; private set; } = new string[0];

        /// <summary>Host: clicks the occurrence-th (1-based) button labelled exactly <paramref name="label"/> next frame.</summary>
        public static void Click(string label, int occurrence)
        {
            s_QueuedClicks.Add(new KeyValuePair<string, int>(label, occurrence));
        }

        /// <summary>
        /// Draws the window at once as a heading line and returns the rect unchanged; DragWindow
        /// below does nothing, so windows never move as they can in Unity.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Add("== " + text + " ==");
            func(id);
            return clientRect;
        }

        public static void DragWindow(Rect position) { }

        internal static void Begin()
        {
            s_Lines.Clear();
            s_Row.Clear();
            s_Horizontal = 0;
            s_ButtonCounts.Clear();
            s_Clicks.AddRange(s_QueuedClicks);
            s_QueuedClicks.Clear();
        }

        internal static void End()
        {
            FlushRow();
            s_Horizontal = 0;
            LastFrame = s_Lines.ToArray();
        }

        internal static void ClearClicks() => s_Clicks.Clear();

        internal static void Add(string item)
        {
            if (s_Horizontal > 0) s_Row.Add(item);
            else s_Lines.Add(item);
        }

        internal static bool Button(string text)
        {
            text = text ?? string.Empty;
            s_ButtonCounts.TryGetValue(text, out int count);
            s_ButtonCounts[text] = ++count;
            Add("[" + text + "]" + (enabled ? "" : " (disabled)"));
            return enabled && s_Clicks.Any(click => click.Key == text && click.Value == count);
        }

        internal static void BeginHorizontal() => s_Horizontal++;

        internal static void EndHorizontal()
        {
            if (s_Horizontal > 0 && --s_Horizontal == 0) FlushRow();
        }

        private static void FlushRow()
        {
            if (s_Row.Count > 0) s_Lines.Add(string.Join("  ", s_Row));
            s_Row.Clear();
        }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(float width) { }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Add(text);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(text);

        /// <summary>
        /// Spacing, scroll views and width options are ignored here, and the scroll position comes
        /// back unchanged.
        /// </summary>
        public static void Space(float pixels) { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.BeginHorizontal();

        public static void EndHorizontal() => GUI.EndHorizontal();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView() { }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);
    }
}
