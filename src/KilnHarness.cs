using System.Globalization;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Kiln.Host;
using Kiln.Testing;

namespace Kiln.TestKit;

/// <summary>A real Kiln server in this process, with no game attached.</summary>
/// <remarks>
/// The harness keeps a server folder under the temp directory (KilnPaths.Root points at its
/// kiln folder), loads mods copied into it, and lets you step the server by hand. Harnesses
/// serialize through one gate and own this process's Kiln state while they live, so dispose
/// the old one before making the next.
/// </remarks>
public sealed class KilnHarness : IDisposable
{
    /// <summary>One harness at a time in this process: Kiln's statics belong to one server.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static string _aliveSince = "";
    private static long _serial;

    private readonly KilnHarnessOptions _options;
    private readonly TickThread _tick;
    private readonly HarnessHost _host;
    private readonly ModManager _mods;
    private readonly object _faultLock = new();
    private readonly object _logLock = new();
    private readonly List<LogLine> _lines = [];
    private readonly List<string> _staged = [];
    private readonly Dictionary<string, ModHandle> _handles = new(StringComparer.Ordinal);
    private readonly Queue<(LogLevel Level, string Text)> _gameLines = new();
    private readonly List<(LogLevel Level, string Text)> _lineBatch = new();
    private readonly HashSet<EventSubscription> _subscriptionsBefore;
    private readonly EventHandler<UnobservedTaskExceptionEventArgs> _unobserved;
    private readonly bool _keep;
    private int _disposed;
    private int _depth;
    private List<string>? _callFaults;
    private Dictionary<string, int>? _faultsBefore;

    /// <summary>Host lines that say a mod threw or faulted.</summary>
    private static readonly Regex FaultLine = new(
        @"^mod [a-z0-9][a-z0-9._-]* (threw|fault) in .+ \(\d+/\d+\): ",
        RegexOptions.CultureInvariant);

    /// <summary>Whether the current harness has had anything configured: ResetConfig skips its work otherwise.</summary>
    private static bool _configUsed;

    private StreamWriter? _logFile;

    /// <summary>The game log line that reports the world running.</summary>
    internal const string WorldRunningLine = "Switching state from LoadEcsScene to Run";

    /// <summary>The game log line that reports the game shutting down.</summary>
    internal const string ShutdownLine = "Trigger gameflow shutdown";

    /// <summary>Steps after the mods load before the server starts without the world-running line.</summary>
    private const int StartedFallbackSteps = 2450;

    /// <summary>Where the boot tick's step numbers start.</summary>
    private const ulong MenuStepBase = 1099511627776UL;

    private static ulong _bootTicks;
    private ulong _step;
    private ulong _loadStep;
    private long _virtualMs;
    private double _clock;
    private bool _modsLoaded;
    private bool _started;
    private bool _runSeen;
    private bool _stopping;
    private string? _stopRequest;

    /// <summary>Steps a test run takes back to back before it starts sleeping between them.</summary>
    internal const int FreeSteps = 50;

    static KilnHarness()
    {
        KitBackend.Install();
    }

    /// <summary>Start the server fakes.</summary>
    public KilnHarness(KilnHarnessOptions? options = null)
    {
        // A null options argument means every default.
        _options = options ?? new KilnHarnessOptions();
        // Reject a harness made on another harness's tick thread up front, with a real message:
        // the gate acquire below would otherwise time out, because harnesses run one at a time
        // and the outer one cannot release the gate until this code returns.
        if (KitBackend.Instance.Harness is { } other && other.IsTickThread)
            throw new InvalidOperationException("a KilnHarness cannot be created on another harness's tick thread: harnesses run one at a time, " +
                "and this one would wait forever for that one to end");
        // The gate is taken before any static is touched; every path below that throws releases it
        // in the catch, and Dispose releases it in its finally.
        if (!Gate.Wait(_options.WaitForOtherHarness))
            throw new TimeoutException($"another KilnHarness is still alive in this process ({_aliveSince}) after {_options.WaitForOtherHarness.TotalSeconds:0} s. " +
                "Harnesses run one at a time because Kiln's state is process-wide: dispose the other one (a `using` declaration) first.");
        try
        {
            // Kept only for the timeout message the next harness shows when this one is not
            // disposed.
            _aliveSince = $"created {DateTime.Now:HH:mm:ss.fff} on thread {Environment.CurrentManagedThreadId} '{Thread.CurrentThread.Name}'";
            // A named server folder is always kept, as is any folder when KILN_TESTKIT_KEEP is
            // exactly "1".
            _keep = _options.KeepFolder || _options.ServerDirectory != null
                || Environment.GetEnvironmentVariable("KILN_TESTKIT_KEEP") is "1";
            var temp = _options.TempDirectory ?? Path.GetTempPath();
            Interlocked.Increment(ref _serial);
            // Two harnesses never share a folder unless one is named.
            ServerDirectory = _options.ServerDirectory is { } given
                ? Path.GetFullPath(given)
                : Path.Combine(temp, $"kiln-testkit-{Guid.NewGuid():N}");
            KilnDirectory = Path.Combine(ServerDirectory, "kiln");
            // A named folder is only reused when an earlier harness left its world marker in it.
            if (_options.ServerDirectory is not null && Directory.Exists(ServerDirectory)
                && Directory.EnumerateFileSystemEntries(ServerDirectory).Any()
                && !File.Exists(Path.Combine(ServerDirectory, "savegame", "kiln-testkit-world.json")))
                throw new InvalidOperationException($"refusing nonempty server folder {ServerDirectory}: it has no savegame/kiln-testkit-world.json marker. "
                    + "Use an empty isolated test folder or a folder kept by an earlier KilnHarness, never a real game/server folder.");
            // A reused folder keeps its world and saves, but its mods folder is emptied so that
            // only mods added to this harness load.
            if (_options.ServerDirectory is not null && Directory.Exists(ModsDirectory))
                Directory.Delete(ModsDirectory, recursive: true);
            foreach (var dir in new[] { ConfigDirectory, DataDirectory, ModsDirectory, LogsDirectory, ControlDirectory, StateDirectory })
                Directory.CreateDirectory(dir);
            // The log file is opened before any host line can be written, so the first lines reach
            // the file as well as the in-memory list.
            OpenLogFile();
            // Install runs again here, and also runs in the static constructor.
            KitBackend.Install();
            KitBackend.Instance.Attach(this);
            Capabilities = new HarnessCapabilities();
            KitBackend.Instance.Capabilities.Report(
                HarnessCapabilities.HarnessOwner,
                "tick",
                CapState.Available,
                CapReason.None,
                "the harness steps the server world by hand",
                KitBackend.CapabilityOwner);
            // Statics are reset before the fakes and the manager are made, so they read the kiln
            // paths of this harness and not of the one before it.
            ResetStatics();
            _host = new HarnessHost(this);
            StartFakes();
            // Remember who is already subscribed (the test assembly may subscribe at load) so that
            // only what the mods subscribe is removed when the harness ends.
            _subscriptionsBefore = new HashSet<EventSubscription>(Events.Subscriptions, ReferenceEqualityComparer.Instance);
            // The manager is created after the subscription snapshot, so every subscription it or
            // its mods add is not in the snapshot and can be removed later.
            _mods = new ModManager(_host, ModsDirectory, DataDirectory, new ModManagerOptions
            {
                Side = ModSide.Server,
                KilnVersion = KitBackend.KilnVersion,
                KilnBuild = KilnBuild.Of(typeof(Kiln.Mod).Assembly),
                HasFeature = Game.HasFeature,
                Faults = new FaultPolicy
                {
                    Limit = Math.Max(1, _options.FaultLimit),
                    WindowSeconds = Math.Max(0, _options.FaultWindowSeconds),
                    Clock = () => Volatile.Read(ref _virtualMs) / 1000.0,
                },
                CrashReports = _options.CrashReports ? new CrashReports(
                    Path.Combine(KilnDirectory, "crash-reports"),
                    Path.Combine(LogsDirectory, "kiln.log"),
                    SystemReport, () => _mods.Describe(), _host.Log) : null,
                StateFile = Path.Combine(LogsDirectory, "mods.txt"),
                ModsJsonFile = Path.Combine(StateDirectory, "mods.json"),
                TestResultsDirectory = Path.Combine(LogsDirectory, "tests"),
                TestTimeout = _options.TestTimeout,
            });
            // The manager is installed process-wide; Dispose and the catch below only clear it
            // while it is still this one.
            ModsBackend.Current = _mods;
            // Unobserved task exceptions anywhere in the process are counted against the mods and
            // marked observed, so they do not surface again later.
            _unobserved = (_, e) =>
            {
                _mods.ReportUnobserved(e.Exception);
                e.SetObserved();
            };
            TaskScheduler.UnobservedTaskException += _unobserved;
            // The serial only names the thread, so two harnesses in a row can be told apart in a
            // dump.
            _tick = new TickThread($"kiln-testkit tick {_serial}", _options.CallTimeout);
            // One boot tick on the tick thread before the first step.
            _tick.Invoke(() => { BootServiceTick(); return 0; }, "a harness call");
            _host.Log(LogLevel.Info, $"testkit: server folder {ServerDirectory}; Kiln {KitBackend.KilnVersion} (mod API {Mods.RuntimeApiVersion}), " +
                $"no game: {ServiceNames.All.Count(n => !KitBackend.Instance.HasTable(n))} of {ServiceNames.All.Count} services unavailable (offline)");
        }
        catch
        {
            // Cleanup runs in the reverse order of the setup above. Each step checks for null
            // because the constructor may have failed before reaching it.
            if (_unobserved is not null)
                TaskScheduler.UnobservedTaskException -= _unobserved;
            // Only if this constructor is the one that set it.
            if (_mods is not null && ReferenceEquals(ModsBackend.Current, _mods))
                ModsBackend.Current = null;
            _mods?.Dispose();
            // The tick thread gets a bounded wait here, so a constructor that fails still returns.
            _tick?.Close(TimeSpan.FromSeconds(5));
            KitBackend.Instance.Detach(this);
            CloseLogFile();
            Gate.Release();
            throw;
        }
    }

