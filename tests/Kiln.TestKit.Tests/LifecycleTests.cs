/*
 * Drives the server through Boot, Step and StepUntil, and checks the lifecycle lines a
 * LifecycleMod logs at each stage. The server becomes Running on its first step. With
 * WaitForWorldRunning set, it waits for the world-running report or for a fallback step. Stop
 * sends a stopping event with its reason and then unloads the mods in reverse load order. A
 * shutdown line in the game log stops the server, and Kill unloads without any stopping event.
 */
using TestMods;
using Xunit;

namespace Kiln.TestKit.Tests;

/// <summary>Stepping the server, its lifecycle events, the game's lines, Stop and Kill.</summary>
public sealed class LifecycleTests
{
    /// <summary>
    /// Gives the text of each line one mod logged, in order, for comparing against an expected
    /// list.
    /// </summary>
    private static string[] Lines(KilnHarness harness, string id) => harness.LogsOf(id).Select(l => l.Text).ToArray();

    [Fact]
    public void StepsRunTheLifecycleTheHooksAndTheGamesLines()
    {
        using var harness = new KilnHarness();
        harness.Load<LifecycleMod>(new ModManifest("life"));
        Assert.Equal(HarnessState.Created, harness.State);
        harness.Boot();
        // A second Boot has no further effect: the step count stays at 1.
        harness.Boot();
        Assert.Equal(1UL, harness.CurrentStep);
        Assert.Equal(HarnessState.Running, harness.State);
        // The expected order is language, mods loaded, starting, started from first-step, then the
        // pre and post hooks of step 1.
        Assert.Equal(["language en-us", "mods loaded: 1 loaded, 0 failed", "starting at 1", "started at 1 from first-step", "pre 1", "post 1"], Lines(harness, "life"));

        // StepUntil returns the number of steps it took: from step 1, reaching step 4 takes 3.
        Assert.Equal(3, harness.StepUntil(() => harness.CurrentStep == 4));
        // The condition never holds, so the search gives up after 2 steps with a TimeoutException.
        Assert.Throws<TimeoutException>(() => harness.StepUntil(() => false, maxSteps: 2));
        harness.GameLog("the sky falls");
        harness.Step();
        // The game line is only delivered to the mod on the next step.
        Assert.Contains("game said the sky falls", Lines(harness, "life"));
    }

    [Fact]
    public void ServerStartsOnTheWorldRunningLineElseAfterTheFallback()
    {
        using (var harness = new KilnHarness(new KilnHarnessOptions { WaitForWorldRunning = true }))
        {
            harness.Load<LifecycleMod>(new ModManifest("life"));
            // Two steps without a world-running report leave the server in Starting.
            harness.Step(2);
            Assert.Equal(HarnessState.Starting, harness.State);
            harness.ReportWorldRunning();
            harness.Step();
            Assert.Equal(HarnessState.Running, harness.State);
            // Steps 1 and 2 have passed, so the report is picked up on step 3 and the start is
            // credited to game-log.
            Assert.Contains("started at 3 from game-log", Lines(harness, "life"));
        }
        using (var harness = new KilnHarness(new KilnHarnessOptions { WaitForWorldRunning = true }))
        {
            harness.Load<LifecycleMod>(new ModManifest("life"));
            harness.StepUntil(() => harness.State == HarnessState.Running, maxSteps: 3000);
            // With no report at all, the fallback starts the server at step 2451 and logs a
            // warning that the line was not seen.
            Assert.Contains("started at 2451 from timeout", Lines(harness, "life"));
            Assert.Contains(harness.Logs, l => l.Level == LogLevel.Warning && l.Text.Contains("not seen in the game log"));
        }
    }

    [Fact]
    public void StopPostsStoppingWithTheReasonAndUnloadsInReverseOrder()
    {
        using var harness = new KilnHarness();
        var first = harness.Load<LifecycleMod>(new ModManifest("first"));
        harness.Load<LifecycleMod>(new ModManifest("second"));
        harness.Step();
        // One step has run, so stopping is posted at step 2, with the reason passed to Stop.
        harness.Stop("maintenance");
        Assert.Equal(HarnessState.Stopped, harness.State);
        Assert.Equal(ModState.Missing, first.State);
        var tail = harness.Logs.Where(l => l.ModId is not null).TakeLast(4).Select(l => l.ModId + ": " + l.Text);
        // Stopping reaches the mods in load order, and unloading runs in reverse, second before
        // first.
        Assert.Equal(["first: stopping at 2: maintenance", "second: stopping at 2: maintenance", "second: unloading", "first: unloading"], tail);
        // After Stop the mod has been unloaded, so As refuses it.
        Assert.Throws<InvalidOperationException>(() => harness.As(first, () => { }));
    }

    [Fact]
    public void ShutdownLineStopsAndKillUnloadsWithoutStopping()
    {
        using (var harness = new KilnHarness())
        {
            harness.Load<LifecycleMod>(new ModManifest("life"));
            harness.Step();
            // This game log line is treated as a shutdown and stops the server on the next step.
            harness.GameLog("[gameflow] Trigger gameflow shutdown");
            harness.Step();
            Assert.Equal(HarnessState.Stopped, harness.State);
            Assert.Contains("stopping at 2: game-log", Lines(harness, "life"));
        }
        using (var harness = new KilnHarness())
        {
            harness.Load<LifecycleMod>(new ModManifest("life"));
            harness.Step();
            // Kill unloads the mods but sends no stopping event, so "unloading" is the mod's last
            // line.
            harness.Kill();
            Assert.Equal(HarnessState.Stopped, harness.State);
            Assert.Equal("unloading", Lines(harness, "life")[^1]);
            Assert.DoesNotContain(Lines(harness, "life"), l => l.StartsWith("stopping"));
        }
    }

    [Fact]
    public void StopBeforeTheModsLoadStopsAtTheFirstStepWithoutStarting()
    {
        using var harness = new KilnHarness();
        harness.Load<LifecycleMod>(new ModManifest("life"));
        // Stop before any step makes the first step stop the server. No started, stopping or hook
        // lines appear.
        harness.Stop();
        harness.Step();
        Assert.Equal(HarnessState.Stopped, harness.State);
        Assert.DoesNotContain(Lines(harness, "life"), l => l.StartsWith("started") || l.StartsWith("stopping") || l.StartsWith("pre"));
    }
}
