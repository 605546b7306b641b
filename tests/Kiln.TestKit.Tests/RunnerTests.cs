/*
 * Runs the [KilnTest] tests of loaded mods with RunTests, RunTest and a shared KilnTestSession,
 * and checks each outcome and message. A test that blocks the tick thread is stopped by the
 * watchdog and leaves the harness Abandoned. A session then rebuilds the harness for the next run,
 * but a setup that fails gives the same error on every run. Requests for services the kit does not
 * fake, or that are unavailable offline, become skips with the reason given. The Coverage table is
 * checked against the service names.
 */
using Kiln.Testing;
using SuiteMods;
using TestMods;
using Xunit;

namespace Kiln.TestKit.Tests;

/// <summary>A mod's [KilnTest] tests, run by the host's runner through the harness.</summary>
public sealed class RunnerTests
{
    /// <summary>
    /// A short watchdog grace keeps the blocking tests fast.
    /// </summary>
    private static readonly KilnTestOptions Quick = new() { WatchdogGrace = TimeSpan.FromMilliseconds(500) };

    [Fact]
    public void RunTestsReportsEachOutcomeAndTheWatchdogStopsABlockingTest()
    {
        using var harness = new KilnHarness();
        var mod = harness.Load<SuiteMod>(new ModManifest("blocker"));
        var results = harness.RunTests(mod, Quick).ToDictionary(r => r.Name);
        // The results cover the same test names as the assembly's test list.
        Assert.Equal(KilnHarness.ListTests(typeof(SuiteMod).Assembly), results.Keys);
        Assert.Equal(TestOutcome.Passed, results["Suite.Passes"].Outcome);
        Assert.Equal(TestOutcome.Passed, results["Suite.AwaitsAcrossSteps"].Outcome);
        Assert.Equal(("Failed", "InvalidOperationException: expected failure"), (results["Suite.Fails"].Outcome.ToString(), results["Suite.Fails"].Message));
        Assert.Contains("Suite.Fails", results["Suite.Fails"].Stack);
        Assert.Equal(TestOutcome.Skipped, results["Suite.AsksForAService"].Outcome);
        // Asking for kiln.chat, which is not faked, turns a passing body into a skip that explains
        // why.
        Assert.Equal("needs kiln.chat, which the test kit does not fake; the body passed", results["Suite.AsksForAService"].Message);
        Assert.Equal(TestOutcome.TimeoutFailed, results["Suite.TimesOut"].Outcome);

        var blocked = results["Suite.Blocks"];
        Assert.Equal(TestOutcome.TimeoutFailed, blocked.Outcome);
        Assert.Contains("blocked the tick thread", blocked.Message);
        Assert.Contains("it was interrupted where it blocked", blocked.Message);
        Assert.Contains("Suite.Blocks", blocked.Stack);
        Assert.Equal(TestOutcome.Skipped, results["Suite.AfterBlocks"].Outcome);
        // Once a test blocks, the tests after it are not run and are reported as skipped, naming
        // the blocking test.
        Assert.StartsWith("not run: test Suite.Blocks did not return within 1.5 s", results["Suite.AfterBlocks"].Message);
        // A blocked tick thread leaves the harness Abandoned.
        Assert.Equal(HarnessState.Abandoned, harness.State);
    }

    [Fact]
    public void JudgementTurnsOfflineAsksIntoSkipsAndKeepsFailures()
    {
        using var harness = new KilnHarness();
        // Turning off the automatic run at start means that only the RunTest calls below run
        // tests.
        harness.Manager.SuppressAutoTests = true;
        harness.Load<FaultyMod>(new ModManifest("asker"));
        var mod = harness.Load<SuiteMod>(new ModManifest("suite"));
        harness.Step();
        // A failing body that asked for an offline feature is still reported as a skip, but the
        // message keeps the failure.
        Assert.Equal("needs the game feature weather.rain, which is off offline; the body failed: InvalidOperationException: no rain",
            harness.RunTest(mod, "Suite.AsksForAFeatureAndFails").Message);
        var unavailable = harness.RunTest(mod, "Suite.NeedsChat");
        Assert.Equal((TestOutcome.Skipped, "needs kiln.chat, which is unavailable offline (KilnUnavailableException: kiln.chat is unavailable)"),
            (unavailable.Outcome, unavailable.Message));
        // Allowing kiln.chat to be unavailable lets the test that asks for it pass.
        Assert.Equal(TestOutcome.Passed, harness.RunTest(mod, "Suite.AsksForAService", new KilnTestOptions { AllowUnavailable = ["kiln.chat"] }).Outcome);
        var twice = harness.RunTest(mod, "twice");
        // Two tests share the name "twice". The runner message reports one passing and one
        // failing, and the overall outcome is Failed.
        Assert.Equal((TestOutcome.Failed, "2 tests are named 'twice': passed; failed: InvalidOperationException: second of two"), (twice.Outcome, twice.Runner.Message));
        // An unknown test name is an argument error, not a test result.
        Assert.Throws<ArgumentException>(() => harness.RunTest(mod, "Suite.Nothing"));
        // A missed lookup cached by the mod is looked up again in the next test.
        Assert.Equal(TestOutcome.Skipped, harness.RunTest(mod, "MissCache.LooksOnce").Outcome);
        // The lookup cached by LooksOnce does not carry over, so LooksAgain asks again and is
        // skipped.
        Assert.Equal("needs kiln.items, which the test kit does not fake; the body passed", harness.RunTest(mod, "MissCache.LooksAgain").Message);
        // A dependency's asks count: asker asks for kiln.items at each step.
        Assert.Equal(TestOutcome.Passed, harness.RunTest(mod, "Suite.Passes").Outcome);
        var dependent = harness.Load<SuiteMod>(new ModManifest("dependent").DependsOn("asker"));
        // dependent depends on asker, and asker asks for kiln.items at each step. That ask counts
        // against the dependent's test and turns it into a skip.
        Assert.Equal("needs kiln.items, which the test kit does not fake; the body passed", harness.RunTest(dependent, "Suite.Passes").Message);
    }

