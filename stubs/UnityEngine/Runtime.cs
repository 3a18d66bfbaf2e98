// Stand-in for UnityEngine's runtime services: Time, Input (keys fed by the host), Random (a seeded
// xorshift generator with a copyable state), Application, PlayerPrefs (in memory), Debug (prints),
// Resources (the game's prefabs and art from GameAssets), Sprite/Texture2D (blank), CanvasGroup,
// Rigidbody2D/Collision2D and UnityEngine.SceneManagement.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale = 1f;
        public static float unscaledDeltaTime, deltaTime, unscaledTime;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        /// <summary>Marks the key as pressed during the next frame.</summary>
        public static void Press(KeyCode key) => Down.Add(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        internal static void EndFrame() => Down.Clear();
    }

    public static class Random
    {
        [Serializable]
        public struct State { internal uint s0, s1, s2, s3; }

        static State _s = Seeded(Environment.TickCount);
        public static State state { get => _s; set => _s = value; }

        static State Seeded(int seed)
        {
            // Each word comes from a step of a 32-bit linear congruential sequence started at the seed.
            uint x = (uint)seed;
            uint Next() { x = x * 1812433253u + 1u; return x ^ (x >> 15); }
            var st = new State { s0 = Next(), s1 = Next(), s2 = Next(), s3 = Next() };
            if ((st.s0 | st.s1 | st.s2 | st.s3) == 0) st.s0 = 1;
            return st;
        }

        public static void InitState(int seed) => _s = Seeded(seed);

        static uint NextUInt()
        {
            uint t = _s.s0 ^ (_s.s0 << 11);
            _s.s0 = _s.s1; _s.s1 = _s.s2; _s.s2 = _s.s3;
            _s.s3 = _s.s3 ^ (_s.s3 >> 19) ^ t ^ (t >> 8);
            return _s.s3;
        }

        public static float value => (NextUInt() & 0xFFFFFF) / 16777215f;
        /// <summary>An int from min (inclusive) to max (exclusive).</summary>
        public static int Range(int min, int max) => max <= min ? min : min + (int)(NextUInt() % (uint)(max - min));
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public static class Application
    {
        /// <summary>
        /// In this stub this is a game-data folder under the system temp directory, unlike Unity,
        /// where the platform picks a fixed per-application folder.
        /// </summary>
        public static string persistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "game-data");
        /// <summary>
        /// In this stub this is a settable field that starts at English, unlike Unity, where it is
        /// a read-only property reporting the operating system's language.
        /// </summary>
        public static SystemLanguage systemLanguage = SystemLanguage.English;
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values in this stub live only in memory for the process, unlike Unity, which keeps
        /// PlayerPrefs on disk between sessions.
        /// </summary>
        static readonly Dictionary<string, int> Ints = new Dictionary<string, int>();
        public static int GetInt(string key) => Ints.TryGetValue(key, out var v) ? v : 0;
        public static void SetInt(string key, int value) => Ints[key] = value;
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error] " + m);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Cache = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object
        {
            if (!Cache.TryGetValue(path, out var o)) Cache[path] = o = EngineLoop.LoadAsset(path);
            return o as T;
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Point }

    public class Texture2D : Object
    {
        public readonly int width, height;
        Color32[] _pixels;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public void SetPixels32(Color32[] pixels) => _pixels = pixels;
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect, pivot and pixels-per-unit are ignored in this stub, unlike Unity, which builds
        /// the sprite from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public sealed class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true, interactable = true;
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
    }

    public class Collision2D { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static string active = "";
        public static Scene GetActiveScene() => new Scene { name = active };
        /// <summary>Unity loads the scene at the end of the frame; the host loop carries it out.</summary>
        public static void LoadScene(string sceneName) => EngineLoop.PendingScene = sceneName;
    }
}
