using Kiln;
using TestMods;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kiln.TestKit.Tests;

public sealed class HarnessTests
{
    [Fact]
    public void LoadedModLogsUnderItsIdAndDisposeRemovesTheFolder()
    {
        string folder;
        using (var harness = new KilnHarness())
        {
            folder = harness.ServerDirectory;
            var mod = harness.Load<HelloMod>(new ModManifest("hello"));
            harness.Step();
            Assert.Equal(HarnessState.Running, harness.State);
            Assert.Equal(ModState.Loaded, mod.State);
            var line = Assert.Single(harness.LogsOf(mod));
            Assert.Equal("hello from hello", line.Text);
            Assert.Equal("hello", line.ModId);
        }
        Assert.False(Directory.Exists(folder));
    }
}
