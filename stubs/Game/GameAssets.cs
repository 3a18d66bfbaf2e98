// Stand-in for the game's scenes and Resources assets, which come from the game's data files: the main
// menu and "SampleScene" built as object trees of the stand-in classes, the prefabs that Resources.Load is
// asked for (Special/SettingsMenu, Special/GameSettingLanguage, Special/GameSettingInt,
// Special/GameSettingBool) and blank placeholder sprites for the art (BiomeIcon/N).
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class GameAssets
{
    static GameObject Node(string name, Transform parent, float w, float h, params Type[] types)
    {
        var go = new GameObject(name, Prepend(typeof(RectTransform), types));
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(w, h);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    static Type[] Prepend(Type t, Type[] rest) { var all = new Type[rest.Length + 1]; all[0] = t; rest.CopyTo(all, 1); return all; }

    static TextMeshProUGUI Label(Transform parent, string text)
    {
        var t = Node("Label", parent, 300, 40, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    static Button TextButton(Transform parent, string text, Action onClick)
    {
        var go = Node(text, parent, 300, 44, typeof(Image), typeof(Button));
        Label(go.transform, text);
        var b = go.GetComponent<Button>();
        if (onClick != null) b.onClick.AddListener(() => onClick());
        return b;
    }

    static Sprite Art(string name) => new Sprite { name = name };

    public static Object Load(string path)
    {
        if (path.StartsWith("BiomeIcon/")) return Art(path);
        switch (path)
        {
            case "Special/GameSettingLanguage":
            {
                var row = Node("GameSettingLanguage", null, 400, 44, typeof(Image), typeof(Button));
                Label(row.transform, "Language");
                return row;
            }
            case "Special/GameSettingInt":
            {
                var row = Node("GameSettingInt", null, 400, 44);
                Label(row.transform, "Value");
                var box = Node("Input", row.transform, 120, 36, typeof(Image), typeof(TMP_InputField));
                var input = box.GetComponent<TMP_InputField>();
                input.textComponent = Label(box.transform, "");
                input.placeholder = Label(box.transform, "");
                return row;
            }
            case "Special/GameSettingBool":
            {
                var row = Node("GameSettingBool", null, 400, 44);
                Label(row.transform, "Option");
                Node("Toggle", row.transform, 40, 40, typeof(Image), typeof(Toggle));
                return row;
            }
            case "Special/SettingsMenu":
            {
                var root = Node("SettingsMenu", null, 800, 500, typeof(Image), typeof(SettingsMenu));
                var menu = root.GetComponent<SettingsMenu>();
                var tabs = Node("Tabs", root.transform, 800, 44);
                menu.buttons.Add(TextButton(tabs.transform, "Game", null));
                menu.buttons.Add(TextButton(tabs.transform, "Controls", null));
                menu.content = Node("Content", root.transform, 760, 430).GetComponent<RectTransform>();
                TextButton(root.transform, "Reset", null).onClick.AddPersistentListener(menu, "ResetToDefault");
                TextButton(root.transform, "Close", null).onClick.AddPersistentListener(menu, "Close");
                return root;
            }
        }
        return null;
    }

    public static void BuildScene(string scene)
    {
        new GameObject("Console", typeof(ConsoleScript));
        new GameObject("GlobalDark", typeof(GlobalDark));
        if (scene == "SampleScene") BuildRun();
        else if (scene == "MainMenu") BuildMenu();
    }

    static void BuildMenu()
    {
        var canvas = Node("MainCanvas", null, 1920, 1080);
        var pre = new GameObject("PreRun").AddComponent<PreRunScript>();
        pre.mainCanvas = canvas;
        Label(canvas.transform, "THE GAME");
        pre.loadButton = TextButton(canvas.transform, "Continue", () => pre.LoadRun());
        pre.saveTimeText = pre.loadButton.GetComponentsInChildren<TextMeshProUGUI>(true)[0];
        pre.loadButtonImage = Node("BiomeIcon", pre.loadButton.transform, 40, 40, typeof(Image)).GetComponent<Image>();
        pre.loadButtonImage.sprite = Art("BiomeIcon/1");

        pre.runSettingsScreen = Node("RunSettings", canvas.transform, 600, 400);
        TextButton(canvas.transform, "New run", () => pre.runSettingsScreen.SetActive(true));
        TextButton(canvas.transform, "Sandbox", () => pre.StartSandbox());
        Label(pre.runSettingsScreen.transform, "Run settings");
        TextButton(pre.runSettingsScreen.transform, "Start run", () => pre.NewRun());
        TextButton(pre.runSettingsScreen.transform, "Back", () => pre.runSettingsScreen.SetActive(false));
        pre.runSettingsScreen.SetActive(false);

        pre.tutorialWarning = Node("TutorialWarning", canvas.transform, 600, 200);
        Label(pre.tutorialWarning.transform, "Finish the basic course before continuing a run.");
        TextButton(pre.tutorialWarning.transform, "OK", () => pre.tutorialWarning.SetActive(false));
        pre.tutorialWarning.SetActive(false);
        pre.creditsScreen = Node("Credits", canvas.transform, 600, 400);
        pre.creditsScreen.SetActive(false);
        pre.contentWarning = Node("ContentWarning", canvas.transform, 600, 400);
        pre.contentWarning.SetActive(false);
    }

    static void BuildRun()
    {
        new GameObject("Tutorial", typeof(TutorialHandler));
        new GameObject("World", typeof(FluidManager));
        var cam = new GameObject("Camera").AddComponent<PlayerCamera>();
        cam.body = new GameObject("Body", typeof(Rigidbody2D)).AddComponent<Body>();
        cam.body.rb = cam.body.GetComponent<Rigidbody2D>();
        new GameObject("Generator", typeof(WorldGeneration));

        var canvas = Node("GameCanvas", null, 1920, 1080);
        var pauseMenu = Node("PauseMenu", canvas.transform, 1920, 1080);
        var ring = Node("Ring", pauseMenu.transform, 1920, 1080);
        var pause = pauseMenu.AddComponent<PauseHandler>();
        pause.ring = ring;
        pause.center = Node("Center", ring.transform, 200, 160).GetComponent<RectTransform>();
        void RingButton(string tip, Action onClick)
        {
            var go = Node(tip, ring.transform, 64, 64, typeof(Image), typeof(Button), typeof(UITooltip));
            go.GetComponent<Image>().sprite = Art("ring");
            Node("Icon", go.transform, 48, 48, typeof(Image)).GetComponent<Image>().sprite = Art("icon " + tip);
            go.GetComponent<UITooltip>().tipName = tip;
            go.GetComponent<Button>().onClick.AddListener(() => onClick());
            pause.buttons.Add(go.GetComponent<RectTransform>());
        }
        RingButton("Resume", PauseHandler.TogglePause);
        RingButton("Settings", () => Utils.Create("Special/SettingsMenu", pauseMenu.transform));
        RingButton("Main menu", () => PlayerCamera.main.ToMainMenu());
    }
}
