using System.Reflection;
using System.Runtime.CompilerServices;
using Kiln.Api;

namespace Kiln.TestKit;

/// <summary>
/// The harness's fake world: its id, the revision its save loads at, and where its files go.
/// </summary>
public sealed class HarnessWorld
{
    private readonly KilnHarness _harness;

    internal HarnessWorld(KilnHarness harness) => _harness = harness;

    /// <summary>
    /// Every member throws while the harness has no world fake.
    /// </summary>
    private WorldFake Fake => _harness.WorldFake ?? throw new InvalidOperationException("the harness has no world yet");

    /// <summary>The saved-world id the mod observes: the one the fake was configured with</summary>
    public Guid Id => Fake.Id;

    /// <summary>The revision the save loads at: the header's on a read, bumped by a bumping save</summary>
    public uint Revision => Fake.Revision;

    /// <summary>The world's directory under Kiln's data root</summary>
    public string Directory => Path.Combine(Fake.DataRoot, Fake.Id.ToString());

    /// <summary>True while the fake world reports itself loaded</summary>
    public bool Loaded => Fake.Loaded;

    /// <summary>
    /// Ask the world for a save, step the harness until the save is written, and return the
    /// revision the next load will read. Requires a starting or running server.
    /// </summary>
    public uint Save(int maxSteps = 100) => _harness.Run(() =>
    {
        // The check runs inside _harness.Run, so it sees the harness state on the call's own
        // thread.
        if (_harness.State is not (HarnessState.Starting or HarnessState.Running))
        {
            throw new InvalidOperationException($"the server is {_harness.State.ToString().ToLowerInvariant()}: a save needs a running server");
        }
        // The written count is taken before the request, so only a save written after this request
        // ends the wait.
        var before = Fake.Written;
        if (Fake.Request(SavesAbi.ReasonRequest) != SavesAbi.Ok)
        {
            throw new InvalidOperationException("the world refused the save request");
        }
        // Throws if maxSteps pass without a write; the revision read next is the one the next load
        // reads.
        _harness.StepUntil(() => Fake.Written > before, maxSteps);
        return Fake.Revision;
    });
}

public sealed class KilnHarnessOptions
{
    public bool WaitForWorldRunning { get; init; }

    public bool KeepFolder { get; init; }

    public string? TempDirectory { get; init; }

    public string? ServerDirectory { get; init; }

    public Guid? WorldId { get; init; }

    public Action<LogLine>? LogSink { get; init; }

    /// <summary>Rethrow a mod's fault into the test rather than only recording it</summary>
    public bool ThrowOnModFault { get; init; } = true;

    /// <summary>Milliseconds of wall time per tick</summary>
    public double WallDeltaMs { get; init; } = 40.8;

    /// <summary>Faults per mod inside <see cref="FaultWindowSeconds"/> before the harness unloads it</summary>
    public int FaultLimit { get; init; } = 5;

    /// <summary>The window, in seconds, <see cref="FaultLimit"/> counts faults over</summary>
    public double FaultWindowSeconds { get; init; } = 60;

    /// <summary>Write crash reports for mod faults</summary>
    public bool CrashReports { get; init; } = true;

    /// <summary>How long a test may set up, run on the tick thread, and tear down before the harness gives up on it</summary>
    public TimeSpan TestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long the tick thread may run one mod call before the watchdog gives up on it: that mod's call throws <see cref="TimeoutException"/>, and the harness keeps running</summary>
    public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long <see cref="KilnHarness.Dispose"/> waits for the harness to stop</summary>
    public TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long a harness waits for another one in the process to finish</summary>
    public TimeSpan WaitForOtherHarness { get; init; } = TimeSpan.FromMinutes(2);
}

/// <summary>
/// <see cref="IKilnBackend"/> for tests: Kiln's SDK driven in process, without the game.
/// <para>
/// Every service is reported unavailable, owner names are kept here, and log lines go to the
/// attached harness, the latest ones held while no harness is attached.
/// </para>
/// </summary>
internal sealed class KitBackend : IKilnBackend
{
    /// <summary>The version reported while no harness is attached</summary>
    public const string IdleVersion = "testkit";

    /// <summary>
    /// Read once per process; the "+metadata" suffix is cut off, so "1.2.3+abc" is reported as
    /// "1.2.3".
    /// </summary>
    public static string KilnVersion { get; } = ReadVersion();

    private static string ReadVersion()
    {
        // The informational version without its '+<metadata>' suffix.
        var info = typeof(Mod).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(Mod).Assembly.GetName().Version?.ToString(3)
            ?? "0.0.0";
        var plus = info.IndexOf('+');
        return plus < 0 ? info : info[..plus];
    }

    /// <summary>The asks that found no answer</summary>
    public OfflineAsks Asked { get; } = new();

    /// <summary>The reason reported for every service the test kit has no fake of</summary>
    public const string NoFakeText = "the test kit has no fake of this service (no game runs in this process)";

    /// <summary>Owner the test kit reports its capabilities under</summary>
    public const string CapabilityOwner = "testkit";
    private long _idleSeq;

    /// <summary>The most log lines kept while no harness is attached</summary>
    public const int MaxIdleLines = 256;

