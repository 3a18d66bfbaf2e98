// Host example: does the part of the game and of BepInEx for the plug-in and no more. It points the
// game's data folder at the given folder, creates the plug-in's object (Awake binds the config and applies
// the Harmony patches), loads the main menu and runs frames, while a person (or a piped file) drives it
// with the lines listed in Usage.
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class Program
{
    const string Usage = "commands: key <F5|F8|F9|Escape|...> | click <text> | type <text> | console <line> | frames <n> | wait <seconds> | pref <key> <int> | gamelang <name> | syslang <language> | show | quit";
    static TMP_InputField _focused;

    static int Main(string[] args)
    {
        if (args.Length != 1) { Console.WriteLine("usage: Host <data folder>"); return 2; }
        Application.persistentDataPath = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(Application.persistentDataPath);
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<SaveManager.Plugin>();
        EngineLoop.Boot("MainMenu");
        Frames(20);
        Show();
        Console.WriteLine(Usage);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            int cut = line.IndexOf(' ');
            string cmd = cut < 0 ? line : line.Substring(0, cut), arg = cut < 0 ? "" : line.Substring(cut + 1).Trim();
            switch (cmd)
            {
                case "quit": return 0;
                case "show": Show(); break;
                case "key" when Enum.TryParse(arg, true, out KeyCode key): Input.Press(key); Frames(2); break;
                case "click": Click(arg); Frames(2); break;
                case "type": Type(arg); Frames(2); break;
                case "console" when ConsoleScript.instance != null: ConsoleScript.instance.RunCommand(arg); Frames(2); break;
                case "frames" when int.TryParse(arg, out int n): Frames(n); break;
                case "wait" when float.TryParse(arg, out float s): Frames((int)Math.Ceiling(s / EngineLoop.FrameSeconds)); break;
                case "gamelang": Locale.currentLangName = arg; Frames(2); break;
                case "syslang" when Enum.TryParse(arg, true, out SystemLanguage sys): Application.systemLanguage = sys; Frames(2); break;
                case "pref" when arg.Split(' ') is [var k, var v] && int.TryParse(v, out int iv): PlayerPrefs.SetInt(k, iv); break;
                default: Console.WriteLine(Usage); break;
            }
        }
        return 0;
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.Frame();
    }

    static GameObject[] Visible() =>
        EngineLoop.RootObjects.SelectMany(r => r.GetComponentsInChildren<Transform>(true)).Select(t => t.gameObject)
            .Where(g => g.activeInHierarchy).ToArray();

    static string TextOf(GameObject g) =>
        string.Join(" ", g.GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)));

    /// <summary>A clickable's label: its own texts, else its tooltip, else the texts of the row it stands in, else its name.</summary>
    static string Label(GameObject g)
    {
        string own = TextOf(g);
        if (own.Length > 0) return own;
        var tip = g.GetComponent<UITooltip>();
        if (tip != null && !string.IsNullOrEmpty(tip.tipName)) return tip.tipName;
        string row = g.transform.parent == null ? "" : TextOf(g.transform.parent.gameObject);
        return row.Length > 0 ? row : g.name;
    }

    static bool Clickable(GameObject g) =>
        g.GetComponent<IPointerClickHandler>() is MonoBehaviour m && m.enabled || g.GetComponent<TMP_InputField>() != null;

    /// <summary>Clicks the visible button, toggle, row or input whose label is the text, else holds it, the shortest
    /// label first, and of equal ones the one drawn last (on top).</summary>
    static void Click(string text)
    {
        var target = Visible().Where(Clickable).Select((g, drawn) => (g, drawn, label: Label(g)))
            .Where(x => x.label.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(x => !x.label.Trim().Equals(text, StringComparison.OrdinalIgnoreCase)).ThenBy(x => x.label.Length)
            .ThenByDescending(x => x.drawn).Select(x => x.g).FirstOrDefault();
        if (target == null) { Console.WriteLine("nothing visible to click holds \"" + text + "\""); return; }
        var input = target.GetComponent<TMP_InputField>();
        if (input != null) { _focused = input; Console.WriteLine("focused input"); return; }
        var e = new PointerEventData();
        foreach (var h in target.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m.gameObject == target))
        {
            (h as IPointerDownHandler)?.OnPointerDown(e);
            (h as IPointerClickHandler)?.OnPointerClick(e);
        }
    }

    /// <summary>Types into the focused input (else the first visible one) and ends the edit.</summary>
    static void Type(string text)
    {
        var input = _focused != null && _focused.gameObject.activeInHierarchy ? _focused
            : Visible().Select(g => g.GetComponent<TMP_InputField>()).FirstOrDefault(i => i != null);
        if (input == null) { Console.WriteLine("no input to type into"); return; }
        input.text = text;
        input.onEndEdit.Invoke(input.text);
    }

    /// <summary>Prints the scene and each visible text and control, indented by depth.</summary>
    static void Show()
    {
        Console.WriteLine("--- scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + (PauseHandler.paused ? " (paused)" : ""));
        foreach (var g in Visible())
        {
            var t = g.GetComponent<TextMeshProUGUI>();
            var input = g.GetComponent<TMP_InputField>();
            var toggle = g.GetComponent<Toggle>();
            var sel = g.GetComponent<Selectable>();
            var tip = g.GetComponent<UITooltip>();
            string mark = input != null ? "[input: " + input.text + "]" : toggle != null ? (toggle.isOn ? "[x]" : "[ ]")
                : Clickable(g) ? (sel != null && !sel.interactable ? "(button, greyed)" : "(button)")
                  + (TextOf(g).Length == 0 ? " " + Label(g) + (tip != null && !string.IsNullOrEmpty(tip.tipDesc) ? " - " + tip.tipDesc : "") : "") : null;
            string text = input == null && t != null && !string.IsNullOrEmpty(t.text) ? t.text : null;
            if (mark == null && text == null) continue;
            int depth = 0;
            for (var p = g.transform.parent; p != null; p = p.parent) depth++;
            Console.WriteLine(new string(' ', 2 * depth) + string.Join(" ", new[] { mark, text }.Where(s => s != null)));
        }
    }
}