    // ---- directories ------------------------------------------------------

    /// <summary>The server folder: what KILN_DIR would be.</summary>
    public string ServerDirectory { get; }

    /// <summary>KilnPaths.Root: the kiln folder whose config, data, mods and logs the harness owns.</summary>
    public string KilnDirectory { get; }

    /// <summary>The kiln folder's config folder.</summary>
    public string ConfigDirectory => Path.Combine(KilnDirectory, "config");

    /// <summary>The kiln folder's data folder.</summary>
    public string DataDirectory => Path.Combine(KilnDirectory, "data");

    /// <summary>The kiln folder's mods folder.</summary>
    public string ModsDirectory => Path.Combine(KilnDirectory, "mods");

    /// <summary>The kiln folder's logs folder.</summary>
    public string LogsDirectory => Path.Combine(KilnDirectory, "logs");

    /// <summary>The kiln folder's control folder.</summary>
    public string ControlDirectory => Path.Combine(KilnDirectory, "control");

    /// <summary>The kiln folder's state folder.</summary>
    public string StateDirectory => Path.Combine(KilnDirectory, "state");

    // ---- entering the server fiber -----------------------------------------

    /// <summary>The services the loaded mods observe available, under the current world.</summary>
    public HarnessCapabilities Capabilities { get; }

    /// <summary>Whether the caller is the harness's tick thread.</summary>
    internal bool IsTickThread => _tick?.IsCurrent ?? false;

    /// <summary>The harness's one tick thread.</summary>
    internal TickThread TickThread => _tick;

    internal ModManager Manager => _mods;

    /// <summary>
    /// Every public entry runs its work through here, so it runs on the tick thread under a fault
    /// watch and fails fast once the harness is disposed or abandoned.
    /// </summary>
    internal T Call<T>(Func<T> work, [CallerMemberName] string subject = "")
    {
        ThrowIfDisposed();
        return _tick.Invoke(() => Outer(work), subject);
    }

    internal void Call(Action work, [CallerMemberName] string subject = "")
        => Call(() => { work(); return 0; }, subject);

    private T Outer<T>(Func<T> work)
    {
        // Only the outermost call on the tick thread watches for faults; a Call made inside
        // another joins the outer watch.
        var top = _depth++ == 0;
        if (top) BeginFaultWatch();
        T result;
        try
        {
            result = work();
        }
        catch
        {
            // On an exception the watch is closed and its faults dropped, so the work's own
            // exception reaches the caller and is not replaced by a ModFaultException.
            _depth--;
            if (top) EndFaultWatch();
            throw;
        }
        _depth--;
        if (top)
        {
            var faults = EndFaultWatch();
            if (faults is not null && _options.ThrowOnModFault) throw new ModFaultException(faults);
        }
        return result;
    }

    private void BeginFaultWatch()
    {
        lock (_faultLock) _callFaults = [];
        // A snapshot of each mod's fault counter, so that only faults raised during this call are
        // counted.
        _faultsBefore = _mods.Mods.ToDictionary(m => m.Id, m => m.Faults, StringComparer.Ordinal);
    }

    private List<string>? EndFaultWatch()
    {
        List<string> faults;
        lock (_faultLock)
        {
            faults = _callFaults ?? [];
            _callFaults = null;
        }
        var before = _faultsBefore ?? new Dictionary<string, int>();
        _faultsBefore = null;
        // A mod whose fault the host already printed is not reported a second time from its counter.
        foreach (var m in _mods.Mods)
            if (m.Faults > before.GetValueOrDefault(m.Id)
                && !faults.Exists(f => f.StartsWith("mod " + m.Id + " ", StringComparison.Ordinal)))
                faults.Add($"mod {m.Id} faulted ({m.Faults} fault(s) since load): {m.LastFaultMessage}");
        // Null means no faults; the callers depend on that and not on an empty list.
        return faults.Count > 0 ? faults : null;
    }

