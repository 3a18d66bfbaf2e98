// The rules the save and slot jobs rest on: slot names, save validation and summary, the file swaps
// and their rollback, the slot list.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SaveManager;
using Xunit;

/// <summary>
/// Each test checks a helper of the save manager against hand-made input or a save the game itself
/// wrote, and tests that touch files work inside the fresh data folder that TestGame.Start sets up.
/// </summary>
public class SlotRuleTests
{
    [Theory]
    [InlineData("run 1", true)]
    [InlineData("a.b", true)]
    [InlineData("COM10", true)]
    [InlineData("", false)]
    [InlineData(" lead", false)]
    [InlineData("trail ", false)]
    [InlineData("..", false)]
    [InlineData("_mp_trash", false)]
    [InlineData("dot.", false)]
    [InlineData("a/b", false)]
    [InlineData("x:y", false)]
    [InlineData("con.txt", false)]
    [InlineData("NUL .log", false)]
    [InlineData("LPT1", false)]
    public void SlotNames(string name, bool valid)
    {
        // Device names such as con, NUL and LPT1 fail even with an extension or a space before it,
        // while COM10 passes; a trailing dot, a leading space or a trailing space also fails.
        Assert.Equal(valid, Paths.IsValidSlotName(name));
        // An 81-character name always fails; this runs in every theory row, whatever the row's
        // name.
        Assert.False(Paths.IsValidSlotName(new string('a', 81)));
    }

    /// <summary>A save written by the game in a run.</summary>
    static JObject GameSave()
    {
        // The save is produced by the real save path, so validation is tested against fields the
        // game really writes.
        TestGame.Start("SampleScene");
        SaveSystem.SaveGame();
        return TestGame.Json(File.ReadAllBytes(Paths.VanillaSave));
    }

    static string Problem(JObject save)
    {
        // Problem gives null for a save that passes validation, which is what the whole case
        // relies on.
        SlotRepair.Validate(TestGame.Zip(save), out _, out string error);
        return error;
    }

    [Fact]
    public void ValidationChecksFieldsAndTypes()
    {
        var save = GameSave();
        Assert.True(SlotRepair.Validate(TestGame.Zip(save), out var none, out _));
        Assert.Empty(none);

        // The clone leaves the base save intact for the checks that follow.
        var gone = (JObject)save.DeepClone();
        gone.Remove("runSettings");
        gone.Remove("body");
        Assert.False(SlotRepair.Validate(TestGame.Zip(gone), out var missing, out _));
        // The missing list comes back with body before runSettings, not in the order the fields
        // were removed.
        Assert.Equal(new[] { "body", "runSettings" }, missing);

        void Set(string field, JToken value, string expected)
        {
            // Each case changes one field of a fresh clone, so an error can only come from that
            // field.
            var s = (JObject)save.DeepClone();
            s[field] = value;
            Assert.Contains(expected, Problem(s));
        }
        Set("body", new JArray(), "body");
        Set("items", new JObject(), "items");
        // A wrong inner shape is reported by its dotted path, not just by the outer field name.
        Set("savedRecipeData", new JObject(), "savedRecipeData.saved");
        Set("cheatedSave", 1, "cheatedSave");
        // 3000000000 is above the Int32 maximum of 2147483647, so an integer that is too wide is
        // rejected as well as a wrong type.
        Set("cId", 3000000000L, "cId");
        Set("biome", 1.5, "biome");
        // A string fails here, but the integer 120 below passes.
        Set("runTime", "long", "runTime");
        Set("items", new JArray(1), "items");
        Set("limbs", new JArray("arm"), "limbs");
        var whole = (JObject)save.DeepClone();
        whole["runTime"] = 120;
        Assert.Null(Problem(whole));

        // Empty bytes, bytes that are not gzip and a path to a file that does not exist all return
        // false instead of throwing.
        Assert.False(SlotRepair.Validate(new byte[0], out _, out _));
        Assert.False(SlotRepair.Validate(new byte[] { 1, 2, 3 }, out _, out _));
        Assert.False(SlotRepair.Validate(Path.Combine(TestGame.Data, "absent.sv"), out _, out _));
    }