    private readonly object _lock = new();
    /// <summary>
    /// Ordinal comparison: table names match exactly, case included.
    /// </summary>
    private readonly Dictionary<string, nint> _tables = new(StringComparer.Ordinal);
    private readonly Dictionary<ulong, string> _owners = new();
    private readonly Queue<LogLine> _idleLines = new();
    /// <summary>
    /// Owner ids start above 1000 and only grow; 0 is reserved and reported as "kiln".
    /// </summary>
    private long _nextOwner = 1000;
    /// <summary>
    /// Volatile because Log, Version and IsTickThread read it outside the lock while Attach and
    /// Detach change it.
    /// </summary>
    private volatile KilnHarness? _harness;

    [ModuleInitializer]
    internal static void ModuleInit()
    {
        // Take over only from Kiln's built-in default backend, not from one a host installed.
        if (Backend.Current.GetType().DeclaringType == typeof(Backend))
        {
            Install();
        }
    }

    public static KitBackend Instance { get; } = new();

    public static void Install()
    {
        // Repeated installs are harmless because Backend.Current is only assigned when it is not
        // already this instance.
        if (!ReferenceEquals(Backend.Current, Instance))
        {
            Backend.Current = Instance;
        }
    }

    private KitBackend()
    {
        Capabilities = new OfflineCapabilities();
        foreach (var service in ServiceNames.All)
        {
            // Every known service is marked unavailable up front, so HasFeature answers true only
            // for what a test reports later.
            Capabilities.Report(CapabilityOwner, service, CapState.Unavailable, CapReason.Offline, NoFakeText, CapabilityOwner);
        }
    }

    public ICapabilityRegistry Capabilities { get; }

    /// <summary>The harness generation the next calls dispatch into; null between generations</summary>
    public KilnHarness? Harness => _harness;

    /// <summary>Attach the harness to the backend; one at a time</summary>
    public void Attach(KilnHarness harness)
    {
        lock (_lock)
        {
            // Attaching the same harness a second time is allowed; a different harness is refused
            // until the first one detaches.
            if (_harness != null && !ReferenceEquals(_harness, harness))
            {
                throw new InvalidOperationException("another KilnHarness is attached");
            }
            _harness = harness;
        }
    }

    public void Detach(KilnHarness harness)
    {
        lock (_lock)
        {
            // A stale harness detaching after a newer one attached leaves the newer one in place.
            if (ReferenceEquals(_harness, harness))
            {
                _harness = null;
            }
        }
    }

    /// <summary>Register a fake's native table and report its service available.</summary>
    public void RegisterTable(string name, nint table)
    {
        lock (_lock)
        {
            _ = new FakeServiceRegistration(_tables, name, table);
        }
        Capabilities.Report(CapabilityOwner, name, CapState.Available, CapReason.None, "faked by the test kit", CapabilityOwner);
    }

    /// <summary>The registered table; else the ask is recorded for the mod that made it, and 0.</summary>
    public nint Service(string name, uint minVersion)
    {
        lock (_lock)
        {
            if (_tables.TryGetValue(name, out var table))
            {
                return table;
            }
        }
        Asked.Record(AskKind.Service, name, HostAccess.Current?.Info.Id);
        MissCaches.Note();
        return 0;
    }

    public bool HasTable(string name)
    {
        lock (_lock)
        {
            return _tables.ContainsKey(name);
        }
    }

    public string Version => _harness != null ? KilnVersion : IdleVersion;

    public bool IsTickThread => _harness?.IsTickThread == true;

    public bool HasFeature(string name)
    {
        if (Capabilities.Is(name))
        {
            return true;
        }
        Asked.Record(AskKind.Feature, name, HostAccess.Current?.Info.Id);
        return false;
    }

    public ulong OwnerCreate(string id)
    {
        // Incremented outside the lock; Interlocked keeps ids unique when callers race.
        var owner = (ulong)Interlocked.Increment(ref _nextOwner);
        lock (_lock)
        {
            _owners[owner] = id;
        }
        return owner;
    }

    public string OwnerName(ulong owner)
    {
        if (owner == 0)
        {
            return "kiln";
        }
        lock (_lock)
        {
            return _owners.TryGetValue(owner, out var id) ? id : $"owner {owner}";
        }
    }

    public void Log(ulong owner, LogLevel level, string text)
    {
        var source = OwnerName(owner);
        // Read once into a local so a concurrent Detach cannot null it between the check and the
        // Capture call.
        var harness = _harness;
        if (harness != null)
        {
            harness.Capture(level, source, text);
            return;
        }
        // Nothing attached: keep the line for IdleLines, shedding the oldest past the cap.
        lock (_idleLines)
        {
            // Idle lines get their own sequence numbers and a tick of 0, apart from any harness's
            // numbering.
            _idleLines.Enqueue(new LogLine(++_idleSeq, 0, level, source, text));
            // The queue is capped at MaxIdleLines; when a line is added at the cap, the oldest one
            // is dropped.
            while (_idleLines.Count > MaxIdleLines)
            {
                _idleLines.Dequeue();
            }
        }
    }

    /// <summary>The log's recent entries, for a test that asserts on what a mod wrote while nothing was attached</summary>
    public IReadOnlyList<LogLine> IdleLines
    {
        get
        {
            lock (_idleLines)
            {
                // Returns a snapshot, so callers can enumerate it while logging continues.
                return _idleLines.ToArray();
            }
        }
    }
}

/// <summary>One ask that found no answer</summary>
/// <param name="Kind">Which SDK function was asked</param>
/// <param name="Name">The service name or feature string</param>
/// <param name="ModId">The mod that asked, when the call ran on a mod's context</param>
/// <param name="Sequence">Order of asking</param>
internal readonly record struct OfflineAsk(AskKind Kind, string Name, string? ModId, long Sequence);