    /// <summary>Collect host error lines that report a mod fault into the running call's fault watch.</summary>
    private void NoteHostLine(LogLevel level, string text)
    {
        // Only Error lines that match the exact "mod <id> threw|fault in ..." shape are collected;
        // other host errors never fail a call.
        if (level != LogLevel.Error || !FaultLine.IsMatch(text)) return;
        lock (_faultLock)
            _callFaults?.Add(text);
    }

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(KilnHarness));
        // An abandoned tick thread refuses all work, because its state cannot be trusted after the
        // watchdog stopped it.
        if (_tick.AbandonReason is { } reason) throw new HarnessStoppedException(reason);
    }

    // ---- console commands ---------------------------------------------------

    /// <summary>Run a command line as the server console.</summary>
    public CommandResult RunCommand(string line) => RunCommand(CommandSource.Console, line);

    /// <summary>Run a command line from the given source.</summary>
    public CommandResult RunCommand(CommandSource source, string line)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(line);
        return Call(() => Commands.Execute(source, line));
    }

    // ---- running code on the server thread ---------------------------------

    /// <summary>Run a delegate on the server's tick thread.</summary>
    public void Run(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Call(action);
    }

    /// <summary>Run a delegate on the server's tick thread and return what it returned.</summary>
    public T Run<T>(Func<T> func)
    {
        ArgumentNullException.ThrowIfNull(func);
        return Call(func);
    }

    // ---- entering a mod's context -------------------------------------------

    /// <summary>Run a delegate on the tick thread as the given mod: with its scheduler and its host access.</summary>
    public void As(ModHandle mod, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        As(mod, () => { action(); return 0; });
    }

    /// <inheritdoc cref="As(ModHandle,Action)"/>
    public T As<T>(ModHandle mod, Func<T> func)
    {
        ArgumentNullException.ThrowIfNull(mod);
        ArgumentNullException.ThrowIfNull(func);
        return Call(() => AsCore(mod.Id, func));
    }

    /// <summary>
    /// Kept out of line so the lambda that calls it does not hold the mod's types for longer than
    /// the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private T AsCore<T>(string id, Func<T> func)
    {
        // Looked up on the tick thread by id on every call, so a handle to a mod that was unloaded
        // or reloaded reaches the live instance or fails with the loader's state.
        var m = _mods.Find(id) ?? throw new InvalidOperationException($"mod {id} is not loaded ({EntryOf(id)?.State.ToString().ToLowerInvariant() ?? "unknown"})");
        if (m.Disabled) throw new InvalidOperationException($"mod {id} is disabled by the fault policy");
        var prev = SynchronizationContext.Current;
        var prevAccess = HostAccess.Current;
        // Both the synchronization context and the host access are switched, so awaits inside the
        // body resume on the mod's scheduler and host calls are credited to the mod; both are put
        // back even when the body throws.
        SynchronizationContext.SetSynchronizationContext(m.ModContext.Scheduler.SynchronizationContext);
        HostAccess.Current = m.ModContext;
        try
        {
            return func();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(prev);
            HostAccess.Current = prevAccess;
        }
    }

    private void StartFakes()
    {
        // Save state is reset before the world fake is built, because a new world reads its saves
        // when it is created.
        SavesReset.BetweenHarnesses();
        StartPlayers();
        WorldFake = new WorldFake(this, _options.WorldId);
        _host.Log(LogLevel.Info, $"testkit: world {WorldFake.Id} revision {WorldFake.Revision} ({(WorldFake.Revision == 0 ? "never saved" : "saved before")}), " +
            $"saves in {WorldFake.SaveDirectory}");
    }

    private void EndFakes()
    {
        EndPlayers();
    }

    private static void OnConfigRegistry() => _configUsed = true;

    private void ResetStatics()
    {
        // Config is set to null so it is worked out again from the new Root.
        KilnPaths.Root = KilnDirectory;
        KilnPaths.Config = null;
        ResetConfig();
        // Unsubscribing before subscribing keeps exactly one handler, however many harnesses have
        // run in this process.
        Config.RegistryChanged -= OnConfigRegistry;
        Config.RegistryChanged += OnConfigRegistry;
        Lifecycle.Phase = ServerPhase.NotStarted;
        Lifecycle.ModsLoaded = false;
        Lifecycle.StartedAtStep = 0;
        GameLanguageSource.ResetForTests();
        ServiceTick.HostDriven = true;
        ReloadPermissionsIfLoaded();
    }

    /// <summary>
    /// Reset the config stores, but only when this harness used config. The world config's
    /// directory provider survives the reset.
    /// </summary>
    private static void ResetConfig()
    {
        // If no harness used config since the last reset, there is nothing to clear.
        if (!_configUsed) return;
        _configUsed = false;
        // The world config's directory provider is set up by Kiln.Saves' module constructor;
        // running it here makes the provider exist before the reset, so it can be saved and put
        // back.
        if (WorldConfigs.DirectoryProvider is null)
        {
            try
            {
                if (Type.GetType("Kiln.SavesRuntime, Kiln.Saves") is { } saves)
                    RuntimeHelpers.RunModuleConstructor(saves.Module.ModuleHandle);
            }
            catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or TypeLoadException)
            {
                // Kiln.Saves is not there: no provider to keep.
            }
        }
        var provider = WorldConfigs.DirectoryProvider;
        // Reset clears the provider along with the stores, so it is put back on the next line.
        Config.Reset();
        WorldConfigs.DirectoryProvider = provider;
    }

    /// <summary>Re-read the permissions when the Kiln.Permissions assembly is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ReloadPermissionsIfLoaded()
    {
        // The check is by name so that this method never loads Kiln.Permissions itself. The call
        // is in a separate NoInlining method so the type is only resolved once the assembly is
        // known to be present.
        if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Kiln.Permissions"))
            ReloadPermissions();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ReloadPermissions() => Kiln.Permissions.Permissions.Reload();

    private string SystemReport() =>
        $"Kiln.TestKit (no game): Kiln {KitBackend.KilnVersion}, mod API {Mods.RuntimeApiVersion}\n.NET: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}\n"
        + $"Process: pid {Environment.ProcessId}, step {CurrentStep}, phase {Lifecycle.Phase}\n";

    /// <summary>Stop the mods and the server, then restore Kiln's process-wide state. Closes the log file.</summary>
    public void Dispose()
    {
        // Only the first Dispose does the work; later calls return at once and do not release the
        // gate a second time.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Exception? thrown = null;
        try
        {
            // An abandoned tick thread cannot run the stop, so the stop and the thread close are
            // skipped and the mods are retired from this thread.
            if (_tick.AbandonReason is null)
            {
                var prev = _tick.Watchdog;
                // The stop gets its own watchdog budget, StopTimeout, so a slow OnUnload is
                // stopped just as a stuck test would be; the old watchdog is put back afterwards.
                _tick.Watchdog = new Watchdog { Budget = _options.StopTimeout, Subject = "the server stop" };
                try
                {
                    _tick.Invoke(() => { ShutDown(); return 0; }, "a harness call");
                }
                catch (Exception ex)
                {
                    // A failed stop is held back until the cleanup below has finished and the gate
                    // is released, then thrown wrapped.
                    thrown = ex;
                }
                finally
                {
                    _tick.Watchdog = prev;
                }
                // The stop's watchdog may have abandoned the thread, so this is checked again.
                if (_tick.AbandonReason is null)
                    _tick.Close(TimeSpan.FromSeconds(10));
            }
            if (_tick.AbandonReason is not null)
                RetireAbandoned();
            TaskScheduler.UnobservedTaskException -= _unobserved;
            // The manager is disposed only after the tick thread has ended or been retired, so no
            // step can run against a disposed manager.
            _mods.Dispose();
            EndFakes();
            RemoveTestSubscriptions();
            // Only if this harness's manager is still installed.
            if (ReferenceEquals(ModsBackend.Current, _mods)) ModsBackend.Current = null;
            Lifecycle.Phase = ServerPhase.NotStarted;
            Lifecycle.ModsLoaded = false;
            Lifecycle.StartedAtStep = 0;
            GameLanguageSource.ResetForTests();
            Capabilities.Clear();
            KitBackend.Instance.Capabilities.Withdraw(HarnessCapabilities.HarnessOwner, "tick");
            ResetConfig();
            KilnPaths.Root = null;
            KilnPaths.Config = null;
            KitBackend.Instance.Detach(this);
            CloseLogFile();
            // A folder that cannot be deleted is left in the temp directory; this never fails
            // Dispose.
            if (!_keep)
            {
                try { Directory.Delete(ServerDirectory, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* leave the temp folder */ }
            }
        }
        finally
        {
            Gate.Release();
        }
        if (thrown is not null) throw new InvalidOperationException("the harness did not stop cleanly: " + thrown.Message, thrown);
    }

    private void RemoveTestSubscriptions()
    {
        foreach (var s in Events.Subscriptions)
        {
            // Mod subscriptions belong to the manager, and subscriptions made before the harness
            // belong to the test assembly; neither is removed here.
            if (s.Mod is not null || _subscriptionsBefore.Contains(s)) continue;
            var name = s.Handler.Method.Module.Assembly.GetName().Name ?? "";
            // Subscriptions from the framework's own Kiln.* assemblies stay; those from
            // Kiln.*.Tests or Kiln.*.Test assemblies and from any other assembly are removed.
            if (name.StartsWith("Kiln.", StringComparison.Ordinal) && !name.EndsWith(".Tests", StringComparison.Ordinal) && !name.EndsWith(".Test", StringComparison.Ordinal)) continue;
            Events.Remove(s);
        }
    }

    /// <summary>The game language the mods see: unset, Game.Language.</summary>
    public string Language
    {
        get => _language ?? Game.Language;
        set
        {
            ArgumentException.ThrowIfNullOrEmpty(value);
            ThrowIfDisposed();
            // The normalized tag is captured in the closure, so the override keeps returning this
            // value even after _language changes.
            var tag = ModLocale.Normalize(value);
            _language = tag;
            GameLanguageSource.Override = () => tag;
        }
    }
    private string? _language;

    /// <summary>Everything the harness's host has written, in order.</summary>
    public IReadOnlyList<LogLine> Logs
    {
        get { lock (_logLock) return _lines.ToArray(); }
    }

    /// <summary>What one mod wrote.</summary>
    public IReadOnlyList<LogLine> LogsOf(string modId)
    {
        ArgumentNullException.ThrowIfNull(modId);
        lock (_logLock) return _lines.Where(l => l.ModId == modId).ToArray();
    }

    private long _logSequence;

    /// <summary>What one mod wrote.</summary>
    public IReadOnlyList<LogLine> LogsOf(ModHandle mod) => LogsOf(mod.Id);

    /// <summary>Lines containing text, optionally only one mod's.</summary>
    public IReadOnlyList<LogLine> FindLogs(string text, string? modId = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        lock (_logLock) return _lines.Where(l => (modId is null || l.ModId == modId) && l.Text.Contains(text, StringComparison.Ordinal)).ToArray();
    }

    /// <summary>True if some line contains text.</summary>
    public bool HasLog(string text, string? modId = null) => FindLogs(text, modId).Count > 0;

    /// <summary>All lines as text, for a failing assertion.</summary>
    public string DumpLogs()
    {
        lock (_logLock) return string.Join("\n", _lines);
    }

    /// <summary>Record one log line, write it to the log file and pass it to the options' sink.</summary>
    internal void Capture(LogLevel level, string source, string text)
    {
        LogLine line;
        lock (_logLock)
        {
            // Numbered and stamped under the lock, so the sequence numbers increase in the same
            // order as the list and a mark taken later selects exactly the lines after it.
            line = new LogLine(++_logSequence, Volatile.Read(ref _step), level, source, text);
            _lines.Add(line);
            try
            {
                _logFile?.WriteLine($"{DateTime.UtcNow.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)} {line}");
            }
            catch (IOException) { /* the log file on disk is best-effort; the in-memory lines are the contract */ }
        }
        // The sink is called outside the lock, so a slow or re-entrant sink cannot block other
        // writers.
        _options.LogSink?.Invoke(line);
    }

    private void OpenLogFile()
    {
        // Shared read/write/delete: others may read the file while the harness writes it.
        try
        {
            // FileMode.Create truncates the kiln.log of a reused folder. A file that cannot be
            // opened leaves only the in-memory log.
            _logFile = new StreamWriter(new FileStream(Path.Combine(LogsDirectory, "kiln.log"),
                FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete)) { AutoFlush = true };
        }
        catch (IOException)
        {
            _logFile = null;
        }
    }

    private void CloseLogFile()
    {
        lock (_logLock)
        {
            _logFile?.Dispose();
            _logFile = null;
        }
    }

    // ---- mods -------------------------------------------------------------

    /// <summary>Add a mod to the server: the harness copies the assembly's file (and its kiln.mod.json, private dependencies, runtime folder and locales), then loads it.</summary>
    /// <remarks>
    /// Once the mods are loaded the mod is hot-loaded right away. Before that it is staged, and
    /// the first step loads it.
    /// </remarks>
    public ModHandle Load<TMod>(ModManifest? manifest = null) where TMod : Mod
    {
        ThrowIfDisposed();
        var entryType = typeof(TMod);
        var assembly = entryType.Assembly;
        // A mod loaded from memory has no file to copy.
        if (string.IsNullOrEmpty(assembly.Location))
            throw new InvalidOperationException(assembly.GetName().Name + " was not loaded from a file: the harness copies the mod's files");
        // Location was checked as non-empty above, so there is a directory to take.
        var source = Path.GetDirectoryName(assembly.Location)!;
        var name = assembly.GetName().Name!;
        var dll = name + ".dll";
        var fromSharedManifest = false;
        JsonObject manifestJson;
        if (manifest is not null)
        {
            manifestJson = (JsonObject)JsonNode.Parse(manifest.ToJson(dll, entryType.FullName!))!;
        }
        else
        {
            // A mod's own manifest is named by its dll: Content.X.dll is described by Content.X.kiln.mod.json.
            // The shared kiln.mod.json is accepted only when its entryAssembly is this dll.
            var perMod = Path.Combine(source, name + ".kiln.mod.json");
            var shared = Path.Combine(source, "kiln.mod.json");
            string manifestPath;
            if (File.Exists(perMod))
                manifestPath = perMod;
            else if (File.Exists(shared) && EntryOfFile(shared) is { } entry && string.Equals(entry, dll, StringComparison.OrdinalIgnoreCase))
            {
                manifestPath = shared;
                fromSharedManifest = true;
            }
            else
                throw new FileNotFoundException(
                    $"no manifest for {name}: pass a ModManifest, or put {name}.kiln.mod.json next to {dll} (or a kiln.mod.json whose entryAssembly is {dll}) in {source}");
            manifestJson = JsonNode.Parse(File.ReadAllText(manifestPath), documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            }) as JsonObject ?? throw new InvalidDataException(manifestPath + ": the manifest must be one JSON object");
            // A manifest must describe this assembly and type, not merely be rewritten to them.
            if (manifestJson["entryAssembly"] is { } declared && !string.Equals(declared.ToString(), dll, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{manifestPath}: entryAssembly is {declared}, but {entryType.FullName} is in {dll}");
            // entryAssembly is overwritten even when it is absent, so the copied manifest always
            // names the dll that is copied.
            manifestJson["entryAssembly"] = dll;
            if (manifestJson["entryType"] is { } declaredType && declaredType.ToString() != entryType.FullName)
                throw new InvalidDataException($"{manifestPath}: entryType is {declaredType}, not {entryType.FullName}");
            manifestJson["entryType"] = entryType.FullName;
        }
        // Without an id in the manifest, the id is the assembly name in lower case.
        var id = manifestJson["id"]?.ToString() is { Length: > 0 } declaredId ? declaredId : name.ToLowerInvariant();
        var folder = NewModFolder(id);
        // The manifest is written under the shared name kiln.mod.json, whichever file it was read
        // from.
        File.WriteAllText(Path.Combine(folder, "kiln.mod.json"), manifestJson.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        CopyAssembly(Path.Combine(source, dll), folder);
        foreach (var dependency in PrivateDependencies(source, Path.Combine(source, dll)))
            CopyAssembly(dependency, folder);
        var runtimeFolder = Path.Combine(source, name + ".mod");
        if (Directory.Exists(runtimeFolder))
            CopyTree(runtimeFolder, folder);
        // Locales: the manifest's folder, else <name>.locales, else the shared locales folder
        // when the shared kiln.mod.json described this mod.
        var localesFrom = manifest?.LocalesDirectory
            ?? (Directory.Exists(Path.Combine(source, name + ".locales")) ? Path.Combine(source, name + ".locales")
                : fromSharedManifest ? Path.Combine(source, "locales") : null);
        if (localesFrom is not null && Directory.Exists(localesFrom))
            CopyTree(localesFrom, Path.Combine(folder, "locales"));
        return Admit(id, folder);
    }

    /// <summary>Add a mod from a folder laid out like a release: the folder is copied whole, except .deps.json and .runtimeconfig.json files and top-level Kiln.* files the manifest does not name as its entryAssembly or exports.</summary>
    /// <remarks>Once the mods are loaded the mod is hot-loaded; before that it is staged like Load's.</remarks>
    public ModHandle LoadFolder(string path)
    {
        ThrowIfDisposed();
        var source = Path.GetFullPath(path);
        if (!Directory.Exists(source))
            throw new DirectoryNotFoundException("no mod folder " + source);
        var manifestPath = Path.Combine(source, "kiln.mod.json");
        if (!File.Exists(manifestPath))
            throw new FileNotFoundException(source + " has no kiln.mod.json", manifestPath);
        var manifestText = File.ReadAllText(manifestPath);
        var doc = JsonNode.Parse(manifestText, documentOptions: new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        }) as JsonObject;
        var id = doc?["id"]?.ToString() is { Length: > 0 } folderId ? folderId : Path.GetFileName(source);
        // Keep the Kiln.* files the manifest names: the entry assembly and the exports.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (doc?["entryAssembly"]?.ToString() is { } entryAssembly) keep.Add(entryAssembly);
        if (doc?["exports"] is JsonArray declaredExports)
            foreach (var e in declaredExports)
                if (e?.ToString() is { } export) keep.Add(export);
        var folder = NewModFolder(id);
        CopyTree(source, folder, take: file =>
        {
            var fileName = Path.GetFileName(file);
            if (fileName.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase))
                return false;
            // Only top-level Kiln.* files are filtered; Kiln.* files in subfolders and every file
            // that is not Kiln.* are copied.
            if (!fileName.StartsWith("Kiln.", StringComparison.Ordinal) || Path.GetDirectoryName(file) != source) return true;
            var dllName = Path.GetFileNameWithoutExtension(fileName);
            return keep.Contains(dllName + ".dll");
        });
        return Admit(id, folder);
    }

    /// <summary>The harness's handle for an added mod.</summary>
    public ModHandle Mod(string id)
    {
        lock (_handles) return _handles.TryGetValue(id, out var handle) ? handle : throw new KeyNotFoundException("the harness has no mod " + id);
    }

    /// <summary>Stop a mod and unload its context, then optionally run a collection and check the context left the loader.</summary>
    public void Unload(ModHandle mod, bool checkCollected = true)
    {
        ArgumentNullException.ThrowIfNull(mod);
        var id = mod.Id;
        Call(() =>
        {
            var result = UnloadCore(id);
            if (!result.Ok) throw new InvalidOperationException(result.Message);
            if (checkCollected) CheckCollected();
        });
    }

    /// <summary>Stop the mod and load it again, then optionally check the old context was collected.</summary>
    public ModHandle Reload(ModHandle mod, bool checkCollected = true)
    {
        ArgumentNullException.ThrowIfNull(mod);
        var id = mod.Id;
        Call(() =>
        {
            var result = ReloadCore(id);
            if (!result.Ok) throw new ModLoadException(id, EntryOf(id)?.State ?? ModState.Failed, Explain(result.Message));
            if (checkCollected) CheckCollected();
        });
        return mod;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ModOperationResult UnloadCore(string id)
    {
        if (!_modsLoaded)
            throw new InvalidOperationException("mod " + id + " is not loaded yet: the server loads its mods at the first step");
        return _mods.Execute(ModOperation.Unload, id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ModOperationResult ReloadCore(string id)
    {
        if (!_modsLoaded)
            throw new InvalidOperationException("mod " + id + " is not loaded yet: the server loads its mods at the first step");
        return _mods.Execute(ModOperation.Reload, id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ModOperationResult HotLoadCore(string folder)
        => _mods.Execute(ModOperation.Load, folder);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckCollected()
    {
        if (_mods.CollectAndCountLeaks(out var leaks) > 0) throw new ModLeakException(leaks);
    }

    private ModHandle Admit(string id, string dir)
    {
        var handle = new ModHandle(this, id, dir);
        // The handle is registered before the load, so a load that fails still leaves it findable
        // through Mod(id).
        lock (_handles) _handles[id] = handle;
        Call(() =>
        {
            // Before the first step a mod is only staged: the loading step loads everything in the
            // mods folder, and ThrowIfStagedFailed reports on the staged ids.
            if (!_modsLoaded) { _staged.Add(id); return; }
            var result = HotLoadCore(Path.GetFileName(dir));
            if (!result.Ok) throw new ModLoadException(id, EntryOf(id)?.State ?? ModState.Failed, Explain(result.Message));
        });
        return handle;
    }

    private void ThrowIfStagedFailed()
    {
        // A staged id that the loader has no entry for, or whose entry is not loaded, counts as
        // failed.
        var failed = _staged.Select(id => (id, e: EntryOf(id))).Where(x => x.e is not { IsLoaded: true }).ToList();
        // Cleared before throwing, so a failure is reported once and not again on a later step.
        _staged.Clear();
        if (failed.Count == 0) return;
        if (failed.Count == 1)
            throw new ModLoadException(failed[0].id, failed[0].e?.State ?? ModState.Failed, Explain(failed[0].e?.Error ?? "the loader never saw it"));
        throw new ModLoadException(string.Join(", ", failed.Select(f => f.id)), ModState.Failed,
            string.Join("; ", failed.Select(f => f.id + ": " + Explain(f.e?.Error ?? "the loader never saw it"))));
    }

    /// <summary>The loader's "needs feature X" reason, with why each feature is unavailable.</summary>
    private string Explain(string reason)
    {
        var at = reason.IndexOf("needs feature", StringComparison.Ordinal);
        if (at < 0) return reason;
        // A plural "s" goes, then the spaces. For "needs features a, b, unavailable" this gives
        // names "a, b" and the text "(why a why b)" is added.
        var names = reason[(at + "needs feature".Length)..];
        names = (names.StartsWith('s') ? names[1..] : names).TrimStart(' ');
        var end = names.IndexOf(", unavailable", StringComparison.Ordinal);
        if (end >= 0) names = names[..end];
        var whys = names.Split(", ", StringSplitOptions.RemoveEmptyEntries).Select(f => Capabilities.Why(f.Trim()));
        return reason + " (" + string.Join(" ", whys) + ")";
    }

    /// <summary>The loader's entry for one mod id.</summary>
    internal ModEntry? EntryOf(string id) => ((IModsBackend)_mods).Get(id);

    /// <summary>The loaded mod itself; throws with the loader's state when it is not running.</summary>
    internal LoadedMod LiveOf(string id)
    {
        return _mods.Find(id)
            ?? throw new InvalidOperationException($"mod {id} is not running ({EntryOf(id)?.State.ToString().ToLowerInvariant() ?? "waiting for the first step"})");
    }

    private string NewModFolder(string id)
    {
        // The id names the folder as written: one that holds a separator or is "." or ".." is refused.
        foreach (var character in id)
            if (character is '/' or '\\' || character == Path.DirectorySeparatorChar || id is "." or "..")
                throw new ArgumentException($"mod id '{id}' cannot name a folder", nameof(id));
        lock (_handles)
            if (_handles.ContainsKey(id)) throw new InvalidOperationException($"the harness already has a mod {id}");
        var folder = Path.Combine(ModsDirectory, id);
        // A folder left by an earlier harness under the same id is refused rather than
        // overwritten.
        if (Directory.Exists(folder)) throw new InvalidOperationException($"kiln/mods/{id} exists already");
        return Directory.CreateDirectory(folder).FullName;
    }

    /// <summary>The entryAssembly a kiln.mod.json declares, if it says so and is readable.</summary>
    private static string? EntryOfFile(string manifest)
    {
        try
        {
            return (JsonNode.Parse(File.ReadAllText(manifest), documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            }) as JsonObject)?["entryAssembly"]?.ToString();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrite: a dependency that two roots reach is copied once for each; the later copy wins.
    /// </summary>
    private static void CopyAssembly(string dll, string dir)
    {
        File.Copy(dll, Path.Combine(dir, Path.GetFileName(dll)), overwrite: true);
        var pdb = Path.ChangeExtension(dll, ".pdb");
        if (File.Exists(pdb)) File.Copy(pdb, Path.Combine(dir, Path.GetFileName(pdb)), overwrite: true);
    }

    private static void CopyTree(string from, string to, Func<string, bool>? take = null)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
            if (take?.Invoke(file) ?? true)
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.EnumerateDirectories(from))
            CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)), take);
    }

    /// <summary>The entry's dependencies that sit beside it, transitively: Kiln.Api and Kiln.* assemblies the host has are left out.</summary>
    private static List<string> PrivateDependencies(string folder, string entry)
    {
        var hostFolder = Path.GetDirectoryName(typeof(ModManager).Assembly.Location) ?? "";
        var found = new List<string>();
        // The entry is counted as visited, so a reference cycle back to it does not copy it twice.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFileNameWithoutExtension(entry),
        };
        var queue = new Queue<string>([entry]);
        while (queue.Count > 0)
        {
            foreach (var dependency in References(queue.Dequeue()))
            {
                if (!visited.Add(dependency)) continue;
                // Kiln.Api is never copied: the mod must share the host's copy.
                if (dependency == "Kiln.Api") continue;
                // Other Kiln.* assemblies are left out only when the host folder has them;
                // otherwise the sibling next to the mod is copied.
                if (dependency.StartsWith("Kiln.", StringComparison.Ordinal)
                    && File.Exists(Path.Combine(hostFolder, dependency + ".dll"))) continue;
                var sibling = Path.Combine(folder, dependency + ".dll");
                if (!File.Exists(sibling)) continue;
                found.Add(sibling);
                queue.Enqueue(sibling);
            }
        }
        return found;
    }

    private static IEnumerable<string> References(string dll)
    {
        using var stream = File.OpenRead(dll);
        using var reader = new PEReader(stream);
        // A file with no metadata has no references to follow.
        if (!reader.HasMetadata) return [];
        var md = reader.GetMetadataReader();
        return md.AssemblyReferences
            .Select(h => md.GetString(md.GetAssemblyReference(h).Name))
            .ToList();
    }

    // ---- players ----------------------------------------------------------

    /// <summary>The fake player list.</summary>
    internal PlayersFake? PlayersFake { get; private set; }

    /// <summary>The player list, erroring clearly once the harness is disposed.</summary>
    internal PlayersFake PlayersFakeOrThrow
    {
        get
        {
            ThrowIfDisposed();
            return PlayersFake ?? throw new InvalidOperationException("the harness has no players yet");
        }
    }

    /// <summary>The fake players.</summary>
    public HarnessPlayers Players => _players ??= new HarnessPlayers(this);
    private HarnessPlayers? _players;

    /// <summary>Run a command line as a fake player.</summary>
    public CommandResult RunCommand(FakePlayer player, string line)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(line);
        return Call(() => Commands.Execute(CommandSource.ForPlayer(player.Entity, player.Name), line));
    }

    /// <summary>Write config/permissions.json and reload the permissions.</summary>
    public void WritePermissions(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        ThrowIfDisposed();
        File.WriteAllText(Path.Combine(ConfigDirectory, "permissions.json"), json);
        Call(ReloadPermissions);
    }

    /// <summary>Write enshrouded_server.json in the server folder and reload the permissions.</summary>
    public void WriteServerConfig(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        ThrowIfDisposed();
        File.WriteAllText(Path.Combine(ServerDirectory, "enshrouded_server.json"), json);
        Call(ReloadPermissions);
    }

    private void StartPlayers()
    {
        PlayersFake = new PlayersFake(this);
    }

    private void EndPlayers()
    {
        PlayersFake?.Clear();
    }

    /// <summary>The server's current step (before the first: 0).</summary>
    public ulong CurrentStep => Volatile.Read(ref _step);

    /// <summary>Where the harness is in its lifecycle.</summary>
    public HarnessState State
    {
        get
        {
            if (Volatile.Read(ref _disposed) != 0) return HarnessState.Disposed;
            if (_tick.AbandonReason is not null) return HarnessState.Abandoned;
            if (_stopping) return HarnessState.Stopped;
            if (_started) return HarnessState.Running;
            return _modsLoaded ? HarnessState.Starting : HarnessState.Created;
        }
    }

    /// <summary>Step the server `steps` times.</summary>
    public void Step(int steps = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(steps);
        Call(() =>
        {
            // Zero steps is allowed and does nothing; each step runs inside the single outer fault
            // watch.
            for (var i = 0; i < steps; i++) StepOnce();
        });
    }

    /// <summary>Step once if the mods are not loaded yet; a no-op afterwards.</summary>
    public void Boot()
    {
        Call(() =>
        {
            if (!_modsLoaded) StepOnce();
        });
    }

    /// <summary>Step until condition is true, at most maxSteps times, and return the steps taken.</summary>
    /// <param name="condition">Checked before each step.</param>
    /// <param name="maxSteps">Give-up bound; throws TimeoutException past it.</param>
    /// <param name="pace">Real time slept between steps (zero: back to back).</param>
    public int StepUntil(Func<bool> condition, int maxSteps = 1000, TimeSpan pace = default)
    {
        ArgumentNullException.ThrowIfNull(condition);
        ArgumentOutOfRangeException.ThrowIfNegative(maxSteps);
        return Call(() =>
        {
            var steps = 0;
            while (true)
            {
                // The condition is checked before the first step, so a condition that is already
                // true returns 0 with no step. maxSteps 0 checks it once.
                if (condition()) return steps;
                if (steps >= maxSteps) throw new TimeoutException($"the condition was still false after {maxSteps} steps (now at step {_step})");
                StepOnce();
                if (pace > TimeSpan.Zero) Thread.Sleep(pace);
                steps++;
            }
        });
    }

    /// <summary>Queue text as the game's own log would print it: the next step delivers it to the mods.</summary>
    public void GameLog(string text, LogLevel level = LogLevel.Info)
    {
        ArgumentNullException.ThrowIfNull(text);
        ThrowIfDisposed();
        lock (_gameLines) _gameLines.Enqueue((level, text));
    }

    /// <summary>Queue the game's world-running line.</summary>
    public void ReportWorldRunning() => GameLog("[gameflow] " + WorldRunningLine, LogLevel.Info);

    /// <summary>Stop the server: the next step posts ServerStopping and unloads the mods.</summary>
    /// <param name="reason">The reason ServerStopping carries.</param>
    public void Stop(string reason = "SIGINT")
    {
        ArgumentException.ThrowIfNullOrEmpty(reason);
        Call(() =>
        {
            // Only the first reason given is used. Before the mods load, the server is only marked
            // stopping, so the first step loads the mods and then stops without ServerStopping.
            if (_stopping) return;
            if (!_modsLoaded) { _stopping = true; return; }
            _stopRequest ??= reason;
            StepOnce();
        });
    }

    private void ShutDown()
    {
        // A running server gets one stopping step with SIGINT if nothing asked for a stop before.
        if (_modsLoaded && !_stopping)
        {
            _stopRequest ??= "SIGINT";
            StepOnce();
        }
        // A leak at the end is only logged, because Dispose must go on with its cleanup.
        if (_mods.CollectAndCountLeaks(out var leaks) > 0)
            _host.Log(LogLevel.Warning, "testkit: the load context of " + string.Join(", ", leaks) + " was still alive when the harness ended");
    }

    // ---- the per-step driver ----------------------------------------------

    /// <summary>One service tick before the first step, numbered above MenuStepBase.</summary>
    private void BootServiceTick()
    {
        // The boot tick runs only while the service tick has not stepped yet (Step is 1), so a
        // harness made after another has stepped adds no second menu tick.
        if (ServiceTick.Step != 1) return;
        // Boot tick numbers start above MenuStepBase and count up across harnesses through the
        // static _bootTicks, so they never collide with the server's own step numbers, which start
        // at 1.
        var info = HostAccess.Tick(MenuStepBase + ++_bootTicks, 0, 0, 0, 0);
        ServiceTick.Run(ref info);
    }

    /// <summary>One server step: advance the clock, run the fakes, take up to 1024 queued game lines, load the mods on the first step, handle a stop request, start the server, then run requests, the service tick and the mods' hooks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StepOnce()
    {
        var prev = _clock;
        // The game clock runs at 60 ticks a second of wall time: a step of WallDeltaMs
        // milliseconds moves it WallDeltaMs * 60 / 1000 ticks, kept fractional so that short steps
        // add up.
        _clock += _options.WallDeltaMs * 60.0 / 1000.0;
        // Whole 60 Hz game ticks crossed by this step. With WallDeltaMs 16.7 the clock grows by
        // 1.002 per step, so this is usually 1 and now and then 2; with WallDeltaMs 5 it grows by
        // 0.3, so most steps carry 0.
        var unclamped = (uint)(Math.Floor(_clock) - Math.Floor(prev));
        var step = _step + 1;
        Volatile.Write(ref _step, step);
        // Virtual milliseconds come from the step number, not from the fractional clock, so the
        // fault policy's window (Clock reads this value) moves by exactly WallDeltaMs per step:
        // step 100 at 16 ms is 1600 ms.
        Volatile.Write(ref _virtualMs, (long)(step * _options.WallDeltaMs));
        var info = HostAccess.Tick(step, (uint)Math.Floor(_clock), unclamped, 0, _options.WallDeltaMs);

        FakesBeforeStep(step);

        _lineBatch.Clear();
        lock (_gameLines)
        {
            // Bounded per step: later lines land on the next one.
            while (_lineBatch.Count < 1024 && _gameLines.TryDequeue(out var line))
            {
                _lineBatch.Add(line);
                WatchLine(line.Text);
            }
        }

        if (!_modsLoaded)
        {
            _modsLoaded = true;
            _loadStep = step;
            // Lines taken on the loading step are dropped, because the mods that would see them
            // have only just been loaded; the world-running and shutdown checks already saw them
            // in WatchLine.
            _lineBatch.Clear();
            LoadMods(step);
        }

        if (_stopRequest is { } request && !_stopping)
        {
            BeginStop(request, step);
            FakesStopped(step);
        }

        // A stopping server does not start, run requests, tick services or call the mods' hooks;
        // the step number and clock still advance.
        if (_stopping) return;

        if (!_started)
        {
            // ServerStarted fires on the world-running line, at once when the options do not wait
            // for it, or after StartedFallbackSteps steps past the load step, so a test without a
            // game log still reaches Running.
            if (_runSeen || !_options.WaitForWorldRunning || step - _loadStep >= StartedFallbackSteps)
                ServerStarted(step, _runSeen ? "game-log" : !_options.WaitForWorldRunning ? "first-step" : "timeout");
        }

        _mods.ProcessRequests();

        ServiceTick.Run(ref info);
        _mods.Pre(ref info, _lineBatch);
        if (_mods.AnyPost) _mods.Post(ref info);

        // Staged mods are checked only after the loading step has finished its hooks, so a failed
        // load throws to the caller once, after the server has stepped.
        if (_loadStep == step) ThrowIfStagedFailed();
    }

    // ---- fakes' own steps -------------------------------------------------

    private void FakesBeforeStep(ulong step)
    {
        if (_stopping) return;
        WorldFake?.BeforeStep(step, _started);
        // WorldFake.PlayersLeft is only called when the scan returns a count.
        if (PlayersFake?.Scan(step) is { } left)
            WorldFake?.PlayersLeft(left);
        WorldFake?.AfterScan();
    }

    /// <summary>The world's shutdown save, on the step the stop begins.</summary>
    private void FakesStopped(ulong step)
    {
        WorldFake?.ShutdownSave(step);
    }

    /// <summary>Watch a game line for the world-running and shutdown lines.</summary>
    private void WatchLine(string text)
    {
        // The first world-running line wins; a line that matches it is not also checked for the
        // shutdown text.
        if (!_runSeen && text.Contains(WorldRunningLine, StringComparison.Ordinal))
        {
            _runSeen = true;
            _host.Log(LogLevel.Info, $"lifecycle: the game reports the world running (step {_step})");
            return;
        }
        if (text.Contains(ShutdownLine, StringComparison.Ordinal))
        {
            _host.Log(LogLevel.Info, $"lifecycle: the game began its shutdown ('{text.Trim()}')");
            // The first stop reason stands: a shutdown line after a Stop call does not change it.
            _stopRequest ??= "game-log";
        }
    }

    private void LoadMods(ulong step)
    {
        // Mods see NotStarted while they load, then Starting with ServerStarting; ModsLoaded is
        // set between the two, so the ModsLoaded event can report loaded and failed entries.
        Lifecycle.Phase = ServerPhase.NotStarted;
        _mods.LoadAll();
        Lifecycle.ModsLoaded = true;
        var mods = Mods.All;
        _mods.PostEvent(new ModsLoadedEvent(
            mods.Where(e => e.IsLoaded).ToArray(), mods.Where(e => !e.IsLoaded).ToArray()));
        Lifecycle.Phase = ServerPhase.Starting;
        _mods.PostEvent(new ServerStartingEvent(step));
        _host.Log(LogLevel.Info, $"lifecycle: mods loaded, server starting (step {step})");
    }

    /// <summary>Post ServerStarted and queue the mods' auto tests.</summary>
    private void ServerStarted(ulong step, string source)
    {
        _started = true;
        Lifecycle.Phase = ServerPhase.Running;
        Lifecycle.StartedAtStep = step;
        if (source == "timeout")
            _host.Log(LogLevel.Warning, $"lifecycle: '{WorldRunningLine}' not seen in the game log; ServerStarted fires anyway");
        _mods.PostEvent(new ServerStartedEvent(step, source));
        _host.Log(LogLevel.Info, $"lifecycle: server started (step {step}, {source})");
        // RunAllInTheRunner sets SuppressAutoTests so that the auto tests do not start a second
        // run of the same mod.
        if (!_mods.SuppressAutoTests) _mods.QueueAutoTests();
    }

    /// <summary>Post ServerStopping and unload the mods.</summary>
    private void BeginStop(string reason, ulong step)
    {
        _stopping = true;
        Lifecycle.Phase = ServerPhase.Stopping;
        var mods = _mods.Mods.Count;
        _mods.PostEvent(new ServerStoppingEvent(step, reason));
        _mods.UnloadAll("server stopping");
        _host.Log(LogLevel.Info, $"lifecycle: server stopping ({reason}, step {step}): {mods} mod(s) notified and unloaded");
    }

    // ---- the runner's discovery -------------------------------------------

    /// <summary>One [KilnTest] method: its name and timeout.</summary>
    internal sealed record TestInfo(string Name, int TimeoutSeconds);

    /// <summary>The names of the [KilnTest] methods in an assembly, in run order.</summary>
    public static IReadOnlyList<string> ListTests(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // Names are compared ignoring case, as RunCore finds them, so tests that share a name run
        // once and their results are merged.
        return Discover([assembly]).Select(t => t.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>The [KilnTest] methods, sorted by order, type name and metadata token.</summary>
    internal static List<TestInfo> Discover(IEnumerable<Assembly> assemblies)
    {
        var found = new List<(TestInfo Info, int Order, string Assembly, int Token)>();
        foreach (var asm in assemblies)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types!; }
            foreach (var type in types)
            {
                if (type is null) continue;
                foreach (var method in type.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (method.GetCustomAttribute<KilnTestAttribute>() is not { } attr) continue;
                    // Without an explicit name, the test is named type.method, using the short
                    // type name; the sort uses the full name.
                    found.Add((new TestInfo(attr.Name ?? type.Name + "." + method.Name, attr.TimeoutSeconds),
                        attr.Order, type.FullName ?? type.Name, method.MetadataToken));
                }
            }
        }
        return found
            .OrderBy(c => c.Order)
            .ThenBy(c => c.Assembly, StringComparer.Ordinal)
            .ThenBy(c => c.Token)
            .Select(c => c.Info)
            .ToList();
    }

    // ---- running a test ---------------------------------------------------

    /// <summary>Run one test and return the report.</summary>
    public KilnTestResult RunTest(ModHandle mod, string name, KilnTestOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(mod);
        ArgumentException.ThrowIfNullOrEmpty(name);
        return RunCore(mod.Id, name, options ?? KilnTestOptions.Default, []);
    }

    /// <summary>Run every test the loaded mod declares ([KilnTest]), one at a time. Once the harness is abandoned, the rest are reported skipped.</summary>
    public IReadOnlyList<KilnTestResult> RunTests(ModHandle mod, KilnTestOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(mod);
        // Each test is started here by name, so the auto tests must not start a second run of the
        // same mod when Boot starts the server (one of its tests would run under another's watch).
        _mods.SuppressAutoTests = true;
        Boot();
        var names = Call(() => TestNamesOf(mod.Id));
        var results = new List<KilnTestResult>();
        foreach (var name in names)
        {
            // After abandonment the remaining tests are reported as skipped with the reason,
            // instead of throwing on each.
            if (_tick.AbandonReason is { } reason)
            {
                results.Add(new KilnTestResult(name, Kiln.Testing.TestOutcome.Skipped, default,
                    "not run: " + reason, null, Array.Empty<string>()));
                continue;
            }
            results.Add(RunTest(mod, name, options));
        }
        return results;
    }

    /// <summary>The tests the loaded mod's context declares, in run order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string[] TestNamesOf(string id) => Discover(LiveOf(id).Context.Assemblies)
        .Select(t => t.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>One test's runner timeout, the mod and its loaded dependencies, and how many tests have the name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private (TimeSpan Timeout, HashSet<string> Scope, int Count) Plan(string id, string name)
    {
        var mod = LiveOf(id);
        var tests = Discover(mod.Context.Assemblies)
            .Where(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // Each test's own timeout, else the manifest's, else the options' default; times the number of tests with the name.
        var manifest = mod.Manifest.Tests is { TimeoutSeconds: > 0 } t ? TimeSpan.FromSeconds(t.TimeoutSeconds) : _options.TestTimeout;
        // Tests that share a name run together, so the budget is the largest single timeout times
        // their count: two tests with 30 s and 10 s get 60 s.
        var budget = tests.Count == 0 ? manifest
            : tests.Max(x => x.TimeoutSeconds > 0 ? TimeSpan.FromSeconds(x.TimeoutSeconds) : manifest) * tests.Count;
        var scope = new HashSet<string>(StringComparer.Ordinal) { id };
        var work = new Queue<string>([id]);
        // The scope is the mod and every loaded mod it depends on, transitively. Only those mods'
        // offline asks are charged to the test.
        while (work.TryDequeue(out var current))
        {
            if (_mods.Find(current) is not { } loaded) continue;
            foreach (var dependency in loaded.ResolvedDependencies)
                if (scope.Add(dependency)) work.Enqueue(dependency);
        }
        return (budget, scope, tests.Count);
    }

    /// <summary>RunTest's body.</summary>
    internal KilnTestResult RunCore(string id, string name, KilnTestOptions options, IReadOnlyList<string> notes)
    {
        ThrowIfDisposed();
        Boot();
        var (runnerTimeout, scope, count) = Call(() => Plan(id, name));
        if (count == 0)
            throw new ArgumentException($"mod {id} has no [KilnTest] named '{name}'", nameof(name));
        var watchdogBudget = runnerTimeout + options.WatchdogGrace;
        var watchdog = new Watchdog { Budget = watchdogBudget, Subject = "test " + name };
        var watch = new UnavailableWatch(_tick.Thread);
        long logMark = 0, askedMark = 0;
        Call(MissCaches.Rearm);
        var runnerFaults = new List<string>();
        Kiln.Testing.TestReport? report = null;
        string? error = null;
        var finished = false;
        var wall = System.Diagnostics.Stopwatch.StartNew();
        string? giveUpReason = null;
        _tick.Watchdog = watchdog;
        AppDomain.CurrentDomain.FirstChanceException += watch.OnFirstChance;
        try
        {
            var spins = 0;
            // A run of the same mod still in flight refuses the start: retry until it finishes.
            var started = false;
            while (!finished)
            {
                if (!started)
                {
                    // The log and ask marks are taken before each start, so the result holds only
                    // lines and asks from this test, not from a run it waited for.
                    lock (_logLock) logMark = _logSequence;
                    askedMark = KitBackend.Instance.Asked.Mark();
                    // The "=" prefix selects the test by its exact name.
                    var startError = Call(() => _mods.StartTests(id, "=" + name,
                        (r, e) => { report = r; error = e; finished = true; }, out var why) ? null : why);
                    started = startError is null;
                    // Only "already running" is retried on the next spin; any other refusal throws
                    // at once.
                    if (!started && !startError!.Contains("already running", StringComparison.Ordinal))
                        throw new InvalidOperationException(startError);
                }
                // Twice the watchdog budget plus five seconds: the watchdog on the tick thread
                // gets the first chance to stop a stuck step, and only a runner that never reports
                // (or a run of the same mod that never ends) falls through to this give-up, which
                // abandons the harness.
                if (wall.Elapsed > watchdogBudget + watchdogBudget + TimeSpan.FromSeconds(5))
                {
                    giveUpReason = started
                        ? $"Kiln.Testing's runner had not reported after {wall.Elapsed.TotalSeconds:0.#} s (the test's timeout is {runnerTimeout.TotalSeconds:0.#} s)"
                        : $"another test run of {id} was still in progress after {wall.Elapsed.TotalSeconds:0.#} s, so this test never started";
                    break;
                }
                // Faults during a test are collected rather than thrown, so the test can still
                // finish and report.
                try { Call(StepOnce); }
                catch (ModFaultException ex) { runnerFaults.AddRange(ex.Faults); }
                // The first FreeSteps steps run back to back; after that each spin sleeps 1 ms, so
                // a long test does not spin the CPU.
                if (++spins > FreeSteps && !finished) Thread.Sleep(1);
            }
        }
        catch (HarnessStoppedException) when (watchdog.Stopped is not null)
        {
            // The watchdog stopped the tick thread: the result is reported below.
        }
        finally
        {
            AppDomain.CurrentDomain.FirstChanceException -= watch.OnFirstChance;
            _tick.Watchdog = null;
        }
        wall.Stop();
        // When the watchdog has already stopped the thread, the give-up has already happened and
        // is not repeated.
        if (giveUpReason is not null && watchdog.Stopped is null)
            GiveUp(giveUpReason + ": the harness cannot run more tests");

        IReadOnlyList<LogLine> fresh;
        lock (_logLock) fresh = _lines.Where(l => l.Sequence > logMark).ToArray();
        var allowed = new HashSet<string>(options.AllowUnavailable, StringComparer.Ordinal);
        var asked = KitBackend.Instance.Asked.Since(askedMark)
            .Where(a => a.ModId is not null && scope.Contains(a.ModId) && !allowed.Contains(a.Name))
            .ToList();
        var askedNames = asked.Select(a => a.Name).Distinct(StringComparer.Ordinal).ToArray();
        var allNotes = notes.Concat(runnerFaults.Select(f => "a mod faulted while the test ran: " + f)).ToList();
        if (watchdog.Stopped is { } stopped)
        {
            var message = $"blocked the tick thread: a server step did not return within {watchdogBudget.TotalSeconds:0.##} s (the test's timeout {runnerTimeout.TotalSeconds:0.##} s and {options.WatchdogGrace.TotalSeconds:0.##} s grace); it was {stopped.How}" +
                (stopped.Stack is null ? ". No stack: nothing reached the thread." : "");
            // A tick thread that cannot be stopped keeps running; the note tells the reader its
            // mods were never told.
            if (!stopped.ThreadEnded)
                allNotes.Add("the tick thread could not be stopped: it keeps running in this process, outside any harness; its mods were retired without OnUnload");
            return Judge(new KilnTestResult(name, Kiln.Testing.TestOutcome.TimeoutFailed, wall.Elapsed, message, stopped.Stack, askedNames)
                { Log = fresh, Notes = allNotes }, asked, null);
        }
        if (giveUpReason is not null)
            return Judge(new KilnTestResult(name, Kiln.Testing.TestOutcome.TimeoutFailed, wall.Elapsed, giveUpReason, null, askedNames)
                { Log = fresh, Notes = allNotes }, asked, null);
        if (report is null)
            return Judge(new KilnTestResult(name, Kiln.Testing.TestOutcome.Failed, wall.Elapsed, error ?? "the runner reported nothing", null, askedNames)
                { Log = fresh, Notes = allNotes }, asked, watch.Capability);
        var matching = report.Results.Where(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matching.Count == 0)
            return Judge(new KilnTestResult(name, Kiln.Testing.TestOutcome.Failed, wall.Elapsed, $"the runner ran {report.Results.Count} test(s) but none named '{name}'", null, askedNames)
                { Log = fresh, Notes = allNotes }, asked, null);
        var runner = matching.Count == 1 ? matching[0] : Merge(name, matching);
        var outcome = runner.Outcome;
        // A passing test is failed for a mod fault only when ThrowOnModFault is on; otherwise the
        // fault stays a note.
        if (outcome == Kiln.Testing.TestOutcome.Passed && runnerFaults.Count > 0 && _options.ThrowOnModFault)
            return Judge(new KilnTestResult(name, Kiln.Testing.TestOutcome.Failed, TimeSpan.FromMilliseconds(runner.Ms),
                "the test passed, but a mod faulted while it ran: " + runnerFaults[0], null, askedNames)
                { Runner = runner, Log = fresh, Notes = allNotes }, asked, watch.Capability);
        return Judge(new KilnTestResult(name, outcome, TimeSpan.FromMilliseconds(runner.Ms), runner.Message, runner.Stack, askedNames)
            { Runner = runner, Log = fresh, Notes = allNotes }, asked, watch.Capability);
    }

    private static KilnTestResult Judge(KilnTestResult result, IReadOnlyList<OfflineAsk> asked, string? unavailableCapability)
    {
        if (result.Outcome == Kiln.Testing.TestOutcome.Skipped) return result;
        // A failure caused by KilnUnavailableException on the tick thread, with the capability
        // noted, becomes a skip that names the capability.
        if (result.Outcome == Kiln.Testing.TestOutcome.Failed && unavailableCapability is not null
            && result.Message?.StartsWith("KilnUnavailableException:", StringComparison.Ordinal) == true)
            return result with
            {
                Outcome = Kiln.Testing.TestOutcome.Skipped,
                Message = $"needs {unavailableCapability}, which is unavailable offline ({result.Message})",
            };
        // Offline asks from the scope turn a pass into a skip; failures and timeouts keep their
        // outcome with the reason added.
        if (asked.Count == 0) return result;
        var services = asked.Where(a => a.Kind == AskKind.Service).Select(a => a.Name).Distinct(StringComparer.Ordinal).ToList();
        var features = asked.Where(a => a.Kind == AskKind.Feature).Select(a => a.Name).Distinct(StringComparer.Ordinal).ToList();
        var because = new List<string>();
        if (services.Count > 0) because.Add(Join(services) + ", which the test kit does not fake");
        if (features.Count > 0) because.Add($"the game feature{(features.Count > 1 ? "s" : "")} " + Join(features) + $", which {(features.Count > 1 ? "are" : "is")} off offline");
        var detail = result.Outcome switch
        {
            Kiln.Testing.TestOutcome.Passed => "the body passed",
            Kiln.Testing.TestOutcome.TimeoutFailed => "the body timed out: " + result.Message,
            _ => "the body failed: " + result.Message,
        };
        return result with
        {
            Outcome = result.Outcome == Kiln.Testing.TestOutcome.Passed ? Kiln.Testing.TestOutcome.Skipped : result.Outcome,
            Message = "needs " + string.Join(", and ", because) + "; " + detail,
        };
    }

    private static string Join(IReadOnlyList<string> names)
        => names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];

    private static Kiln.Testing.TestResult Merge(string name, IReadOnlyList<Kiln.Testing.TestResult> results)
    {
        // The worst outcome wins: timeout, then failure, then pass, with skipped last. The time is
        // the sum of all the runs.
        var worst = results.OrderByDescending(r => r.Outcome switch
        {
            Kiln.Testing.TestOutcome.TimeoutFailed => 3,
            Kiln.Testing.TestOutcome.Failed => 2,
            Kiln.Testing.TestOutcome.Passed => 1,
            _ => 0,
        }).First();
        var message = $"{results.Count} tests are named '{name}': " +
            string.Join("; ", results.Select(r => r.Outcome.ToString().ToLowerInvariant() + (r.Message is null ? "" : ": " + r.Message)));
        return new Kiln.Testing.TestResult(name, worst.Outcome, results.Sum(r => r.Ms), message, worst.Stack);
    }

    /// <summary>Run every test of the mod in one runner pass and return the runner's report.</summary>
    internal Kiln.Testing.TestReport RunAllInTheRunner(string id)
    {
        Kiln.Testing.TestReport? report = null;
        string? error = null;
        _mods.SuppressAutoTests = true;
        Boot();
        Call(() =>
        {
            // Either callback value ends the stepping loop below.
            if (!_mods.StartTests(id, null, (r, e) => { report = r; error = e; }, out var why))
                throw new InvalidOperationException(why);
        });
        // Stepping is paced at 1 ms, so the give-up bound of 100000 steps is at least about 100 s
        // of real time.
        StepUntil(() => report is not null || error is not null, maxSteps: 100_000, pace: TimeSpan.FromMilliseconds(1));
        return report ?? throw new InvalidOperationException(error!);
    }

    internal void GiveUp(string reason) => _tick.Abandon(reason);

    // ---- fail-safe ----------------------------------------------------------

    /// <summary>Retire the mods of an abandoned harness: unload what can unload, without OnUnload, and say so.</summary>
    private void RetireAbandoned()
    {
        var retired = new List<string>();
        IEnumerable<LoadedMod> ours;
        try
        {
            // Reverse of load order, so dependents are retired before what they depend on. If the
            // list cannot be read, nothing is retired.
            ours = _mods.Mods.Reverse().ToArray();
        }
        catch (InvalidOperationException)
        {
            ours = [];
        }
        foreach (var mod in ours)
        {
            try
            {
                mod.ModContext.Retire();
                // Messages that other mods still hold from a retired mod are dropped, so its
                // context has no outside references left.
                foreach (var other in ours)
                    if (other != mod) other.ModContext.Messages.DropFrom(mod.ModContext);
                _host.OwnerRevoke(mod.Owner);
                // Only collectible contexts can be unloaded; the others stay in the process.
                if (mod.Context.IsCollectible) mod.Context.Unload();
                retired.Add(mod.Id);
            }
            catch (Exception ex)
            {
                _host.Log(LogLevel.Warning, $"testkit: retiring {mod.Id} after the harness was stopped failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
        try { UnloadCaches.Clear(_host.Log); }
        catch (Exception ex) { _host.Log(LogLevel.Warning, "testkit: clearing the loader's caches failed: " + ex.Message); }
        _host.Log(LogLevel.Warning, "testkit: harness stopped (" + _tick.AbandonReason + "); retired without OnUnload: " + (retired.Count == 0 ? "none" : string.Join(", ", retired)));
    }

    // ---- the world ----------------------------------------------------------

    /// <summary>The fake world.</summary>
    internal WorldFake? WorldFake { get; private set; }

    /// <summary>Milliseconds on the server's virtual clock.</summary>
    internal long VirtualMs => Volatile.Read(ref _virtualMs);

    /// <summary>The virtual world's accessor.</summary>
    public HarnessWorld World => _world ??= new HarnessWorld(this);
    private HarnessWorld? _world;

    /// <summary>Kill the server: the world is killed and the mods are unloaded, with no shutdown save.</summary>
    public void Kill()
    {
        Call(() =>
        {
            WorldFake?.Kill();
            // A kill after a stop only kills the world. Before the mods load it marks the server
            // stopping, so the mods never load.
            if (_stopping) return;
            _stopping = true;
            Lifecycle.Phase = ServerPhase.Stopping;
            if (!_modsLoaded) return;
            var mods = _mods.Mods.Count;
            _mods.UnloadAll("server killed");
            _host.Log(LogLevel.Info, $"lifecycle: server killed (step {_step}): no shutdown save; {mods} mod(s) unloaded");
        });
    }

    /// <summary>IHostServices over a harness: its log lines go to the harness's fault watch and log.</summary>
    private sealed class HarnessHost(KilnHarness harness) : IHostServices
    {
        public readonly HashSet<ulong> Revoked = [];
        public ulong OwnerCreate(string id) => KitBackend.Instance.OwnerCreate(id);

        public void OwnerRevoke(ulong owner)
        {
            lock (Revoked) Revoked.Add(owner);
        }

        public void Log(LogLevel level, string text)
        {
            // Lines are noted for the fault watch before they are captured, so a fault line is
            // counted in the call that logged it.
            harness.NoteHostLine(level, text);
            harness.Capture(level, "host", text);
        }
    }

    /// <summary>Notes the capability of a KilnUnavailableException raised on the tick thread.</summary>
    private sealed class UnavailableWatch
    {
        private readonly Thread _thread;
        private volatile string? _capability;

        public UnavailableWatch(Thread tick)
        {
            _thread = tick;
        }

        public string? Capability => _capability;

        public void OnFirstChance(object? sender, FirstChanceExceptionEventArgs e)
        {
            // Only exceptions on the tick thread count. First-chance exceptions are seen even when
            // the test catches them, and the last one seen wins.
            if (e.Exception is KilnUnavailableException unavailable && Thread.CurrentThread == _thread)
                _capability = unavailable.Capability;
        }
    }
}
