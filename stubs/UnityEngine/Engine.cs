// Plain stand-in for Unity's engine services that the scripts call: Time, Input, Debug (to a log
// file), PlayerPrefs (kept in a file), Application, Resources (from Assets/Resources/ under the
// working folder), Color, Mathf, Random and silent audio.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale = 1f;
        public static float deltaTime => Player.deltaTime;
    }

    public static class Input
    {
        // A typed key is down, and held, for the one frame that reads it.
        public static bool GetKeyDown(string key) => Player.keysDown.Contains(key);
        public static bool GetKey(string key) => Player.keysDown.Contains(key);
    }

    public static class Debug
    {
        static StreamWriter log;

        /// <summary>The log file; setting UNITY_LOG names it, else Player.log in the working folder.</summary>
        public static string path => Environment.GetEnvironmentVariable("UNITY_LOG") ?? "Player.log";

        public static void Log(object message)
        {
            log = log ?? new StreamWriter(path, true) { AutoFlush = true };
            log.WriteLine(message);
        }

        public static void LogException(Exception e) => Log("Exception: " + e);

        internal static void Close()
        {
            log?.Dispose();
            log = null;
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        /// <summary>The prefs file; setting UNITY_PREFS names it, else PlayerPrefs.json in the working folder.</summary>
        public static string path => Environment.GetEnvironmentVariable("UNITY_PREFS") ?? "PlayerPrefs.json";

        static Dictionary<string, string> Values =>
            values = values ?? (File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>());

        internal static void Reload() => values = null;

        public static void Save() => File.WriteAllText(path, JsonSerializer.Serialize(Values));

        static void Set(string key, string value)
        {
            Values[key] = value;
            // Each set writes the whole file at once in this stub, while Unity keeps changes in
            // memory until Save or quitting.
            Save();
        }

        static string Get(string key, char type) =>
            Values.TryGetValue(key, out var v) && v[0] == type ? v.Substring(2) : null;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key)
        {
            Values.Remove(key);
            Save();
        }
        public static void SetString(string key, string value) => Set(key, "s:" + value);
        public static void SetInt(string key, int value) => Set(key, "i:" + value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, "f:" + value.ToString(CultureInfo.InvariantCulture));
        public static string GetString(string key, string defaultValue = "") => Get(key, 's') ?? defaultValue;
        public static int GetInt(string key, int defaultValue = 0) =>
            Get(key, 'i') is string v ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) =>
            Get(key, 'f') is string v ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
    }

    public static class Application
    {
        // The system browser is a host program: the address it would be handed is printed.
        public static void OpenURL(string url) => Player.Print("OPEN URL: " + url);

        public static void Quit() => Player.Quit();
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public static class Resources
    {
        /// <summary>
        /// The type argument is ignored and any file matching the name comes back as a TextAsset. A
        /// missing folder throws here, where Unity returns null.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            var file = Directory.GetFiles(Path.Combine("Assets", "Resources", Path.GetDirectoryName(path) ?? ""),
                Path.GetFileName(path) + ".*").FirstOrDefault();
            return file == null ? null : new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public const float NegativeInfinity = float.NegativeInfinity;
        public static float Round(float f) => (float)Math.Round(f);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : random.Next(minInclusive, maxExclusive);
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Plays nothing in this stub, while Unity plays the clip once.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
    }
}
