// Stand-in for the Unity engine's time, keyboard, console, sound, sprites, text, events and
// inspector attributes: only what the game's scripts call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The frame loop sets both: time here advances by the frame's step.</summary>
    public static class Time
    {
        public static float deltaTime, realtimeSinceStartup;
    }

    public enum KeyCode { G }

    /// <summary>
    /// Stand-in for the keyboard: the host holds keys by name ("left", "right", "jump", "g") for
    /// the frames that follow; they count as pressed down in the first of them.
    /// </summary>
    public static class Input
    {
        static HashSet<string> held = new(), pressed = new();

        public static void Hold(params string[] keys)
        {
            held = new(keys);
            pressed = new(keys);
        }

        internal static void EndFrame() => pressed.Clear();

        public static float GetAxisRaw(string axisName) => axisName == "Horizontal" ? (held.Contains("right") ? 1f : 0f) - (held.Contains("left") ? 1f : 0f) : 0f;
        public static bool GetButton(string buttonName) => held.Contains(buttonName.ToLower());
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key.ToString().ToLower());
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    /// <summary>There is no audio device: Play writes the sound's name to the console.</summary>
    public class AudioSource : Component
    {
        public float pitch = 1f;

        public void Play() => Console.WriteLine("Sound: " + gameObject.name);
    }

    public class Sprite : Object { }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
        public Color color = new(1f, 1f, 1f, 1f);
    }

    public class HideInInspector : Attribute { }

    public class TextAreaAttribute : Attribute
    {
        public TextAreaAttribute(int minLines, int maxLines) { }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T0>
    {
        readonly List<Action<T0>> calls = new();

        public void AddListener(Action<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) => calls.ForEach(c => c(arg0));
    }
}

namespace UnityEngine.SceneManagement
{
    // Multiplayer.cs names this namespace and calls nothing in it.
    public static class SceneManager { }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text;
    }
}
