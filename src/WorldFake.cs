using System.Text.Json;
using System.Text.Json.Nodes;

namespace Kiln.TestKit;

/// <summary>
/// A stand-in for the game's world and its save folder, behind the `kiln.saves` table: the
/// world's id, revision and time, kept in a state file in the harness's own save folder so a
/// harness keeps its world id across runs.
/// <list type="bullet">
///   <item><description><b>Requests.</b> One slot, at most one save in flight: a request is
///   accepted once the world is loaded and no save is being written, the autosave timer arms
///   one every 30 s of virtual time, and a request still waiting while no world is loaded fails
///   after 60 s.</description></item>
///   <item><description><b>Events.</b> <c>world_loaded</c>, <c>saving</c>, <c>save_done</c>
///   (its save sequence naming the <c>saving</c> that began it) and <c>save_failed</c>, queued
///   for the service and followed by a pump.</description></item>
///   <item><description><b>Paths.</b> The save folder, the data root and the backups folder.
///   </description></item>
/// </list>
/// </summary>
internal sealed partial class WorldFake
{
    private const int QueueMax = 256;
    private const long AutosaveMs = 30_000;                // periodic autosave cadence
    private const long RequestTimeoutMs = 60_000;          // how long a request may wait
    internal const string StateFileName = "kiln-testkit-world.json";

    /// <summary>
    /// Static, so sequence numbers keep rising across fakes and harnesses and never repeat within a
    /// process.
    /// </summary>
    private static long _seq;                              // event ordering within a process
    public static ulong LastSeq => (ulong)Interlocked.Read(ref _seq);

    private readonly KilnHarness _harness;
    private readonly object _lock = new();                 // requests, queue, stats
    private readonly List<SavesAbi.Event> _queue = [];

    private bool _loaded, _killed, _queuedSincePump;
    private uint? _pending;
    private long _pendingSinceMs;
    private long _lastRequestMs;                           // the autosave timer's own reference point
    private (ulong Seq, uint Reason, uint NewRevision, long StartMs)? _writing;  // null: nothing saving

    // Counters.
    private ulong _accepted, _written, _failed;
    private ulong _stepsSincePump;                         // game steps since the last pump
    private uint _lastReason;
    private long _lastWrittenUnixMs, _lastAcceptedUnixMs;  // 0: never within this process
    private double _lastDurationMs;

    public WorldFake(KilnHarness harness, Guid? worldId)
    {
        _harness = harness;
        Directory.CreateDirectory(SaveDirectory);
        var state = ReadState();                           // first run in this harness: a new world
        // An explicit id wins; otherwise the folder's recorded current world is reused, and a
        // missing or unparsable entry gives a new id.
        Id = worldId ?? (Guid.TryParse(state?["current"]?.GetValue<string>(), out var id) ? id : Guid.NewGuid());
        if (Id == Guid.Empty) throw new ArgumentException("the world id cannot be the empty GUID", nameof(worldId));
        // A world with no recorded entry starts at revision 0, which marks world_loaded as a new
        // world.
        if (state?["worlds"]?[Id.ToString()] is JsonObject entry)
        {
            Revision = (uint?)entry["revision"] ?? 0;
            Unix = (uint?)entry["unix"] ?? 0;
        }
        WriteState();                                      // records the id as this folder's current world
    }

    public Guid Id { get; }
    public uint Revision { get; private set; }
    public uint Unix { get; private set; }
    public string SaveDirectory => Path.Combine(_harness.ServerDirectory, "savegame");
    public string DataRoot => Path.Combine(_harness.DataDirectory, "worlds");
    public string BackupsDirectory => Path.Combine(_harness.KilnDirectory, "backups");
    public bool Loaded { get { lock (_lock) return _loaded; } }
    public ulong Written { get { lock (_lock) return _written; } }

    // ---- the table's own entries (SavesTable) ----------------------------------------------

    public int Request(uint reason)
    {
        lock (_lock)
        {
            if (_killed) return SavesAbi.NotRunning;
            // While a request is waiting, a later one is still answered Ok but dropped, so callers
            // cannot tell the two apart.
            if (_pending == null)                          // one slot
            {
                _pending = reason;
                _pendingSinceMs = _harness.VirtualMs;
            }
            return SavesAbi.Ok;
        }
    }

    public SavesAbi.Event? Next(ulong after)
    {
        // The queue is kept in sequence order, so the first event past after is the oldest unseen
        // one; events are never removed.
        lock (_lock)
            foreach (var e in _queue)
                if (e.Seq > after) return e;
        return null;
    }

