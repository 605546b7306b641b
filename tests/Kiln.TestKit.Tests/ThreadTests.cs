/*
 * Checks that harness.Run executes its delegate on the named tick thread, and that harness.As runs
 * an async body as the loaded mod. The code before the first await sees the mod as
 * HostAccess.Current. The continuation waits for the next Step and resumes with the mod still
 * current.
 */
using Kiln.Api;
using TestMods;
using Xunit;

namespace Kiln.TestKit.Tests;

/// <summary>Running code on the tick thread, and as a mod.</summary>
public sealed class ThreadTests
{
    [Fact]
    public void RunUsesTheTickThreadAndAsAwaitsOnTheModsScheduler()
    {
        using var harness = new KilnHarness();
        var mod = harness.Load<HelloMod>(new ModManifest("hello"));
        harness.Step();
        Assert.StartsWith("kiln-testkit tick", harness.Run(() => Thread.CurrentThread.Name));
        Assert.True(harness.Run(() => Backend.Current.IsTickThread));

        string? before = null, after = null;
        ulong resumedAt = 0;
        async Task Body()
        {
            before = HostAccess.Current?.Info.Id;
            await Task.Yield();
            after = HostAccess.Current?.Info.Id;
            resumedAt = harness.CurrentStep;
        }
        var work = harness.As(mod, Body);
        Assert.Equal("hello", before);
        Assert.False(work.IsCompleted);
        // A plain Run outside As has no mod current.
        Assert.Null(harness.Run(() => HostAccess.Current));
        harness.Step();
        Assert.True(work.IsCompleted);
        Assert.Equal("hello", after);
        // The harness had stepped once before, so the continuation runs during the second step,
        // when CurrentStep reads 2.
        Assert.Equal(2UL, resumedAt);
    }
}
