using TestMods;
using Xunit;

namespace Kiln.TestKit.Tests;

/// <summary>The capabilities a harness reports, the test's overrides, and the game's features.</summary>
public sealed class CapabilityTests
{
    [Fact]
    public void ModsFeatureCheckFollowsTheOverride()
    {
        using var harness = new KilnHarness();
        harness.Load<CommandMod>(new ModManifest("commands"));
        harness.Step();
        var mark = KitBackend.Instance.Asked.Mark();
        Assert.Equal("off", harness.RunCommand("feature weather.rain").ToString());
        Assert.Contains(KitBackend.Instance.Asked.Since(mark), a => a is { Kind: AskKind.Feature, Name: "weather.rain", ModId: "commands" });
        harness.Capabilities.Override("weather.rain", true);
        Assert.Equal("on", harness.RunCommand("feature weather.rain").ToString());
        harness.Capabilities.ClearOverride("weather.rain");
        Assert.Equal("off", harness.RunCommand("feature weather.rain").ToString());
    }

    [Fact]
    public void HostAnswersAndTheRulesOfOverride()
    {
        using (var harness = new KilnHarness())
        {
            var caps = harness.Capabilities;
            Assert.Equal("kiln.chat is unavailable (offline): " + KitBackend.NoFakeText + ".", caps.Why("kiln.chat"));
            Assert.True(caps.Is("kiln.players") && caps.Is("kiln.saves"));
            Assert.Equal("nothing.here is unavailable: no service or feature of this name is known in this process.", caps.Why("nothing.here"));
            Assert.Contains(new CapabilityRow("kiln.saves", true, "faked by the test kit"), caps.All);

            Assert.Throws<ArgumentException>(() => caps.Override("bad name!", true));
            Assert.Contains("no fake of this service", Assert.Throws<InvalidOperationException>(() => caps.Override("kiln.chat", true)).Message);
            KitBackend.Instance.Capabilities.Report("host", "client.only", CapState.Unavailable, CapReason.WrongSide, "a client feature", "host");
            try
            {
                Assert.Equal("client.only cannot be switched on: client.only is unavailable (wrong-side): a client feature. The worst report wins.",
                    Assert.Throws<InvalidOperationException>(() => caps.Override("client.only", true)).Message);
            }
            finally
            {
                KitBackend.Instance.Capabilities.Withdraw("host", "client.only");
            }
            caps.Override("kiln.saves", false);
            Assert.False(caps.Is("kiln.saves"));
            caps.Override("kiln.saves", true);
            caps.Override("sky.snow", true);
            Assert.True(caps.Is("kiln.saves") && caps.Is("sky.snow"));
        }
        using (var harness = new KilnHarness())
            Assert.False(harness.Capabilities.Is("sky.snow"));
    }

    [Fact]
    public void RegistryAnswersWithTheWorstReport()
    {
        var registry = new OfflineCapabilities();
        var changes = new List<(CapRow Old, CapRow New)>();
        registry.Changed += (old, now) => changes.Add((old, now));
        registry.Report("a", "x", CapState.Available, CapReason.Policy, "on", "a");
        registry.Report("a", "x", CapState.Available, CapReason.None, "on", "a");
        Assert.True(registry.Is("x"));
        registry.Report("b", "x", CapState.Pending, CapReason.Session, "waiting", "b");
        Assert.Equal("x is pending (session): waiting.", registry.Why("x"));
        registry.Report("c", "x", CapState.Unavailable, CapReason.ServiceOlder, "too old", "c");
        Assert.Equal("x is unavailable (service-older): too old.", registry.Why("x"));
        Assert.True(registry.Get("x").SessionDependent);
        Assert.True(registry.GetWithout("c", "x").State == CapState.Pending);
        registry.Withdraw("c", "x");
        registry.Withdraw("b", "x");
        Assert.Equal("x is available (on).", registry.Why("x"));
        registry.Withdraw("a", "x");
        Assert.Empty(registry.All);
        Assert.Equal(6, changes.Count);
        Assert.Throws<ArgumentException>(() => registry.Report("a", "y", CapState.Unavailable, CapReason.None, "", "a"));
        Assert.Throws<ArgumentException>(() => registry.Report("a", "y", CapState.Unavailable, CapReason.Unknown, "", "a"));
    }
}
