/*
 * Runs mods that throw from hooks, event handlers, scheduled work and lost tasks, and checks how
 * the harness reports and counts each fault. The fault policy is exercised in two ways: a fault
 * can fail the step with a ModFaultException, or it can only be logged. After five faults inside
 * the window, the mod is disabled and a crash report is written under the Kiln folder. The tests
 * also check that an old fault drops out of the window, and that turning reports off leaves no
 * crash-report folder.
 */
using TestMods;
using Xunit;

namespace Kiln.TestKit.Tests;

/// <summary>Mod faults, the fault policy and its crash reports.</summary>
public sealed class FaultTests
{
    [Fact]
    public void ThrowingHookFailsTheStepAndRepeatedDisablesTheModWithACrashReport()
    {
        using var harness = new KilnHarness();
        var mod = harness.Load<FaultyMod>(new ModManifest("pre"));
        // The message names the mod, the hook, the fault count against the limit, and the
        // exception type and text.
        var fault = Assert.Throws<ModFaultException>(() => harness.Step());
        Assert.Equal("mod pre threw in Pre (1/5): InvalidOperationException: pre broke", fault.Message);
        // Four more failing steps bring the count to 5, which disables the mod.
        for (var i = 0; i < 4; i++) Assert.Throws<ModFaultException>(() => harness.Step());
        Assert.True(harness.HasLog("mod pre is disabled: 5 faults within 60 s"));
        // Once the mod is disabled, its hook no longer runs, so this step passes without a fault.
        harness.Step();
        Assert.Contains("disabled by the fault policy", Assert.Throws<InvalidOperationException>(() => harness.As(mod, () => { })).Message);
        // Exactly one report file is expected in crash-reports after a single disabling.
        var report = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(harness.KilnDirectory, "crash-reports"))));
        Assert.Contains("Kiln.TestKit (no game)", report);
        Assert.Contains("pre 1.0.0 loaded, 5 fault(s), disabled", report);
    }

    [Theory]
    [InlineData("handler", "a handler of ServerStartedEvent", "handler broke")]
    [InlineData("later", "scheduled work", "work broke")]
    public void HandlersAndScheduledWorkFaultAsTheirMod(string id, string where, string message)
    {
        using var harness = new KilnHarness();
        harness.Load<FaultyMod>(new ModManifest(id));
        var fault = Assert.Throws<ModFaultException>(() => harness.Step());
        Assert.Equal($"mod {id} threw in {where} (1/5): InvalidOperationException: {message}", fault.Message);
    }

    [Fact]
    public void WithoutThrowOnModFaultOldFaultsLeaveTheWindowAndNoReportIsWritten()
    {
        // With ThrowOnModFault off, faults are only logged, so Step(150) can run through them. A
        // one-second window and no crash reports let the test check that old faults expire and
        // that no report folder appears.
        using var harness = new KilnHarness(new KilnHarnessOptions { ThrowOnModFault = false, FaultWindowSeconds = 1, CrashReports = false });
        var spread = harness.Load<FaultyMod>(new ModManifest("every30"));
        harness.Load<FaultyMod>(new ModManifest("pre"));
        harness.Step(150);
        // All five of every30's faults are logged as 1/5: each earlier fault has left the
        // one-second window before the next one, so the count never builds up to the limit.
        Assert.Equal(5, harness.FindLogs("mod every30 threw in Pre (1/5)").Count);
        Assert.False(harness.HasLog("mod every30 is disabled"));
        // As still accepts every30, which shows it was never disabled.
        harness.As(spread, () => { });
        // pre faults on every step, so it is disabled even though nothing was thrown.
        Assert.True(harness.HasLog("mod pre is disabled"));
        Assert.False(Directory.Exists(Path.Combine(harness.KilnDirectory, "crash-reports")));
    }

    [Fact]
    public void UnobservedTaskExceptionCountsAgainstItsMod()
    {
        using var harness = new KilnHarness();
        harness.Load<FaultyMod>(new ModManifest("lost"));
        harness.Step();
        // The task faults on the thread pool; the collection during the call finds it unobserved.
        Exception? fault = null;
        // The test polls for up to 40 rounds of 50 ms, about two seconds, because the pool thread
        // may not have faulted the task yet when a given collection runs.
        for (var i = 0; i < 40 && fault is null; i++)
        {
            Thread.Sleep(50);
            fault = Record.Exception(() => harness.Run(() =>
            {
                // The collection and the finalizer wait run inside harness.Run, so the unobserved
                // exception surfaces during that call and is charged to the mod there.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }));
        }
        Assert.IsType<ModFaultException>(fault);
        Assert.Equal("mod lost threw in an unobserved task (1/5): InvalidOperationException: task broke", fault.Message);
    }
}

/// <summary>Unload and Reload, and the leak check.</summary>
public sealed class UnloadTests
{
    [Fact]
    public void UnloadAndReloadCollectTheOldContextAndReloadTheDependents()
    {
        using var harness = new KilnHarness();
        var core = harness.Load<LifecycleMod>(new ModManifest("core"));
        var user = harness.Load<LifecycleMod>(new ModManifest("user").DependsOn("core"));
        Assert.Contains("not loaded yet", Assert.Throws<InvalidOperationException>(() => harness.Unload(user)).Message);
        harness.Step();
        Assert.Same(core, harness.Reload(core));
        Assert.Equal(["user: unloading", "core: unloading", "core: language en-us", "user: language en-us"],
            harness.Logs.Where(l => l.ModId is not null && !l.Text.StartsWith("p")).TakeLast(4).Select(l => l.ModId + ": " + l.Text));
        Assert.Equal(ModState.Loaded, user.State);

        harness.Unload(user);
        Assert.Equal(ModState.Missing, user.State);
        Assert.Equal("unloading", harness.LogsOf(user)[^1].Text);
        harness.Step();
        Assert.DoesNotContain(harness.LogsOf(user), l => l.Text == "pre 3");
    }

    [Fact]
    public void WhatTheKitAndTheHostKeepOfAModGoesWithItsUnload()
    {
        using var harness = new KilnHarness();
        // asker misses kiln.items at each step; configured registers its config defaults.
        var asker = harness.Load<FaultyMod>(new ModManifest("asker"));
        var configured = harness.Load<ConfiguredMod>(new ModManifest("configured"));
        harness.Step();
        harness.Reload(asker);
        harness.Reload(configured);
        harness.Step();
        harness.Unload(asker);
        harness.Unload(configured);
    }

    [Fact]
    public void ModKeptAliveAfterItsUnloadIsALeak()
    {
        using var harness = new KilnHarness();
        var mod = harness.Load<LeakyMod>(new ModManifest("leaky"));
        harness.Load<LeakyMod>(new ModManifest("leaky-too"));
        harness.Step();
        var leak = Assert.Throws<ModLeakException>(() => harness.Unload(mod));
        Assert.Equal(["leaky"], leak.ModIds);
        harness.Dispose();
        Assert.True(harness.HasLog("the load context of leaky-too was still alive when the harness ended"));
    }
}
