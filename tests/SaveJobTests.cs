// Save and slot jobs run through the plug-in as the game joins it: hotkeys, console commands, auto-save,
// backups, cheat and sandbox marks, the slot root setting.
using System.IO;
using System.Linq;
using SaveManager;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test creates, renames, exports, backs up or deletes slot folders under Paths.SlotRoot
/// through the plug-in's keys and console commands.
/// </summary>
public class SaveJobTests
{
    static string SlotFile(string slot, string file) => Path.Combine(Paths.SlotRoot, slot, file);

    [Fact]
    public void QuickSaveKeyInRunWritesANewSlotNamedAfterTheBiome()
    {
        TestGame.Start("SampleScene");
        WorldGeneration.world.biomeDepth = 3;
        // F5 in a run makes exactly one slot whose name ends in _D3, taken from biome depth 3, and
        // holding both save.sv and state.json.
        TestGame.Press(KeyCode.F5);
        var slot = Assert.Single(TestGame.Slots());
        Assert.EndsWith("_D3", slot);
        Assert.True(File.Exists(SlotFile(slot, "save.sv")));
        Assert.True(File.Exists(SlotFile(slot, "state.json")));
        var meta = SlotStore.ReadMeta(slot);
        Assert.Equal(3, meta.biome);
        Assert.False(meta.sandbox);
        // A second save in the same minute gets the next free name.
        TestGame.Press(KeyCode.F5);
        Assert.Contains(slot + "_2", TestGame.Slots());
    }

    [Fact]
    public void SavingOutsideARunIsRefused()
    {
        TestGame.Start("MainMenu");
        // The refusal also leaves no slot folder behind.
        Assert.Contains("Not in a run, cannot save", TestGame.Console("cssave"));
        Assert.Empty(TestGame.Slots());
    }

    [Fact]
    public void AutoSaveAfterTheIntervalAndTheTimerRestartsOutsideTheRun()
    {
        TestGame.Start("SampleScene");
        Plugin.CfgAutoSave.Value = true;
        Plugin.CfgAutoSaveMinutes.Value = 0; // taken as one minute
        TestGame.Wait(50);
        // Leaving for the menu restarts the timer, so the first 50 waited do not count. Only 50
        // plus 11 in the new run cross the one-minute interval, and then exactly one slot is
        // written.
        EngineLoop.Boot("MainMenu");
        TestGame.Frames(3);
        EngineLoop.Boot("SampleScene");
        TestGame.Wait(50);
        Assert.Empty(TestGame.Slots());
        Assert.Contains("Auto-saved: ", TestGame.Capture(() => TestGame.Wait(11)));
        Assert.Single(TestGame.Slots());
    }

    [Fact]
    public void ConsoleCommandsWorkOnTheSlotFolders()
    {
        TestGame.Start("SampleScene");
        Assert.Contains("Saved: first", TestGame.Console("cssave first"));
        // A name that climbs out of the slot root is refused with the reason.
        Assert.Contains("Save failed: Invalid name", TestGame.Console("cssave ../up"));
        Assert.Contains("first", TestGame.Console("cslots"));

        // csrename with a single argument only prints its usage.
        Assert.Contains("usage: csrename <old> <new>", TestGame.Console("csrename first"));
        TestGame.Console("csrename first second");
        Assert.Equal(new[] { "second" }, TestGame.Slots());

        // The game's save is removed first, so its return with the slot's exact bytes shows that
        // csexport wrote it.
        File.Delete(Paths.VanillaSave);
        TestGame.Console("csexport second");
        Assert.Equal(File.ReadAllBytes(SlotFile("second", "save.sv")), File.ReadAllBytes(Paths.VanillaSave));

        // Deleting the whole slot root shows that csdir creates it again before asking the game to
        // open it.
        Directory.Delete(Paths.SlotRoot, true);
        Assert.Contains("[game] open folder: " + Paths.SlotRoot, TestGame.Console("csdir"));
        Assert.True(Directory.Exists(Paths.SlotRoot));

        TestGame.Console("cssave third");
        Assert.Contains("usage: csdel <slot>", TestGame.Console("csdel"));
        Assert.Contains("Delete failed: Slot not found", TestGame.Console("csdel nosuch"));
        TestGame.Console("csdel third");
        Assert.Empty(TestGame.Slots());
    }

    [Fact]
    public void OverwritingKeepsABackupThatRollbackBringsBack()
    {
        TestGame.Start("SampleScene");
        TestGame.Console("cssave a");
        var first = File.ReadAllBytes(SlotFile("a", "save.sv"));
        // The added item makes the second save differ, so rollback must bring back the first bytes
        // from the backup folder.
        PlayerCamera.main.body.items.Add("pickaxe");
        TestGame.Console("cssave a");
        Assert.True(File.Exists(Path.Combine(Paths.SlotRoot, "a", "backup", "save.sv")));
        Assert.True(SlotStore.ReadMeta("a").hasBackup);
        Assert.Contains("Rolled back: a", TestGame.Console("csrollback a"));
        Assert.Equal(first, File.ReadAllBytes(SlotFile("a", "save.sv")));

        // With backups off, overwriting b leaves no backup and its rollback fails.
        Plugin.CfgKeepBackup.Value = false;
        TestGame.Console("cssave b");
        TestGame.Console("cssave b");
        Assert.False(SlotStore.ReadMeta("b").hasBackup);
        Assert.Contains("Rollback failed", TestGame.Console("csrollback b"));
    }

    [Fact]
    public void CheatAndSandboxMarksFollowTheSettings()
    {
        TestGame.Start("SampleScene");
        // With the cheat mark on, even a normal save is marked cheated.
        Plugin.CfgCheatMark.Value = true;
        TestGame.Console("cssave normal");
        Assert.True(SlotStore.ReadMeta("normal").cheated);

        TutorialHandler.nextCourse = new TutorialCourse("tutorial_sandbox");
        EngineLoop.Boot("SampleScene");
        // Clearing nextCourse after the boot keeps later boots from starting sandbox runs.
        TutorialHandler.nextCourse = null;
        TestGame.Frames(3);
        SteamManager.disableAchievements = false;
        TestGame.Console("cssave sand");
        var sand = SlotStore.ReadMeta("sand");
        Assert.True(sand.sandbox);
        Assert.False(sand.cheated);
        // A sandbox save is left unmarked only while the sandbox-no-cheat setting is on; with it
        // off, sand2 is marked cheated.
        Plugin.CfgSandboxNoCheat.Value = false;
        TestGame.Console("cssave sand2");
        Assert.True(SlotStore.ReadMeta("sand2").cheated);
    }

    [Fact]
    public void SlotRootOverrideMovesTheSlots()
    {
        TestGame.Start("SampleScene");
        string other = Path.Combine(TestGame.Data, "elsewhere");
        // The override takes effect inside a running game: the new slot lands under it, and the
        // default SaveSlots folder is never created.
        Plugin.CfgRootDir.Value = other;
        TestGame.Console("cssave moved");
        Assert.True(File.Exists(Path.Combine(other, "moved", "save.sv")));
        Assert.False(Directory.Exists(Path.Combine(TestGame.Data, "SaveSlots")));
    }
}
