// Save and slot jobs run through the plug-in as the game joins it: hotkeys, console commands, auto-save.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class SaveJobTests
{
    [Fact]
    public void QuickSaveKeyInRunWritesANewSlot()
    {
        TestGame.Start("SampleScene");
        TestGame.Press(KeyCode.F5);
        var slot = Assert.Single(TestGame.Slots());
        var dir = Path.Combine(SaveManager.Paths.SlotRoot, slot);
        Assert.True(File.Exists(Path.Combine(dir, "save.sv")));
        Assert.True(File.Exists(Path.Combine(dir, "meta.json")));
        Assert.True(File.Exists(Path.Combine(dir, "state.json")));
    }
}
