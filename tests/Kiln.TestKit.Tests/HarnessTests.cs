/*
 * Creates harnesses and checks their state, their server folder layout, the kiln.log file and how
 * folders are cleaned up or kept. Only one KilnHarness may be alive at a time, and a second one
 * waits and then times out. That is why test parallelization is turned off for the whole assembly.
 * A folder given through ServerDirectory stays after disposal. It can be reused only while it
 * still holds the harness's world file, and otherwise it is refused.
 */
using Kiln;
using TestMods;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kiln.TestKit.Tests;

/// <summary>The harness's lifecycle and its server folder.</summary>
public sealed class HarnessTests
{
    [Fact]
    public void LoadedModLogsUnderItsIdAndDisposeRemovesTheFolder()
    {
        string folder;
        // The folder path is saved before disposal so that the check after the using block can
        // confirm it was deleted.
        using (var harness = new KilnHarness())
        {
            folder = harness.ServerDirectory;
            var mod = harness.Load<HelloMod>(new ModManifest("hello"));
            harness.Step();
            Assert.Equal(HarnessState.Running, harness.State);
            Assert.Equal(ModState.Loaded, mod.State);
            // HelloMod writes exactly one line, and it is tagged with the mod's id.
            var line = Assert.Single(harness.LogsOf(mod));
            Assert.Equal("hello from hello", line.Text);
            Assert.Equal("hello", line.ModId);
        }
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void ServerFolderHoldsTheKilnFoldersAndTheLogFile()
    {
        using var harness = new KilnHarness();
        // Each subfolder is passed as the assertion message, so a failure names the folder that is
        // missing.
        foreach (var dir in new[] { "config", "data", "mods", "logs", "control", "state" })
            Assert.True(Directory.Exists(Path.Combine(harness.KilnDirectory, dir)), dir);
        harness.Load<HelloMod>(new ModManifest("hello"));
        harness.Step();
        var log = File.ReadAllText(Path.Combine(harness.LogsDirectory, "kiln.log"));
        Assert.Contains("[host] testkit: server folder", log);
        Assert.Contains("[mod:hello] hello from hello", log);
    }

    [Fact]
    public void SecondHarnessWaitsForTheFirstThenTimesOut()
    {
        using var first = new KilnHarness();
        // A 100 ms wait keeps this test short. The first harness is still alive, so the wait runs
        // out and a TimeoutException is thrown.
        var error = Assert.Throws<TimeoutException>(() => new KilnHarness(new KilnHarnessOptions { WaitForOtherHarness = TimeSpan.FromMilliseconds(100) }));
        Assert.Contains("another KilnHarness is still alive", error.Message);
    }

    [Fact]
    public void KeptAndNamedFoldersStayAndAForeignFolderIsRefused()
    {
        var named = Path.Combine(Path.GetTempPath(), "kiln-testkit-named-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var kept = new KilnHarness(new KilnHarnessOptions { ServerDirectory = named }))
                kept.Step();
            // One step writes the world file into savegame. That file is what later marks the
            // folder as one the harness made.
            Assert.True(File.Exists(Path.Combine(named, "savegame", "kiln-testkit-world.json")));
            // A folder an earlier harness left is reused.
            using (new KilnHarness(new KilnHarnessOptions { ServerDirectory = named })) { }
            // Without the world file, the nonempty folder no longer counts as a harness folder, so
            // the next harness refuses it.
            File.Delete(Path.Combine(named, "savegame", "kiln-testkit-world.json"));
            var error = Assert.Throws<InvalidOperationException>(() => new KilnHarness(new KilnHarnessOptions { ServerDirectory = named }));
            Assert.Contains("refusing nonempty server folder", error.Message);
        }
        finally
        {
            // A named folder is not deleted by the harness, so the test removes it itself, even
            // when an assertion fails.
            Directory.Delete(named, recursive: true);
        }
    }
}
