// Stand-in for the game's main menu and UI classes: PreRunScript (the title screen: continue, new run,
// sandbox, tutorial gate), SettingsMenu (the settings window prefab), GlobalDark (screen fade),
// TutorialHandler/TutorialCourse, Locale, SteamManager, Utils, ScrollableText and UITooltip.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;
    public static int characterSelected;
    public GameObject mainCanvas, tutorialWarning, runSettingsScreen, creditsScreen, contentWarning;
    public Button loadButton;
    public Image loadButtonImage;
    public TextMeshProUGUI saveTimeText;
    int savedCharacter;
    bool startedLoading;

    void Awake() { instance = this; }

    /// <summary>The continue button shows the root save.sv, if there is one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        string path = Path.Combine(Application.persistentDataPath, "save.sv");
        loadButton.interactable = false;
        saveTimeText.text = "Continue (no saved run)";
        if (!File.Exists(path)) return;
        var save = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(path)));
        savedCharacter = (int)save["character"];
        var t = System.TimeSpan.FromSeconds((double)save["runTime"]);
        saveTimeText.text = "Continue (" + t.ToString(@"hh\:mm\:ss") + ")";
        loadButton.interactable = (float)save["body"]["brainHealth"] > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }

    /// <summary>Continues the saved run; refused with the tutorial warning until the basic course is done.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadRun()
    {
        if (startedLoading) return;
        if (PlayerPrefs.GetInt("didbasiccourse") == 0) { tutorialWarning.SetActive(true); return; }
        characterSelected = savedCharacter;
        startedLoading = true;
        SaveSystem.loadedRun = true;
        runSettingsScreen.SetActive(false);
        GlobalDark.main.Darken();
        SceneManager.LoadScene("SampleScene");
    }

    public void NewRun() => StartRun(null);
    public void StartSandbox() => StartRun(new TutorialCourse("tutorial_sandbox"));

    void StartRun(TutorialCourse course)
    {
        if (startedLoading) return;
        startedLoading = true;
        characterSelected = 1;
        SaveSystem.loadedRun = false;
        TutorialHandler.nextCourse = course;
        SceneManager.LoadScene("SampleScene");
    }

    public static void OpenInFileBrowser(string path) => Debug.Log("[game] open folder: " + path);
}

public class SettingsMenu : MonoBehaviour
{
    public static SettingsMenu instance;
    public RectTransform content;
    public List<Button> buttons = new List<Button>();
    List<GameObject> spawnedSettings = new List<GameObject>();

    void Awake() { instance = this; }

    void Start()
    {
        var row = Utils.Create("Special/GameSettingLanguage", content);
        row.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = "Language: " + Locale.currentLangName;
        spawnedSettings.Add(row);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        if (instance == this) instance = null;
        Destroy(gameObject);
    }

    public void ResetToDefault() => Debug.Log("[game] settings reset to default");
}

public class GlobalDark : MonoBehaviour
{
    public static GlobalDark main;
    float _left;

    void Awake() { main = this; }
    void Update() { if (_left > 0f) _left -= Time.unscaledDeltaTime; }
    public void Darken() => _left = 0.5f;
    public bool IsDarkening() => _left > 0f;
}

public class TutorialCourse
{
    readonly string _localeName;
    public TutorialCourse(string localeName) { _localeName = localeName; }
    public string LocaleName() => _localeName;
}

public class TutorialHandler : MonoBehaviour
{
    public static TutorialHandler main;
    /// <summary>The course the menu chose for the next run; null for a normal run.</summary>
    public static TutorialCourse nextCourse;
    public TutorialCourse activeCourse;

    void Awake() { main = this; activeCourse = nextCourse; }
}

public static class Locale
{
    public static string currentLangName = "English";
}

public static class SteamManager
{
    public static bool disableAchievements;
}

public static class Utils
{
    public static GameObject Create(string prefab, Transform parent) => Object.Instantiate(Resources.Load<GameObject>(prefab), parent);
}

public static class ScrollableText
{
    public static bool textExists;
}

public class UITooltip : MonoBehaviour
{
    public bool skipLocale;
    public string tipName, tipDesc;
}