    /// <summary>This folder's own paths: Unsupported for the world file, Argument for an
    /// unknown kind.</summary>
    public string PathOf(int kind, out int rc)
    {
        rc = SavesAbi.Ok;
        switch (kind)
        {
            case SavesAbi.PathSaveDir: return SaveDirectory;
            case SavesAbi.PathData: return DataRoot;
            case SavesAbi.PathBackups: return BackupsDirectory;
            case SavesAbi.PathWorldFile: rc = SavesAbi.Unsupported; return null;
            default: rc = SavesAbi.Argument; return null;
        }
    }

    // ---- the kit's own per-step dispatch (FakeTables) --------------------------------------

    public void BeforeStep(ulong step, bool serverRunning)
    {
        var pump = false;
        lock (_lock)
        {
            if (_killed) return;

            // A save begun on an earlier step completes now.
            CompleteWrite(step);

            var now = _harness.VirtualMs;
            if (!_loaded && serverRunning)                  // world_loaded
            {
                _loaded = true;
                // The autosave timer starts at load; for example, a world loaded at 5,000 ms with
                // no request arms an autosave at 35,000 ms.
                _lastRequestMs = now;
                Queue(new SavesAbi.Event { Kind = SavesAbi.EvLoaded, Step = step, Revision = Revision,
                                           WorldUnix = Unix, Flags = Revision == 0 ? SavesAbi.FlagNewWorld : 0 });
            }

            // A request waiting while no world is loaded fails once it has waited out the timeout.
            if (_pending is { } timed && !_loaded && now - _pendingSinceMs >= RequestTimeoutMs)
            { _pending = null; _failed++; Queue(new() { Kind = SavesAbi.EvFailed, Reason = timed, Step = step, Revision = Revision, Flags = SavesAbi.FlagTimeout }); }

            if (_loaded)
            {
                if (_pending == null && _writing == null && now - _lastRequestMs >= AutosaveMs)
                { _pending = SavesAbi.ReasonAutosave; _pendingSinceMs = now; } // the autosave timer is due
                if (_pending is { } reason && _writing == null)
                {
                    pump |= Accept(reason, step);
                }
            }
        }
        // The pump runs outside the lock, because the service's pump calls back into NextEvent,
        // which takes the same lock.
        if (pump) Pump(SavesAbi.DrainRequests);
    }

    // A test's own lever: players leaving arms a request.
    public void PlayersLeft(int count)
    {
        // The player-left reason is passed straight through and is not one of the reasons
        // SavesTable accepts from outside.
        if (count > 0) Request(SavesAbi.ReasonPlayerLeft);
    }

    public void AfterScan()
    {
        bool pump;
        lock (_lock)
        {
            if (_killed) return;
            // Pump only when something was queued since the last pump, or when the test's own
            // interval says one is due.
            _stepsSincePump++;
            var interval = SavesTable.PumpInterval;
            // For example, with an interval of 4 and nothing queued, the fourth scan after a pump
            // triggers one.
            pump = _queuedSincePump || (interval > 0 && _stepsSincePump >= interval);
        }
        if (pump) Pump(SavesAbi.DrainScan);
    }

    // ---- the shutdown save (FakeTables) ----------------------------------------------------

    public void ShutdownSave(ulong step)
    {
        lock (_lock)
        {
            if (_killed || !_loaded)
            {
                // No world: nothing to save.
                return;
            }
            // Any in-flight save is finished first, so the shutdown save gets the next revision
            // and never overlaps another save.
            CompleteWrite(step);                               // a save the game had begun still completes
            _pending = null;                                   // a waiting request is abandoned
            Accept(SavesAbi.ReasonShutdown, step);
        }
        Pump(SavesAbi.DrainRequests);
        // The shutdown save completes right away without waiting for a step, so save_done is
        // queued before the final pump of kind 2.
        lock (_lock) CompleteWrite(step);
        Pump(2);
    }

    public void Kill()
    {
        // After kill every entry answers NotRunning or returns early, and an unfinished save never
        // reports done.
        lock (_lock) { _killed = true; _pending = null; _writing = null; }
    }

    // ---- the status and the event queue ---------------------------------------------------

