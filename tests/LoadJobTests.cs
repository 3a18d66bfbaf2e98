// Load jobs run through the plug-in as the game joins it: csload from the menu and from a run, F9, the
// continue button, seeds and the state restore, the load trace; and the checks DoLoad and the load
// routine make on the way.
using System.IO;
using System.Linq;
using SaveManager;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Each test starts the game through TestGame and drives it with console commands, key presses,
/// clicks and waits. It then checks the scene and world that the load left behind.
/// </summary>
public class LoadJobTests
{
    /// <summary>Saves a slot from a run whose player, depth and fluid differ from what generation gives.</summary>
    static void SaveMarkedRun(string slot)
    {
        PlayerCamera.main.body.transform.position = new Vector3(5f, 20f, 0f);
        WorldGeneration.world.biomeDepth = 4;
        var fluid = FluidManager.main.fluid;
        // Clearing the whole grid first leaves exactly one nonzero cell, 77 at [10, 30], which
        // AssertMarkedRunIsBack reads back as the byte sequence {77}.
        System.Array.Clear(fluid, 0, fluid.Length);
        fluid[10, 30] = 77;
        TestGame.Console("cssave " + slot);
    }

    static void AssertMarkedRunIsBack(bool fluid = true)
    {
        Assert.Equal("SampleScene", SceneManager.GetActiveScene().name);
        Assert.False(WorldGeneration.world.generatingWorld);
        Assert.Equal(new Vector3(5f, 20f, 0f), PlayerCamera.main.body.transform.position);
        Assert.Equal(4, WorldGeneration.world.biomeDepth);
        // Flattening the grid with Cast<byte>, dropping the zeros and comparing with {77} gives
        // true only when the single marked cell is back, so passing false asserts that the mark is
        // gone.
        Assert.Equal(fluid, FluidManager.main.fluid.Cast<byte>().Where(b => b != 0).SequenceEqual(new byte[] { 77 }));
    }

    /// <summary>
    /// Runs once with the tutorial course done and once without; both must end in the same restored
    /// run.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)] // basic course not done: the direct load
    public void LoadFromTheMainMenuRestoresTheSlot(bool courseDone)
    {
        TestGame.Start("SampleScene", courseDone);
        TestGame.Wait(2);
        SaveMarkedRun("a");
        // Booting MainMenu leaves the run, so csload starts from the menu, and three frames pass
        // before the command.
        EngineLoop.Boot("MainMenu");
        TestGame.Frames(3);
        string log = TestGame.Console("csload a");
        Assert.Contains("Loading: a", log);
        // Output written during the four waits is added to the command's own output, so the trace
        // and diagnostic lines may come from either.
        log += TestGame.Capture(() => TestGame.Wait(4));
        AssertMarkedRunIsBack();
        Assert.Contains("[读档追踪] slot=a;", log);
        Assert.Contains("[复现诊断] slot=a;", log);
    }

    [Fact]
    public void LoadFromARunGoesThroughTheMainMenu()
    {
        TestGame.Start("SampleScene");
        TestGame.Wait(2);
        SaveMarkedRun("a");
        // The load starts while paused, and the check after the wait shows that the pause no
        // longer holds once the run is back.
        PauseHandler.TogglePause();
        TestGame.Console("csload a");
        TestGame.Wait(5);
        AssertMarkedRunIsBack();
        Assert.False(PauseHandler.paused);

        // With the in-game load setting off, csload inside a run is refused with a message.
        Plugin.CfgInGameLoad.Value = false;
        Assert.Contains("In-game load off", TestGame.Console("csload a"));
    }

    [Fact]
    public void QuickLoadKeyTakesTheNewestSlotOfTheMode()
    {
        TestGame.Start("SampleScene");
        TestGame.Wait(2);
        // F9 pressed before any slot exists only reports that there is none.
        Assert.Contains("No slots in this mode yet", TestGame.Capture(() => TestGame.Press(KeyCode.F9)));
        TestGame.Console("cssave older");
        SaveMarkedRun("newer");
        var meta = SlotStore.ReadMeta("newer");
        // Pushing newer's creation time far ahead makes it the newest slot, whatever times the two
        // saves were really stamped with, so F9 must pick it.
        meta.createdAt = "2999-01-01T00:00:00";
        SlotStore.WriteMeta("newer", meta);
        Assert.Contains("Loading: newer", TestGame.Capture(() => TestGame.Press(KeyCode.F9)));
        TestGame.Wait(5);
        AssertMarkedRunIsBack();
    }

