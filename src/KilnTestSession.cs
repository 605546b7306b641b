using Kiln.Testing;

namespace Kiln.TestKit;

/// <summary>
/// Options for <see cref="KilnTestSession"/> and <see cref="KilnTestResult"/>
/// </summary>
public sealed class KilnTestOptions
{
    public static KilnTestOptions Default { get; } = new();

    /// <summary>
    /// How long the suite can wait for the tick thread to recover after a test timed out, before
    /// the session gives up on it and rebuilds the fixture, and how long a test with its own
    /// <see cref="KilnHarnessOptions.TestTimeout"/> waits to take the thread back in. A timed-out
    /// call task is not cancellable, so something has to stop waiting for it.
    /// </summary>
    /// <remarks>
    /// 2 s default: long enough that a test which is merely slow passes, short enough that a
    /// wedged tick thread costs a suite a few seconds rather than every test after it.
    /// </remarks>
    public TimeSpan WatchdogGrace { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long setup can run on the tick thread. Beyond this Kiln is assumed to have blocked the
    /// game, the harness is stopped, and the suite fails with Kiln's log attached.
    /// </summary>
    /// <remarks>
    /// 1 minute default: much longer than any honest setup, which loads mods and spawns nothing.
    /// A test's own <see cref="KilnHarnessOptions.CallTimeout"/> still applies to each call inside.
    /// </remarks>
    public TimeSpan SetupTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Call sites a suite expects to have no backend: they are written to run under <c>dotnet run</c>.</summary>
    public IReadOnlyCollection<string> AllowUnavailable { get; init; } = [];
}

/// <summary>One test's outcome: Kiln's words for it, the runner's result, and Kiln's log lines</summary>
public sealed record KilnTestResult(
    string Name,
    TestOutcome Outcome,
    TimeSpan Duration,
    string Message,
    string Stack,
    IReadOnlyList<string> Unavailable)
{
    /// <summary>The runner's result for the test</summary>
    public TestResult Runner { get; init; } = null!;

    /// <summary>
    /// The lines Kiln wrote while this test ran, warnings and errors included even when the mod
    /// broke them deliberately: a test asserting on what Kiln said needs to see them.
    /// </summary>
    public IReadOnlyList<LogLine> Log { get; init; } = [];

    /// <summary>What the fixture did before this test: the harness restarting mid-run, the world rebuilt</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
}

/// <summary>
/// A harness that outlives the xUnit tests that use it, with a mod already loaded.
/// <para>
/// The session builds one harness on the first test, runs the setup on it once, and binds each
/// test to it; a harness a test left abandoned is replaced by a fresh one. Dispose the session
/// once when the suite finishes.
/// </para>
/// </summary>
public sealed class KilnTestSession : IDisposable
{
    private readonly Func<KilnHarness, ModHandle> _setup;

    private readonly Func<KilnHarnessOptions> _harnessOptions;
    private readonly KilnTestOptions _options;
    private KilnHarness? _harness;
    private ModHandle? _mod;
    /// <summary>
    /// Once set, every later Run throws with this message, so a broken setup fails each remaining
    /// test at once and is never tried again.
    /// </summary>
    private string? _setupFailure;
    /// <summary>
    /// Text added to the next result's notes once the abandoned harness has been retired, so the
    /// test that runs on the fresh harness reports why it was rebuilt.
    /// </summary>
    private string? _restartNote;
    private bool _disposed;


    public KilnTestSession(
        Func<KilnHarness, ModHandle> setup,
        Func<KilnHarnessOptions>? harnessOptions = null,
        KilnTestOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(setup);
        _setup = setup;
        _harnessOptions = harnessOptions ?? (() => new KilnHarnessOptions());
        _options = options ?? KilnTestOptions.Default;
    }

    /// <summary>
    /// The harness the next test will run on; null until a test has run. Exposed for assertions
    /// outside the mod: what Kiln has exposed, what it wrote.
    /// </summary>
    public KilnHarness? Harness => _harness;

    /// <summary>How many times a harness has been built this suite: 1 unless tests timed out and the session rebuilt it</summary>
    public int HarnessCount { get; private set; }

    /// <summary>What <see cref="Dispose"/> could not clean up, for the suite to surface; null when it all went</summary>
    public string? DisposeError { get; private set; }

