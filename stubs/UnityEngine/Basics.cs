// Stand-in for the Unity engine (not Unity's code): values, settings, input, time, sound and the console,
// only as far as the chat scripts, example/ and tests/ call them.
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => LogError(exception.GetType().Name + ": " + exception.Message);
    }

    public static class Application
    {
        // A browser is not rebuilt: the address is printed.
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
        public static void Quit() => PlayerLoop.quit = true;
    }

    // Kept in PlayerPrefs.txt in the working directory, one key=value a line.
    public static class PlayerPrefs
    {
        const string path = "PlayerPrefs.txt";
        static Dictionary<string, string> prefs;

        static Dictionary<string, string> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new();
                if (File.Exists(path))
                    foreach (var line in File.ReadLines(path).Where(line => line.Contains('=')))
                        prefs[line[..line.IndexOf('=')]] = line[(line.IndexOf('=') + 1)..];
                return prefs;
            }
        }

        public static string GetString(string key, string defaultValue = "") => Prefs.GetValueOrDefault(key, defaultValue);

        public static void SetString(string key, string value)
        {
            Prefs[key] = value;
            File.WriteAllLines(path, Prefs.Select(pref => pref.Key + "=" + pref.Value));
        }
    }

    public enum KeyCode { Escape = 27 }

    public static class Input
    {
        // Set by the host for one frame.
        public static readonly HashSet<KeyCode> keysDown = new();
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class Time
    {
        internal static float time;
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        static readonly System.Random random = new();
        /// <summary>
        /// NextDouble stays below 1, so maxInclusive is never returned, unlike Unity's float Range,
        /// which can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Mathf
    {
        /// <summary>
        /// Empty input throws here, as LINQ's Max does; Unity returns 0.
        /// </summary>
        public static float Max(params float[] values) => values.Max();
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles { get; private set; }

        /// <summary>
        /// Only normalized angles are kept, not a rotation, unlike Unity's four-component
        /// quaternion.
        /// </summary>
        public static Quaternion Euler(Vector3 euler) => new() { eulerAngles = new(Degrees(euler.x), Degrees(euler.y), Degrees(euler.z)) };

        static float Degrees(float angle) => (angle % 360 + 360) % 360;
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color black => new(0, 0, 0, 1);
        public static Color gray => new(0.5f, 0.5f, 0.5f, 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        // No sound device: the clip's name is printed.
        public void Play() => Console.WriteLine("Play: " + clip.name);
    }
}
