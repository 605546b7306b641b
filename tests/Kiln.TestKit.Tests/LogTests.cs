/*
 * Checks the harness's log queries, the line format of DumpLogs, the LogSink callback and the
 * language setting the mods read. Every line is kept with its source and mod id, and can be
 * filtered by text and by mod. The Language setting is normalized to lowercase with a hyphen, and
 * the game's language goes back to en-us once the harness is disposed.
 */
using TestMods;
using Xunit;

namespace Kiln.TestKit.Tests;

/// <summary>The harness's log, the log sink and the language the mods read.</summary>
public sealed class LogTests
{
    [Fact]
    public void LogsAreKeptPerModAndReachTheSink()
    {
        var sunk = new List<LogLine>();
        using var harness = new KilnHarness(new KilnHarnessOptions { LogSink = sunk.Add });
        var mod = harness.Load<HelloMod>(new ModManifest("hello"));
        harness.Load<HelloMod>(new ModManifest("other"));
        harness.Step();
        // The sink receives the same lines, in the same order, as the harness keeps.
        Assert.Equal(harness.Logs, sunk);
        Assert.Equal(harness.LogsOf("hello"), harness.LogsOf(mod));
        Assert.Equal("hello from hello", Assert.Single(harness.LogsOf(mod)).Text);
        // FindLogs matches the text anywhere in a line and returns the matches in log order.
        Assert.Equal(["hello", "other"], harness.FindLogs("hello from").Select(l => l.ModId));
        Assert.Single(harness.FindLogs("hello from", "other"));
        Assert.True(harness.HasLog("lifecycle: server started"));
        // The server-started line comes from the host, so asking only for the hello mod's lines
        // excludes it.
        Assert.False(harness.HasLog("lifecycle: server started", "hello"));
        Assert.Equal("host", harness.FindLogs("lifecycle: server started")[0].Source);
        // A dumped line is a right-aligned number, the level, the source tag and the text.
        Assert.Contains("     1 INFO  [mod:hello] hello from hello", harness.DumpLogs());
    }

    [Fact]
    public void LanguageIsWhatModsReadNormalized()
    {
        using (var harness = new KilnHarness())
        {
            Assert.Equal("en-us", harness.Language);
            // DE_de is normalized to lowercase, with the underscore turned into a hyphen.
            harness.Language = "DE_de";
            Assert.Equal("de-de", harness.Language);
            harness.Load<LifecycleMod>(new ModManifest("life"));
            harness.Step();
            Assert.Equal("language de-de", harness.LogsOf("life")[0].Text);
        }
        // After disposal the game's language is back to en-us.
        Assert.Equal("en-us", Game.Language);
    }
}
