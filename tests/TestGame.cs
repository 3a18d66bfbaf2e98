// Runs the plug-in the way the game loads it: one plug-in object for the whole test run (Harmony
// patches once per process), a fresh data folder, default settings and a freshly loaded scene per test.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using SaveManager;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestGame
{
    static Plugin _plugin;

    public static string Data => Application.persistentDataPath;

    /// <summary>Boots the given scene ("MainMenu" or "SampleScene") over an empty data folder.</summary>
    public static void Start(string scene, bool courseDone = true)
    {
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "sm-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Data);
        if (_plugin == null)
        {
            var go = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(go);
            _plugin = go.AddComponent<Plugin>();
        }
        foreach (var f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            if (f.GetValue(null) is ConfigEntryBase e) e.BoxedValue = e.DefaultValue;
        PlayerPrefs.SetInt("didbasiccourse", courseDone ? 1 : 0);
        SaveSystem.loadedRun = false;
        PauseHandler.paused = false;
        SteamManager.disableAchievements = false;
        TutorialHandler.nextCourse = null;
        Locale.currentLangName = "English";
        Application.systemLanguage = SystemLanguage.English;
        Lang.Invalidate();
        EngineLoop.Boot(scene);
        Frames(3);
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.Frame();
    }

    public static void Press(KeyCode key)
    {
        Input.Press(key);
        Frames(2);
    }

    /// <summary>Runs frames with the terminal captured and returns what was printed.</summary>
    public static string Capture(Action act)
    {
        var old = System.Console.Out;
        var sw = new StringWriter();
        System.Console.SetOut(sw);
        try { act(); Frames(2); }
        finally { System.Console.SetOut(old); }
        return sw.ToString();
    }

    /// <summary>Types a line into the game's console and returns what was printed.</summary>
    public static string Console(string line) => Capture(() => ConsoleScript.instance.RunCommand(line));

    /// <summary>The generated terrain of the running world.</summary>
    public static int[,] Terrain() =>
        (int[,])typeof(WorldGeneration).GetField("worldBlocks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(WorldGeneration.world);

    /// <summary>Lets the given unscaled seconds pass.</summary>
    public static void Wait(float seconds) => Frames((int)Math.Ceiling(seconds / EngineLoop.FrameSeconds));

    /// <summary>The game's save bytes as JSON, and back.</summary>
    public static Newtonsoft.Json.Linq.JObject Json(byte[] save) => Newtonsoft.Json.Linq.JObject.Parse(SaveSystem.Unzip(save));

    public static byte[] Zip(Newtonsoft.Json.Linq.JObject json)
    {
        var ms = new MemoryStream();
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress))
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(json.ToString());
            gz.Write(bytes, 0, bytes.Length);
        }
        return ms.ToArray();
    }

    /// <summary>Slot folders under the slot root, by name.</summary>
    public static string[] Slots() =>
        Directory.Exists(Paths.SlotRoot) ? Directory.GetDirectories(Paths.SlotRoot).Select(Path.GetFileName).Where(n => n[0] != '_').ToArray() : new string[0];

    static GameObject[] Live() =>
        EngineLoop.RootObjects.SelectMany(r => r.GetComponentsInChildren<Transform>(true)).Select(t => t.gameObject)
            .Where(g => g.activeInHierarchy).ToArray();

    /// <summary>Every visible text, in tree order.</summary>
    public static string[] Texts() =>
        Live().Select(g => g.GetComponent<TextMeshProUGUI>()).Where(t => t != null).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)).ToArray();

    static string TextOf(GameObject g) =>
        string.Join(" ", g.GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)));

    /// <summary>A clickable's label: its own texts, else its tooltip, else the texts of the row it stands in.</summary>
    static string Label(GameObject g)
    {
        string own = TextOf(g);
        return own.Length > 0 ? own : g.GetComponent<UITooltip>()?.tipName ?? TextOf(g.transform.parent.gameObject);
    }

    /// <summary>The visible object of the given name, or null.</summary>
    public static GameObject Find(string name) => Live().FirstOrDefault(g => g.name == name);

    /// <summary>Clicks as a player does the visible button, row or toggle showing the text (an icon its tooltip, a
    /// toggle its row's label), the shortest text first and, of equal ones, the one drawn on top.</summary>
    public static void Click(string text)
    {
        var target = Live().Where(g => g.GetComponent<IPointerClickHandler>() is MonoBehaviour m && m.enabled)
            .Select((g, drawn) => (g, drawn, label: Label(g)))
            .Where(x => x.label.Contains(text)).OrderBy(x => x.label.Length).ThenByDescending(x => x.drawn).First().g;
        var e = new PointerEventData();
        foreach (var h in target.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m.gameObject == target))
        {
            (h as IPointerDownHandler)?.OnPointerDown(e);
            (h as IPointerClickHandler)?.OnPointerClick(e);
        }
        Frames(2);
    }

    /// <summary>Types into the visible input of the row labelled with the given text and ends the edit.</summary>
    public static void Type(string label, string text)
    {
        var input = Live().Select(g => g.GetComponent<TMP_InputField>())
            .First(i => i != null && TextOf(i.transform.parent.gameObject).Contains(label));
        input.text = text;
        input.onEndEdit.Invoke(input.text);
        Frames(2);
    }
}