    [Fact]
    public void ContinueButtonLoadsTheNewestNormalSlot()
    {
        TestGame.Start("SampleScene");
        TestGame.Wait(2);
        SaveMarkedRun("a");
        // The game's own save file is deleted, so what the menu shows below comes from the slot.
        File.Delete(Paths.VanillaSave);
        EngineLoop.Boot("MainMenu");
        TestGame.Frames(3);
        var pre = PreRunScript.instance;
        Assert.True(pre.loadButton.interactable);
        // The prefix pins the shown play time under ten seconds without depending on the exact
        // frame count.
        Assert.StartsWith("Continue (00:00:0", pre.saveTimeText.text);
        // The icon follows the biome depth 4 that SaveMarkedRun stored.
        Assert.Equal("BiomeIcon/4", pre.loadButtonImage.sprite.name);
        TestGame.Click("Continue");
        TestGame.Wait(4);
        AssertMarkedRunIsBack();

        // A slot whose save fails validation greys the button out.
        File.WriteAllBytes(Path.Combine(Paths.SlotRoot, "a", "save.sv"), new byte[] { 1, 2 });
        EngineLoop.Boot("MainMenu");
        TestGame.Frames(3);
        Assert.False(PreRunScript.instance.loadButton.interactable);
    }

    /// <summary>The game's own random stream was seeded with the seed when generation started.</summary>
    static void AssertRandomSeededWith(int seed)
    {
        // The draw is taken from the live stream, then the stream is reseeded and drawn again. The
        // two match only if the stream still sat at its first draw after seeding with this seed,
        // so any draw made since generation started fails the check.
        float drawn = Random.value;
        Random.InitState(seed);
        Assert.Equal(Random.value, drawn);
    }

    [Fact]
    public void SeedsGiveTheSameTerrainAndLoadsRegenerateIt()
    {
        TestGame.Start("MainMenu");
        // csseed echoes the seed it set. The next SampleScene boot must seed Random with it, and
        // booting again with the same seed must give identical terrain.
        Assert.Contains("12345", TestGame.Console("csseed 12345"));
        EngineLoop.Boot("SampleScene");
        TestGame.Wait(2);
        AssertRandomSeededWith(12345);
        var seeded = TestGame.Terrain();
        Assert.Contains("12345", TestGame.Console("csseed"));
        // Slot s keeps this seeded run for the reload further down.
        TestGame.Console("cssave s");

        EngineLoop.Boot("MainMenu");
        TestGame.Console("csseed 12345");
        EngineLoop.Boot("SampleScene");
        TestGame.Wait(2);
        Assert.Equal(seeded, TestGame.Terrain());

        // A run with another seed, then the slot: its terrain comes back from the stored seed.
        EngineLoop.Boot("MainMenu");
        // Seed other must give terrain unlike that of 12345, so the later match can only come from
        // the seed stored in the slot.
        TestGame.Console("csseed other");
        EngineLoop.Boot("SampleScene");
        TestGame.Wait(2);
        Assert.NotEqual(seeded, TestGame.Terrain());
        TestGame.Console("csload s");
        TestGame.Wait(5);
        Assert.Equal(seeded, TestGame.Terrain());
        AssertRandomSeededWith(12345);
    }

    [Fact]
    public void GameGenerationModeStillRestoresTheSave()
    {
        TestGame.Start("SampleScene");
        Plugin.CfgTerrainGenerationMode.Value = 2;
        TestGame.Wait(2);
        SaveMarkedRun("a");
        EngineLoop.Boot("MainMenu");
        TestGame.Console("csload a");
        TestGame.Wait(4);
        // The fluid grid belongs to the seeded terrain; the game's own generation keeps its fluid.
        AssertMarkedRunIsBack(fluid: false);
    }

    /// <summary>
    /// runs is compared with the sign of each counter. Mode 1 therefore expects the fluid steps,
    /// the pumped amount and the stored water all still at zero during generation, and mode 2
    /// expects each to have moved.
    /// </summary>
    [Theory]
    [InlineData(1, 0)]
    [InlineData(2, 1)]
    public void EntitiesPauseWhileGeneratingOnlyInSeedingMode(int mode, int runs)
    {
        TestGame.Start("MainMenu");
        Plugin.CfgTerrainGenerationMode.Value = mode;
        EngineLoop.Boot("SampleScene");
        while (FluidManager.main.fluid == null) TestGame.Frames(1);
        TestGame.Frames(1);
        Assert.True(WorldGeneration.world.generatingWorld);
        Assert.Equal(runs, System.Math.Sign(FluidManager.main.steps));
        // Single also requires exactly one pump and one water container in the fresh world.
        Assert.Equal(runs, System.Math.Sign(Object.FindObjectsOfType<LifepodPump>().Single().pumped));
        Assert.Equal(runs, System.Math.Sign(Object.FindObjectsOfType<WaterContainerItem>().Single().water));
    }

