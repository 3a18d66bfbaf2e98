// Screen jobs run through the plug-in as the game joins it: the save window from each entry, its slot
// actions, the options page, the main-menu and pause-menu buttons, and the UI languages.
using System.IO;
using System.Linq;
using SaveManager;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test opens the save window or a menu, clicks through it by the texts on screen, and checks
/// the shown texts, the slot folders or the written config.
/// </summary>
public class ScreenTests
{
    /// <summary>
    /// The config file is read again on each use, so every check sees what the last click wrote.
    /// </summary>
    static string Cfg => File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);

    /// <summary>
    /// Three frames pass after F8 so the window is built before its texts are read.
    /// </summary>
    static void OpenWindow()
    {
        TestGame.Press(KeyCode.F8);
        TestGame.Frames(3);
    }

    [Theory]
    [InlineData("MainMenu", "F8")]
    [InlineData("MainMenu", "floppy")]
    [InlineData("SampleScene", "F8")]
    [InlineData("SampleScene", "csslots")]
    [InlineData("SampleScene", "pause")]
    public void SaveWindowOpensFromEachEntryAndAgainAfterClosing(string scene, string entry)
    {
        TestGame.Start(scene);
        TestGame.Wait(2);
        // csslots and F8 open the window directly, floppy clicks Save on the main menu, and pause
        // presses Escape first so that Save on the pause menu is clicked.
        if (entry == "csslots") TestGame.Console("csslots");
        else if (entry == "F8") TestGame.Press(KeyCode.F8);
        else
        {
            if (entry == "pause") TestGame.Press(KeyCode.Escape);
            TestGame.Click("Save");
        }
        TestGame.Frames(3);
        // The save window is a SettingsMenu instance, told apart by its name.
        var window = SettingsMenu.instance;
        Assert.Equal(SaveWindow.WindowName, window.name);
        var texts = TestGame.Texts();
        Assert.Contains("+ New save", texts);
        Assert.DoesNotContain("Controls", texts);   // the settings window's own tabs and reset button are hidden
        Assert.DoesNotContain("Reset", texts);

        TestGame.Click("Close");
        // Closing clears the instance, and reopening builds a new window rather than showing the
        // old one again.
        Assert.Null(SettingsMenu.instance);
        Assert.DoesNotContain("+ New save", TestGame.Texts());
        OpenWindow();
        Assert.NotSame(window, SettingsMenu.instance);
        Assert.Contains("+ New save", TestGame.Texts());
    }

    [Fact]
    public void WindowListsSlotsNewestFirstPerModeAndAddsNewOnes()
    {
        TestGame.Start("SampleScene");
        TestGame.Wait(2);
        OpenWindow();
        // Open folder makes the game open the slot root and creates the folder if it is missing.
        string log = TestGame.Capture(() => TestGame.Click("Open folder"));
        Assert.Contains("[game] open folder: " + Paths.SlotRoot, log);
        Assert.True(Directory.Exists(Paths.SlotRoot));

        TestGame.Console("cssave old");
        TestGame.Console("cssave sand");
        var meta = SlotStore.ReadMeta("old");
        // Moving old's creation time back makes the slot made below the newest.
        meta.createdAt = "2020-01-01T00:00:00";
        SlotStore.WriteMeta("old", meta);
        meta = SlotStore.ReadMeta("sand");
        meta.sandbox = true;
        SlotStore.WriteMeta("sand", meta);
        TestGame.Click("+ New save");
        string made = TestGame.Slots().Single(n => n != "old" && n != "sand");
        // Rows are found by the text " Layer " in their labels. Only the two normal slots show,
        // the one just made first and old second, because sand now counts as a sandbox slot.
        var rows = TestGame.Texts().Where(t => t.Contains(" Layer ")).ToArray();
        Assert.Equal(2, rows.Length);
        Assert.Contains(made, rows[0]);
        Assert.Contains("old", rows[1]);

        // The sandbox tab lists only sand, and its label carries the count 1.
        TestGame.Click("○ Sandbox");
        rows = TestGame.Texts().Where(t => t.Contains(" Layer ")).ToArray();
        Assert.Contains("sand", Assert.Single(rows));
        Assert.Contains("● Sandbox  (1)", TestGame.Texts());
    }

    [Fact]
    public void SelectedSlotRestoresItsBackupAndIsDeletedOnTheSecondClick()
    {
        TestGame.Start("SampleScene");
        TestGame.Wait(2);
        TestGame.Console("cssave a");
        var first = File.ReadAllBytes(SaveProbe.SlotSavePath("a"));
        WorldGeneration.world.biomeDepth = 3;
        // The second save to a with depth 3 overwrites the first, so a backup holding the first
        // bytes exists.
        TestGame.Console("cssave a");
        OpenWindow();
        TestGame.Click("a Layer");
        // The selected row is marked with ▶.
        Assert.Contains("▶ a", string.Join("|", TestGame.Texts()));
        // The left rows now pass one page: the settings button stays below the last of them.
        var rows = Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Where(t => t.text == "Settings" || t.text == "Delete this slot")
            .Select(t => (RectTransform)t.transform.parent).OrderBy(r => r.anchoredPosition.y).ToArray();
        Assert.Equal(2, rows.Length);
        // After sorting by y, the gap between the two rows must be at least the height of the
        // lower row, or they overlap.
        Assert.True(rows[1].anchoredPosition.y - rows[0].anchoredPosition.y >= rows[0].sizeDelta.y, "settings button overlaps the slot actions");

        Assert.Contains("Rolled back: a", TestGame.Capture(() => TestGame.Click("Restore previous")));
        Assert.Equal(first, File.ReadAllBytes(SaveProbe.SlotSavePath("a")));

        // The first click only arms the delete, so the slot stays until the confirm click.
        TestGame.Click("Delete this slot");
        Assert.Contains("a", TestGame.Slots());
        TestGame.Click("Confirm delete?");
        Assert.DoesNotContain("a", TestGame.Slots());
        Assert.DoesNotContain("Delete this slot", TestGame.Texts());
    }

    [Theory]
    [InlineData("Load this slot")]
    [InlineData("Load latest")]
    public void WindowLoadsTheSlotIntoTheRun(string button)
    {
        TestGame.Start("SampleScene");
        TestGame.Wait(2);
        WorldGeneration.world.biomeDepth = 4;
        TestGame.Console("cssave a");
        // The slot holds depth 4 while the run moves to 2, so reading 4 after the load shows that
        // the slot came back. With only one slot, Load latest picks the same one.
        WorldGeneration.world.biomeDepth = 2;
        OpenWindow();
        TestGame.Click("a Layer");
        Assert.Contains("Loading: a", TestGame.Capture(() => TestGame.Click(button)));
        TestGame.Wait(5);
        Assert.Equal("SampleScene", SceneManager.GetActiveScene().name);
        Assert.Equal(4, WorldGeneration.world.biomeDepth);
    }

    [Fact]
    public void RenameTakesAValidNameAndRefusesAnInvalidOrEmptyOne()
    {
        TestGame.Start("SampleScene");
        TestGame.Wait(2);
        TestGame.Console("cssave a");
        OpenWindow();
        TestGame.Click("a Layer");
        foreach (var bad in new[] { "bad/name", "" })
        {
            // Each refused name leaves the slot list as it was.
            Assert.Contains("Rename failed", TestGame.Capture(() => TestGame.Type("New name", bad)));
            Assert.Equal(new[] { "a" }, TestGame.Slots());
        }
        Assert.Contains("Renamed: beta", TestGame.Capture(() => TestGame.Type("New name", "beta")));
        Assert.Equal(new[] { "beta" }, TestGame.Slots());
        Assert.Contains("Selected: beta", TestGame.Texts());
    }

    [Fact]
    public void BatchModeSelectsInvertsAndDeletesOnTheSecondClick()
    {
        TestGame.Start("SampleScene");
        TestGame.Wait(2);
        foreach (var n in new[] { "a", "b", "c" }) TestGame.Console("cssave " + n);
        OpenWindow();
        TestGame.Click("Batch mode");
        TestGame.Click("Select all");
        Assert.Contains("Delete selected (3)", TestGame.Texts());
        // After Select all ticks three rows, unticking a leaves b and c. Inverting then ticks only
        // a, so the count reads 1.
        TestGame.Click("☑ a Layer");   // unticks a
        TestGame.Click("Invert selection");
        Assert.Contains("Delete selected (1)", TestGame.Texts());
        TestGame.Click("Delete selected");
        Assert.Equal(3, TestGame.Slots().Length);
        // The first delete click only armed the action; the confirm click removes a and leaves b
        // and c.
        Assert.Contains("Deleted 1 slot(s)", TestGame.Capture(() => TestGame.Click("Confirm delete selected")));
        Assert.Equal(new[] { "b", "c" }, TestGame.Slots().OrderBy(n => n));
    }

    [Fact]
    public void OptionRowsChangeTheirSettingsWriteTheConfigAndFold()
    {
        TestGame.Start("MainMenu");
        OpenWindow();
        TestGame.Click("Settings");
        TestGame.Click("In-game load");
        // Clicking the row flips the setting, and the config file holds False at once.
        Assert.Contains("ExperimentalInGameLoad = False", Cfg);
        TestGame.Type("Auto save interval", "500");
        // 500 minutes is written and shown as 120.
        Assert.Contains("Minutes = 120", Cfg);
        Assert.Contains("120", TestGame.Texts());
        // Clicking the terrain generation mode row moves that setting to 2 in the config.
        TestGame.Click("地形生成模式");
        Assert.Contains("TerrainGenerationMode = 2", Cfg);

        // The ▾ header folds the section and hides its rows, and the ▸ header unfolds it.
        TestGame.Click("▾ Behaviour");
        Assert.DoesNotContain("In-game load", TestGame.Texts());
        TestGame.Click("▸ Behaviour");
        Assert.Contains("In-game load", TestGame.Texts());
    }

    [Fact]
    public void LanguagePickerFiltersAndSwitchingRedrawsThePage()
    {
        TestGame.Start("MainMenu");
        OpenWindow();
        TestGame.Click("Settings");
        TestGame.Click("Language");
        TestGame.Type("Search", "zzz");
        // A search with no match shows a placeholder line instead of an empty list.
        Assert.Contains("(no language matches)", TestGame.Texts());
        TestGame.Type("Search", "deu");
        var texts = TestGame.Texts();
        Assert.Contains("○ Deutsch", texts);
        Assert.DoesNotContain("○ Français", texts);

        TestGame.Click("○ Deutsch");
        // Picking Deutsch writes the code de and redraws the page in German, including the back
        // link and the language line.
        Assert.Contains("Language = de", Cfg);
        texts = TestGame.Texts();
        Assert.Contains("← Zurück zur Liste", texts);
        Assert.Contains(texts, t => t.StartsWith("Sprache：Deutsch"));
    }

    [Fact]
    public void MenuButtonShowsAfterTheIntroMovesBesideTheRunPanelAndHidesUnderAWindow()
    {
        TestGame.Start("MainMenu");
        var icon = TestGame.Find("SM.MenuSaveButton");
        // The icon stays hidden until the intro has passed, then sits at the top-right anchor.
        Assert.False(icon.GetComponent<Image>().enabled);
        TestGame.Wait(1);
        Assert.True(icon.GetComponent<Image>().enabled);
        Assert.Equal(new Vector2(1f, 1f), icon.GetComponent<RectTransform>().anchorMin);

        TestGame.Click("New run");
        Assert.True(icon.GetComponent<Image>().enabled);
        // Opening the run panel moves the icon to a centre anchor beside the panel.
        Assert.Equal(new Vector2(0.5f, 0.5f), icon.GetComponent<RectTransform>().anchorMin);
        TestGame.Click("Back");
        OpenWindow();
        // The icon is hidden again while the save window is open.
        Assert.False(icon.GetComponent<Image>().enabled);
    }

    [Fact]
    public void PauseRingSaveAndQuitSavesThenGoesToTheMainMenu()
    {
        TestGame.Start("SampleScene");
        TestGame.Wait(2);
        TestGame.Press(KeyCode.Escape);
        Assert.NotNull(TestGame.Find("SM.SaveButton"));
        // Save & quit writes one slot and then returns to the main menu.
        TestGame.Click("Save & quit");
        TestGame.Wait(3);
        Assert.Single(TestGame.Slots());
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void TurningTheQuitSettingOffRemovesTheQuitButtonOnTheNextFrame()
    {
        TestGame.Start("SampleScene");
        TestGame.Wait(2);
        TestGame.Press(KeyCode.Escape);
        Assert.NotNull(TestGame.Find("SM.QuitButton"));
        Plugin.CfgEscQuit.Value = false;
        TestGame.Frames(1);
        // One frame after the quit setting turns off, the quit button is gone and the save button
        // remains.
        Assert.Null(TestGame.Find("SM.QuitButton"));
        Assert.NotNull(TestGame.Find("SM.SaveButton"));
    }

    [Theory]
    [InlineData("auto", "日本語", SystemLanguage.English, "セーブ")]      // the game's language name first
    [InlineData("auto", "Klingon", SystemLanguage.German, "Speichern")] // then the system language
    [InlineData("auto", "", SystemLanguage.Unknown, "Save")]            // else English
    [InlineData(" ZH-Hant ", "日本語", SystemLanguage.German, "存檔")]     // a fixed code wins
    [InlineData("zh", "English", SystemLanguage.English, "存档")]
    public void InterfaceLanguageFollowsTheSettingThenTheGameThenTheSystem(string mode, string game, SystemLanguage system, string save)
    {
        TestGame.Start("MainMenu");
        Application.systemLanguage = system;
        Locale.currentLangName = game;
        Plugin.CfgLang.Value = mode;
        // Two frames let the tooltip follow the new inputs. The " ZH-Hant " case shows that a
        // fixed code wins over the game and system languages even with surrounding spaces and
        // mixed case.
        TestGame.Frames(2);
        Assert.Equal(save, TestGame.Find("SM.MenuSaveButton").GetComponent<UITooltip>().tipName);
    }
}