    [Fact]
    public void RunTestWaitsForTheAutoTestsStartedWithTheServer()
    {
        using var harness = new KilnHarness();
        var mod = harness.Load<SuiteMod>(new ModManifest("suite"));
        harness.Step();
        Assert.Equal(TestOutcome.Passed, harness.RunTest(mod, "Suite.Passes").Outcome);
        // The automatic tests started with the server logged their summary, and RunTest waited for
        // them.
        Assert.True(harness.HasLog("tests of suite: "));
    }

    [Fact]
    public void SessionSharesAHarnessAndRebuildsItAfterABlockingTest()
    {
        // The setup loads the mod once per harness, and every Run uses that same harness until one
        // blocks.
        using var session = new KilnTestSession(h => h.Load<SuiteMod>(new ModManifest("blocker")), options: Quick);
        Assert.Equal(TestOutcome.Passed, session.Run("Suite.Passes").Outcome);
        var first = session.Harness;
        Assert.Equal(TestOutcome.Failed, session.Run("Suite.Fails").Outcome);
        // An ordinary failure keeps the same harness.
        Assert.Same(first, session.Harness);
        Assert.Equal(TestOutcome.TimeoutFailed, session.Run("Suite.Blocks").Outcome);
        var rebuilt = session.Run("Suite.Passes");
        Assert.Equal(TestOutcome.Passed, rebuilt.Outcome);
        // The run after the block gets a fresh harness and load, and a note says why.
        Assert.StartsWith("ran on a fresh harness and a fresh load: the previous one was stopped (test Suite.Blocks", Assert.Single(rebuilt.Notes));
        Assert.Equal(2, session.HarnessCount);
        Assert.NotSame(first, session.Harness);
        // The abandoned harness was disposed when the session replaced it.
        Assert.Equal(HarnessState.Disposed, first!.State);
    }

    [Fact]
    public void FailedOrBlockedSetupFailsEveryRun()
    {
        using (var session = new KilnTestSession(h => h.Load<SuiteMod>(new ModManifest("suite").DependsOn("absent"))))
        {
            var error = Assert.Throws<InvalidOperationException>(() => session.Run("Suite.Passes"));
            Assert.StartsWith("the suite's setup failed: ModLoadException: mod suite did not load (failed): needs mod absent", error.Message);
            Assert.Contains("Kiln's warnings and errors:", error.Message);
            // The failed setup is not retried: the second run gives the same message and no new
            // harness is built.
            Assert.Equal(error.Message, Assert.Throws<InvalidOperationException>(() => session.Run("Suite.Passes")).Message);
            Assert.Equal(1, session.HarnessCount);
        }
        using (var session = new KilnTestSession(h =>
               {
                   // The setup blocks the tick thread forever, so the 300 ms SetupTimeout
                   // interrupts it.
                   h.Run(() => Thread.Sleep(Timeout.Infinite));
                   return h.Mod("none");
               }, options: new KilnTestOptions { SetupTimeout = TimeSpan.FromMilliseconds(300) }))
        {
            var error = Assert.Throws<InvalidOperationException>(() => session.Run("Suite.Passes"));
            Assert.StartsWith("the suite's setup blocked the tick thread for more than 0 s and was interrupted where it blocked", error.Message);
        }
    }

    [Fact]
    public void CoverageNamesEveryUnfakedServiceOffline()
    {
        var rows = Coverage.All;
        Assert.Equal("Mod loading and reload", rows[0].Area);
        var runner = rows.ToList().FindIndex(r => r.Area == "[KilnTest] tests");
        // The rows after the "[KilnTest] tests" row are the offline services.
        var offline = rows.Skip(runner + 1).ToList();
        // Each of these rows is Unavailable and has one capability, named like its area.
        Assert.All(offline, r => Assert.Equal((CoverageKind.Unavailable, r.Area), (r.Kind, Assert.Single(r.Capabilities))));
        // The offline rows list every service name except the three the kit fakes, in ordinal
        // order.
        Assert.Equal(ServiceNames.All.Except(["kiln.players", "kiln.saves", "kiln.net"]).Order(StringComparer.Ordinal), offline.Select(r => r.Area));
    }
}