    [Fact]
    public void SummaryOfASave()
    {
        var save = GameSave();
        // Out-of-range and edited values check how the summary reads them: biome -3 comes out as
        // 1, brainHealth 0 counts as dead, and missing items count as 0.
        save["biome"] = -3;
        save["character"] = 2;
        save["body"]["brainHealth"] = 0;
        save.Remove("items");
        Assert.True(SaveProbe.ReadBytes(TestGame.Zip(save), out var h, out var meta));
        Assert.Equal(1, h.biome);
        Assert.True(h.dead);
        Assert.Equal(0, h.itemCount);
        // An integer character is returned in the metadata as the string "2".
        Assert.Equal("2", meta.character);
        Assert.False(SaveProbe.ReadBytes(new byte[] { 9 }, out _, out _));
    }

    [Fact]
    public void FileSwapsReplaceOrRollBack()
    {
        TestGame.Start("MainMenu");
        string file = Path.Combine(TestGame.Data, "f.txt");
        FsUtil.AtomicWrite(file, new byte[] { 1 });
        // A second atomic write replaces the first file rather than failing on it.
        FsUtil.AtomicWrite(file, new byte[] { 2 });
        Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(file));

        string dest = Path.Combine(TestGame.Data, "dest");
        Directory.CreateDirectory(dest);
        File.WriteAllText(Path.Combine(dest, "old"), "old");
        // A stage that vanished before the swap: the old folder comes back.
        Assert.ThrowsAny<IOException>(() => FsUtil.ReplaceDirectory(Path.Combine(TestGame.Data, "gone"), dest));
        // The failed swap leaves the old folder in place with its contents.
        Assert.True(File.Exists(Path.Combine(dest, "old")));

        string stage = Path.Combine(TestGame.Data, "stage");
        Directory.CreateDirectory(stage);
        File.WriteAllText(Path.Combine(stage, "new"), "new");
        FsUtil.ReplaceDirectory(stage, dest);
        Assert.Equal(new[] { "new" }, Directory.GetFiles(dest).Select(Path.GetFileName));
        // No temporary "_sm_" folder is left behind after a successful swap.
        Assert.DoesNotContain(Directory.GetDirectories(TestGame.Data), d => Path.GetFileName(d).StartsWith("_sm_"));

        // Output that is not committed gives way to the file that was there before.
        using (new FsUtil.FreshOutput(file)) File.WriteAllText(file, "half");
        // Disposing without a commit brings back the earlier bytes and removes any "_sm_" work
        // file.
        Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(file));
        Assert.DoesNotContain(Directory.GetFiles(TestGame.Data), f => Path.GetFileName(f).StartsWith("_sm_"));
    }

    [Fact]
    public void SlotListIsNewestFirst()
    {
        TestGame.Start("SampleScene");
        // The creation dates are rewritten after saving, so the order below depends on them and
        // not on the time each save was made.
        foreach (var (name, created, sandbox) in new[] { ("old", "2026-01-01T10:00:00", false), ("new", "2026-03-01T10:00:00", false), ("sand", "2026-02-01T10:00:00", true) })
        {
            TestGame.Console("cssave " + name);
            var meta = SlotStore.ReadMeta(name);
            meta.createdAt = created;
            meta.sandbox = sandbox;
            SlotStore.WriteMeta(name, meta);
        }
        // A slot with only a save is summarised from it; folders that are no slot names are left out.
        Directory.CreateDirectory(Path.Combine(Paths.SlotRoot, "bare"));
        File.Copy(Path.Combine(Paths.SlotRoot, "old", "save.sv"), Path.Combine(Paths.SlotRoot, "bare", "save.sv"));
        Directory.CreateDirectory(Path.Combine(Paths.SlotRoot, "_mp_trash"));
        Directory.CreateDirectory(Path.Combine(Paths.SlotRoot, "empty"));

        var list = SlotStore.List();
        // The sandbox slot sits between the others by date, and the trash folder and the empty
        // folder do not appear.
        Assert.Equal(new[] { "bare", "new", "sand", "old" }, list.Select(m => m.name));
        // The bare slot's biome is read from the save copied from "old".
        Assert.Equal(1, list[0].biome);
    }
}