    public unsafe void FillStatus(ref SavesAbi.Status status)
    {
        lock (_lock)
        {
            status.Features = SavesAbi.CanRequest | SavesAbi.CanWrite | SavesAbi.CanLoad | SavesAbi.CanReason;
            status.State = _killed || !_loaded ? SavesAbi.StateNone : _writing != null ? SavesAbi.StateSaving : SavesAbi.StateRunning;
            status.LastReason = _lastReason;
            fixed (byte* guid = status.Guid) Id.TryWriteBytes(new Span<byte>(guid, 16));
            status.HasGuid = 1;
            status.Revision = Revision;
            status.PendingRequest = (ushort)(_pending ?? 0);
            status.WorldUnix = Unix;
            status.LastWrittenUnixMs = _lastWrittenUnixMs;
            status.LastAcceptedUnixMs = _lastAcceptedUnixMs;
            status.LastDurationMs = _lastDurationMs;
            status.AutosaveIntervalNs = AutosaveMs * 1_000_000;
            status.Accepted = _accepted;
            status.Written = _written;
            status.Failed = _failed;
            status.Step = _harness.CurrentStep;
        }
    }

    /// <summary>Queue an event for the service (the oldest go past QueueMax); returns its seq.</summary>
    private unsafe ulong Queue(SavesAbi.Event e)
    {
        e.Size = (uint)sizeof(SavesAbi.Event);
        e.Seq = (ulong)Interlocked.Increment(ref _seq);
        e.UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        e.Flags |= SavesAbi.FlagHasGuid;
        Id.TryWriteBytes(new Span<byte>(e.Guid, 16));
        _queue.Add(e);
        if (_queue.Count > QueueMax) _queue.RemoveAt(0);
        _queuedSincePump = true;
        return e.Seq;
    }

    // ---- one request's own acceptance and completion ---------------------------------------

    private bool Accept(uint reason, ulong step)
    {
        _pending = null;                                   // one decision per request
        _accepted++;
        _lastReason = reason;
        _lastAcceptedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _lastRequestMs = _harness.VirtualMs;
        var newRevision = Revision + 1;
        var seq = Queue(new() { Kind = SavesAbi.EvSaving, Reason = reason, Step = step,
                                Revision = newRevision, Flags = SavesAbi.SaveSnapshotCapture });
        _writing = (seq, reason, newRevision, _harness.VirtualMs);
        return true;
    }

    // Completes the in-flight write: the world's revision and time advance and persist.
    private void CompleteWrite(ulong step)
    {
        if (_writing is not (var seq, var reason, var newRevision, var startMs)) return;
        _writing = null;
        // The world's time always moves forward by at least a second, even when two saves fall in
        // the same wall-clock second.
        var unix = (uint)Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Unix + 1L);  // strictly later
        Revision = newRevision;
        Unix = unix;
        WriteState();
        _written++;
        _lastWrittenUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _lastDurationMs = _harness.VirtualMs - startMs;
        Queue(new() { Kind = SavesAbi.EvWritten, Reason = reason, Step = step, Revision = newRevision,
                      WorldUnix = unix, DurationMs = _lastDurationMs, SaveSeq = seq });
    }

    private void Pump(uint kind)
    {
        // Both counters are reset before the call, so anything the pump itself queues counts
        // toward the next pump.
        lock (_lock) { _queuedSincePump = false; _stepsSincePump = 0; }
        SavesTable.CallPump(kind);
    }

    // ---- the fake's own persisted state in the save folder ---------------------------------

    private string StateFile => Path.Combine(SaveDirectory, StateFileName);

    private JsonObject ReadState()
    {
        try { return File.Exists(StateFile) ? JsonNode.Parse(File.ReadAllText(StateFile)) as JsonObject : null; }
        catch (Exception ex) when (ex is IOException or JsonException) { throw new InvalidDataException(StateFile + ": " + ex.Message, ex); }
    }

    private void WriteState()
    {
        var state = ReadState() ?? new JsonObject();
        // A missing or non-object worlds value is replaced with an empty object, which drops
        // whatever it held.
        var worlds = state["worlds"] as JsonObject ?? (JsonObject)(state["worlds"] = new JsonObject());
        // Every recorded id keeps its entry; `current` marks the one this folder holds.
        worlds[Id.ToString()] = new JsonObject { ["revision"] = Revision, ["unix"] = Unix };
        state["current"] = Id.ToString();
        state["note"] = "Kiln.TestKit's world: what the game keeps in the world file header (id, revision, time). No game data.";
        var temp = StateFile + ".tmp";
        // Writing to a temp file and moving it over the state file means a reader sees either the
        // old file or the new one, never part of one.
        File.WriteAllText(temp, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, StateFile, overwrite: true);       // one whole-file write per save
    }
}
