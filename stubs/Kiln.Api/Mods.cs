// Stand-in for the host's Kiln.Api (the host is not here; see README.md): what a mod is, what
// the host gives it, and the loader's view of the mods.
namespace Kiln;

/// <summary>A mod's entry type: the loader makes one and calls OnLoad with its context.</summary>
public abstract class Mod
{
    public abstract void OnLoad(ModContext context);

    public virtual void OnUnload()
    {
    }
}

public sealed class ModInfo(string id, string version)
{
    public string Id { get; } = id;
    public string Version { get; } = version;
}

public enum ModState { Missing, Loaded, Failed }

/// <summary>Which side a mod runs on; Both is what a manifest says unless it names one.</summary>
public enum ModSide { Both, Server, Client }

/// <summary>The loader's record of one mod: Info is null until the loader could read its manifest.</summary>
public sealed record ModEntry(ModState State, string? Error, ModInfo? Info)
{
    public bool IsLoaded => State == ModState.Loaded;
}

public interface IModsBackend
{
    ModEntry? Get(string id);
    IReadOnlyList<ModEntry> All { get; }
}

public static class ModsBackend
{
    public static IModsBackend? Current { get; set; }
}

public static class Mods
{
    /// <summary>The mod API version this runtime loads; a manifest with another is refused.</summary>
    public const string RuntimeApiVersion = "1.0";

    public static IReadOnlyList<ModEntry> All => ModsBackend.Current?.All ?? [];
}

/// <summary>What the host gives one loaded mod.</summary>
public sealed class ModContext
{
    private static readonly List<ModContext> Live = [];
    private readonly Action<ModContext, string, Exception> _fault;
    private readonly List<Action> _onRetire = [];

    internal ModContext(ModInfo info, ulong owner, Action<ModContext, string, Exception> fault)
    {
        Info = info;
        Owner = owner;
        _fault = fault;
        Scheduler = new ModScheduler(this);
        lock (Live) Live.Add(this);
    }

    public ModInfo Info { get; }
    public ModScheduler Scheduler { get; }
    public Messages Messages { get; } = new();

    /// <summary>Runs at each step after the service tick; Post runs after every mod's Pre.</summary>
    public event Action<TickInfo>? Pre;

    public event Action<TickInfo>? Post;

    /// <summary>Each line the game writes to its log.</summary>
    public event Action<LogLevel, string>? GameLog;

    internal ulong Owner { get; }

    /// <summary>Set when the mod is disabled or retired: none of its code runs any more.</summary>
    internal bool Stopped { get; set; }

    internal bool Retired { get; private set; }
    internal bool HasPost => Post is not null;

    public void Log(string text, LogLevel level = LogLevel.Info) => Kiln.Api.Backend.Current.Log(Owner, level, text);

    /// <summary>Hand a message to another loaded mod's inbox; false when no mod has that id.</summary>
    public bool Send(string modId, object message)
    {
        ModContext? to;
        lock (Live) to = Live.Find(c => c.Info.Id == modId);
        to?.Messages.Add(this, message);
        return to is not null;
    }

    /// <summary>Retire the mod without OnUnload: its handlers, hooks, commands, work and messages go.</summary>
    public void Retire()
    {
        Stopped = true;
        Retired = true;
        lock (Live) Live.Remove(this);
        foreach (var s in Events.Subscriptions)
            if (s.Mod == this) Events.Remove(s);
        Pre = Post = null;
        GameLog = null;
        Scheduler.Clear();
        Messages.Clear();
        Action[] undo;
        lock (_onRetire)
        {
            undo = [.. _onRetire];
            _onRetire.Clear();
        }
        foreach (var a in undo) a();
    }

    internal void OnRetire(Action undo)
    {
        lock (_onRetire) _onRetire.Add(undo);
    }

    /// <summary>Run the mod's code as the mod: its host access and its synchronization context.</summary>
    internal void Enter(Action body)
    {
        var access = HostAccess.Current;
        var sync = SynchronizationContext.Current;
        HostAccess.Current = this;
        SynchronizationContext.SetSynchronizationContext(Scheduler.SynchronizationContext);
        try
        {
            body();
        }
        finally
        {
            HostAccess.Current = access;
            SynchronizationContext.SetSynchronizationContext(sync);
        }
    }

    /// <summary>Enter, with what the mod throws reported as its fault; false when it threw or is stopped.</summary>
    internal bool Guard(string where, Action body)
    {
        if (Stopped) return false;
        try
        {
            Enter(body);
            return true;
        }
        catch (Exception ex)
        {
            _fault(this, where, ex);
            return false;
        }
    }

    internal void RunPre(TickInfo tick)
    {
        if (Pre is { } pre) Guard("Pre", () => pre(tick));
    }

    internal void RunPost(TickInfo tick)
    {
        if (Post is { } post) Guard("Post", () => post(tick));
    }

    internal void RunGameLog(LogLevel level, string text)
    {
        if (GameLog is { } log) Guard("a game-log handler", () => log(level, text));
    }
}

/// <summary>A mod's work queue, run on the tick thread at the next step.</summary>
public sealed class ModScheduler
{
    private readonly ModContext _mod;
    private readonly object _lock = new();
    private List<Action> _queue = [];

    internal ModScheduler(ModContext mod)
    {
        _mod = mod;
        SynchronizationContext = new Context(this);
    }

    /// <summary>An await on the mod's code resumes through this, at the next step.</summary>
    public SynchronizationContext SynchronizationContext { get; }

    /// <summary>Run work at the next step; any thread may post.</summary>
    public void Post(Action work)
    {
        lock (_lock) _queue.Add(work);
    }

    /// <summary>Run what was posted before this step; what that posts waits for the next.</summary>
    internal void Drain()
    {
        List<Action> batch;
        lock (_lock) (batch, _queue) = (_queue, []);
        foreach (var work in batch) _mod.Guard("scheduled work", work);
    }

    internal void Clear()
    {
        lock (_lock) _queue = [];
    }

    private sealed class Context(ModScheduler scheduler) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => scheduler.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => d(state);
        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>A mod's inbox: what other mods sent it.</summary>
public sealed class Messages
{
    private readonly List<(ModContext From, object Body)> _inbox = [];

    /// <summary>The messages waiting, oldest first; they leave the inbox.</summary>
    public IReadOnlyList<object> Take()
    {
        lock (_inbox)
        {
            var bodies = _inbox.Select(m => m.Body).ToArray();
            _inbox.Clear();
            return bodies;
        }
    }

    /// <summary>Drop what a retired mod sent.</summary>
    public void DropFrom(ModContext sender)
    {
        lock (_inbox) _inbox.RemoveAll(m => m.From == sender);
    }

    internal void Clear()
    {
        lock (_inbox) _inbox.Clear();
    }

    internal void Add(ModContext from, object body)
    {
        lock (_inbox) _inbox.Add((from, body));
    }
}