    [Fact]
    public void DiagnosticsReportTheWorldInOneLine()
    {
        TestGame.Start("SampleScene");
        TestGame.Wait(2);
        // Single requires the output to hold exactly one tagged diagnostic line.
        var line = TestGame.Console("csdiag").Split('\n').Single(l => l.Contains("[复现诊断]"));
        Assert.Contains("biomeDepth=1;", line);
        Assert.Contains("scene=SampleScene", line);
    }
}

/// <summary>
/// Calls DoLoad directly to check its refusals and its guard against overlapping loads.
/// </summary>
public class LoadCheckTests
{
    /// <summary>
    /// Asserts that DoLoad refuses and returns its message for the caller's checks.
    /// </summary>
    static string Refusal(string slot)
    {
        Assert.False(Plugin.DoLoad(slot, out string message));
        return message;
    }

    [Fact]
    public void LoadRequestsThatAreRefused()
    {
        TestGame.Start("SampleScene");
        TestGame.Console("cssave normal");
        Assert.Equal("No slot selected", Refusal(""));
        Assert.Equal("Invalid name", Refusal("../x"));
        Assert.Equal("Slot not found: nosuch", Refusal("nosuch"));

        // Flipping only the stored sandbox flag on a normal slot is enough for a refusal, so the
        // mode check goes by the slot's metadata.
        var meta = SlotStore.ReadMeta("normal");
        meta.sandbox = true;
        SlotStore.WriteMeta("normal", meta);
        Assert.Contains("sandbox save", Refusal("normal"));

        TestGame.Console("cssave broken");
        // A one-byte save.sv must be reported as corrupt.
        File.WriteAllBytes(Path.Combine(Paths.SlotRoot, "broken", "save.sv"), new byte[] { 1 });
        Assert.Contains("corrupt", Refusal("broken"));

        // The sandbox course makes the next booted run a sandbox run. A slot saved there whose
        // mark is then set to normal must be refused.
        TutorialHandler.nextCourse = new TutorialCourse("tutorial_sandbox");
        EngineLoop.Boot("SampleScene");
        TestGame.Frames(3);
        TestGame.Console("cssave sand");
        meta = SlotStore.ReadMeta("sand");
        meta.sandbox = false;
        SlotStore.WriteMeta("sand", meta);
        Assert.Contains("normal save", Refusal("sand"));
    }

    [Fact]
    public void ASecondLoadWaitsForTheFirst()
    {
        TestGame.Start("SampleScene");
        TestGame.Console("cssave a");
        EngineLoop.Boot("MainMenu");
        TestGame.Frames(3);
        // The first call is accepted, and a second made right after it is refused while the first
        // still runs.
        Assert.True(Plugin.DoLoad("a", out _));
        Assert.Contains("already running", Refusal("a"));
        TestGame.Wait(4);
        Assert.Equal("SampleScene", SceneManager.GetActiveScene().name);
        // Once it has ended another may start.
        EngineLoop.Boot("MainMenu");
        TestGame.Frames(3);
        Assert.True(Plugin.DoLoad("a", out _));
    }

    [Fact]
    public void TutorialGateHoldsWhenBypassIsOff()
    {
        TestGame.Start("SampleScene", courseDone: false);
        TestGame.Console("cssave a");
        Plugin.CfgBypassGate.Value = false;
        EngineLoop.Boot("MainMenu");
        TestGame.Frames(3);
        // The game's save file is deleted after the menu is up, so the last checks show that the
        // refused load wrote none and marked no run as loaded.
        File.Delete(Paths.VanillaSave);
        // The refusal may appear in the command output or during the next two waits, so both are
        // joined.
        Assert.Contains("requires finishing the tutorial", TestGame.Console("csload a") + TestGame.Capture(() => TestGame.Wait(2)));
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.False(File.Exists(Paths.VanillaSave));
        Assert.False(SaveSystem.loadedRun);
    }
}