    /// <summary>Run <paramref name="name"/> on the shared harness</summary>
    public KilnTestResult Run(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // A disposed session has no harness left to give out, and Retire has already cleared it.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_setupFailure != null)
        {
            throw new InvalidOperationException(_setupFailure);
        }

        // An abandoned harness cannot be reused: retire it, so this test runs on a fresh harness
        // with a fresh load.
        if (_harness is { State: HarnessState.Abandoned } degraded)
        {
            _restartNote = $"ran on a fresh harness and a fresh load: the previous one was stopped ({degraded.TickThread.AbandonReason})";
            Retire();
        }

        // The first test, and the first test after a retirement, pays for a build and a setup; the
        // tests after it reuse that harness.
        _harness ??= Start();
        // The restart note goes to this result only; the tests after it ran on the same harness.
        var notes = _restartNote == null ? [] : new[] { _restartNote };
        _restartNote = null;
        // _mod is set whenever _harness is: Start assigns both or throws, and Retire clears both.
        return _harness.RunCore(_mod!.Id, name, _options, notes);
    }

    /// <summary>
    /// Build a harness, run the setup to load the mod, boot it, and step until the world runs.
    /// Auto tests are suppressed: the session runs each test by name.
    /// </summary>
    /// <remarks>
    /// A watchdog with <see cref="KilnTestOptions.SetupTimeout"/> covers it: otherwise a single mod
    /// that blocks in setup turns the remaining tests of the suite into a spin with no diagnostics,
    /// while xUnit's outer watchdog just reports them as slow.
    /// </remarks>
    private KilnHarness Start()
    {
        var harness = new KilnHarness(_harnessOptions());
        // Counted before the setup runs, so a failed setup still counts as one build.
        HarnessCount++;
        _harness = harness; // so a failed setup retires it
        // Auto tests are switched off before setup loads the mod, so none run during boot and each
        // test runs only when Run names it.
        harness.Manager.SuppressAutoTests = true;

        var watchdog = new Watchdog
        {
            Budget = _options.SetupTimeout,
            Subject = "the suite's setup",
        };
        // Assigned before the setup is called, so a setup that blocks the tick thread is stopped
        // after SetupTimeout instead of hanging the suite.
        harness.TickThread.Watchdog = watchdog;
        try
        {
            _mod = _setup(harness) ?? throw new InvalidOperationException("the setup returned no mod");
            harness.Boot();
            // Only a harness still starting is told its world runs; ten steps is the cap on
            // waiting for it to reach Running.
            if (harness.State == HarnessState.Starting)
            {
                harness.ReportWorldRunning();
                harness.StepUntil(() => harness.State == HarnessState.Running, 10);
            }
            return harness;
        }
        catch (Exception ex)
        {
            // A Stopped record means the watchdog ended the setup, so the message reports a
            // timeout and not the exception the stop caused.
            var stopped = watchdog.Stopped;
            _setupFailure = stopped is null
                ? $"the suite's setup failed: {ex.GetType().Name}: {ex.Message}"
                : $"the suite's setup blocked the tick thread for more than {_options.SetupTimeout.TotalSeconds:0} s and was {stopped.How}"
                    + (stopped.Stack == null ? "" : "\n" + stopped.Stack);
            // Warning and worse: this relies on the log levels ordering so that more severe levels
            // compare lower.
            var lines = harness.Logs.Where(l => l.Level <= LogLevel.Warning).Select(l => l.ToString()).ToList();
            if (lines.Count > 0)
            {
                _setupFailure += "\nKiln's warnings and errors:\n" + string.Join("\n", lines);
            }
            // Retire runs before the throw, so the broken harness is disposed and the next Run
            // throws _setupFailure without building again.
            Retire();
            throw new InvalidOperationException(_setupFailure, ex);
        }
        finally
        {
            // An abandoned or disposed harness is not touched here; it has stopped already or been
            // retired.
            if (harness.State is not (HarnessState.Abandoned or HarnessState.Disposed))
            {
                // The setup watchdog must not keep running into the tests.
                harness.TickThread.Watchdog = null;
            }
        }
    }

    /// <summary>
    /// Dispose of the current harness and forget it and its mod: the next test gets a fresh one.
    /// What the disposal throws is kept in <see cref="DisposeError"/>.
    /// </summary>
    private void Retire()
    {
        var old = _harness;
        _harness = null;
        _mod = null; // the mod was unloaded with its harness; the next setup loads a fresh one
        if (old == null)
        {
            return;
        }
        try
        {
            old.Dispose();
        }
        catch (Exception ex)
        {
            DisposeError = ex.Message;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before Retire, so a Dispose that throws still leaves the session marked disposed.
        _disposed = true;
        Retire();
    }
}
