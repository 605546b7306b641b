/*
 * Serves a fake players service to native callers through a table of cdecl function pointers,
 * built once in native memory by Create. Each entry validates its pointers, looks up the currently
 * active PlayersFake, and turns the result or any exception into a status code. PlayersFake holds
 * sixteen slots under one lock. Join and Leave only queue changes. Scan applies those changes,
 * rebuilds the snapshot that list, get and find read, and appends join and leave events to a ring
 * of the newest 64 events. Positions come from the last scan, except for callers on the tick
 * thread, who may get the live value.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Kiln.Api.Game;
namespace Kiln.TestKit;
/// <summary>The players table: <c>status</c>, <c>list</c>, <c>get</c>, <c>find_name</c>,
/// <c>find_steam_id</c>, <c>position</c>, and <c>events</c>. A game's list calls have to work against it.</summary>

internal static partial class PlayersTable
{
    /// <summary>
    /// Null until the first Create. After that, every Create returns this same address.
    /// </summary>
    private static unsafe PlayersAbi.Table* _table;

    /// <summary>
    /// Resolved on every call, so an entry sees whichever harness is active at that moment. It is
    /// null when no harness runs or the players service is not enabled, and most entries then
    /// answer Unavailable.
    /// </summary>
    private static PlayersFake? Fake => FakeTables.Active(FakeTables.PlayersService)?.PlayersFake;

    /// <summary>The table, allocated once in native memory with this file's entries.</summary>
    public static unsafe nint Create()
    {
        if (_table == null)
        {
            // The allocation is zeroed, so any pointer in the struct that is not assigned below
            // stays null.
            var table = (PlayersAbi.Table*)NativeMemory.AllocZeroed((nuint)sizeof(PlayersAbi.Table));
            // The header's size and version let a native reader check which layout it was handed.
            table->Header = new ServiceHeader { Size = (uint)sizeof(PlayersAbi.Table), Version = PlayersAbi.Version };
            table->Status = &Status;
            table->List = &List;
            table->Get = &Get;
            table->FindName = &FindName;
            table->FindSteamId = &FindSteamId;
            table->Position = &Position;
            table->Events = &Events;
            table->LastSeq = &LastSeq;
            table->Subscribe = &Subscribe;
            table->Unsubscribe = &Unsubscribe;
            table->RawSlot = &RawSlot;
            table->ReplayLog = &ReplayLog;
            table->ProbePosition = &ProbePosition;
            _table = table;
        }
        return (nint)_table;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int Status(PlayersAbi.Status* out_)
    {
        try
        {
            // The caller sets Size on its struct. A struct smaller than this build's is rejected
            // instead of being overrun.
            if (out_ is null || out_->Size < (uint)sizeof(PlayersAbi.Status))
                return FakeTables.InvalidArgument;
            // LastSeq is filled even with no active fake, because the sequence counter is static
            // and outlives any harness.
            var status = new PlayersAbi.Status { Size = (uint)sizeof(PlayersAbi.Status), LastSeq = PlayersFake.LastSeq };
            Fake?.FillStatus(ref status);
            *out_ = status;
            return FakeTables.Ok;
        }
        catch
        {
            return FakeTables.Internal;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int List(uint flags, PlayersAbi.Player* out_, uint capacity, uint* count)
    {
        try
        {
            // A null buffer is allowed only with capacity zero, which makes a count query. With 5
            // players it returns count 5 and BufferTooSmall; with none it returns 0 and Ok.
            if (count is null || (out_ is null && capacity > 0))
                return FakeTables.InvalidArgument;
            var fake = Fake;
            if (fake is null)
                return FakeTables.Unavailable;
            var players = fake.Snapshot(flags);
            *count = (uint)players.Length;
            // A caller that brought too little room gets `buffer_too_small` and the count;
            // fill what fits and tell them so.
            var fit = Math.Min((uint)players.Length, capacity);
            for (uint i = 0; i < fit; i++)
                out_[i] = players[i];
            // Example: 5 players and capacity 3 set the count to 5, copy entries 0 to 2, and
            // return BufferTooSmall.
            return players.Length > capacity ? FakeTables.BufferTooSmall : FakeTables.Ok;
        }
        catch
        {
            return FakeTables.Internal;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int Get(uint entity, PlayersAbi.Player* out_)
    {
        try
        {
            if (out_ is null)
                return FakeTables.InvalidArgument;
            var fake = Fake;
            if (fake is null)
                return FakeTables.Unavailable;
            // This searches the last snapshot, so a player who joined after the last Scan is not
            // found yet.
            foreach (var player in fake.Snapshot(PlayersAbi.ListAll))
                if (player.Entity == entity)
                {
                    *out_ = player;
                    return FakeTables.Ok;
                }
            return FakeTables.NotFound;
        }
        catch
        {
            return FakeTables.Internal;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int FindName(NativeStr name, PlayersAbi.Player* out_)
    {
        try
        {
            if (out_ is null)
                return FakeTables.InvalidArgument;
            var fake = Fake;
            if (fake is null)
                return FakeTables.Unavailable;
            var query = name.ToString();
            var players = fake.Snapshot(PlayersAbi.ListAll);
            // Exact pass first, then the ASCII-case-insensitive pass.
            foreach (var exact in new[] { true, false })
            {
                // Within each pass, in-game players are tried before any others, which makes four
                // passes in all. The first hit wins, so an exact match on anyone beats a
                // case-insensitive match.
                foreach (var inGame in new[] { true, false })
                    foreach (var player in players)
                        if ((player.State == PlayersAbi.StateInGame) == inGame)
                        {
                            var candidate = PlayersFake.NameOf(player);
                            if (exact ? candidate == query : AsciiEqualsIgnoreCase(candidate, query))
                            {
                                *out_ = player;
                                return FakeTables.Ok;
                            }
                        }
            }
            return FakeTables.NotFound;
        }
        catch
        {
            return FakeTables.Internal;
        }
    }

    /// <summary>
    /// Only ASCII characters fold case, and a character at 128 or above must match exactly.
    /// Example: "Bob" and "bOB" are equal, but "É" and "é" are not. Lengths are compared first, in
    /// UTF-16 code units.
    /// </summary>
    private static bool AsciiEqualsIgnoreCase(string a, string b)
    {
        if (a.Length != b.Length)
            return false;
        for (var i = 0; i < a.Length; i++)
        {
            var x = a[i];
            var y = b[i];
            if (x != y && (x >= 128 || y >= 128 || char.ToLowerInvariant(x) != char.ToLowerInvariant(y)))
                return false;
        }
        return true;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int FindSteamId(ulong steamId, PlayersAbi.Player* out_)
    {
        try
        {
            if (out_ is null)
                return FakeTables.InvalidArgument;
            var fake = Fake;
            if (fake is null)
                return FakeTables.Unavailable;
            // Zero never matches, even if some record holds a zero Steam id.
            if (steamId == 0)
                return FakeTables.NotFound;
            // A match also needs the HasSteamId flag, so a record with the right number but
            // without the flag is skipped.
            foreach (var player in fake.Snapshot(PlayersAbi.ListAll))
                if (player.SteamId == steamId && (player.Flags & PlayersAbi.HasSteamId) != 0)
                {
                    *out_ = player;
                    return FakeTables.Ok;
                }
            return FakeTables.NotFound;
        }
        catch
        {
            return FakeTables.Internal;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int Position(uint entity, PlayersAbi.Vec3* out_)
    {
        try
        {
            if (out_ is null)
                return FakeTables.InvalidArgument;
            var fake = Fake;
            if (fake is null)
                return FakeTables.Unavailable;
            // Off the tick thread the answer is the position captured at the last Scan. On the
            // tick thread, PositionOf may return the live value.
            var position = fake.PositionOf(entity, FakeTables.OnTickThread);
            // NotFound means the entity had no entry in the last scan's position map.
            if (position is not { } p)
                return FakeTables.NotFound;
            *out_ = new PlayersAbi.Vec3 { X = p.X, Y = p.Y, Z = p.Z };
            return FakeTables.Ok;
        }
        catch
        {
            return FakeTables.Internal;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int Events(ulong afterSeq, PlayersAbi.Event* out_, uint capacity, uint* count)
    {
        try
        {
            if (count is null || (out_ is null && capacity > 0))
                return FakeTables.InvalidArgument;
            *count = 0;
            var fake = Fake;
            if (fake is null)
                return FakeTables.Unavailable;
            // The result is Ok even when more events remain. A caller pages by calling again with
            // afterSeq set to the last Seq it received.
            var events = fake.EventsAfter(afterSeq, capacity);
            for (var i = 0; i < events.Count; i++)
                out_[i] = events[i];
            *count = (uint)events.Count;
            return FakeTables.Ok;
        }
        catch
        {
            return FakeTables.Internal;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static ulong LastSeq()
    {
        return PlayersFake.LastSeq;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int Subscribe(ulong owner, nint fn, nint user, ulong* handle)
    {
        // Every call answers Unavailable, and handle is never written.
        return FakeTables.Unavailable;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int Unsubscribe(ulong handle)
    {
        return FakeTables.Unavailable;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int RawSlot(uint slot, PlayersAbi.SlotRaw* out_)
    {
        // The thread check comes first, so an off-thread caller sees WrongThread rather than
        // Unavailable.
        if (!FakeTables.OnTickThread)
            return FakeTables.WrongThread;
        return FakeTables.Unavailable;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int ReplayLog(NativeStr* lines, uint count, PlayersAbi.Player* out_, uint capacity,
        uint* outCount, PlayersAbi.Event* events, uint eventsCapacity, uint* outEvents)
    {
        // Every call answers Unavailable, and none of the outputs is written.
        return FakeTables.Unavailable;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int ProbePosition(uint entity, PlayersAbi.Vec3* out_)
    {
        try
        {
            if (out_ is null)
                return FakeTables.InvalidArgument;
            // Unlike Position, this needs the tick thread. It answers Unavailable, not NotFound,
            // for an entity that is absent from the last snapshot.
            if (!FakeTables.OnTickThread)
                return FakeTables.WrongThread;
            var fake = Fake;
            if (fake is null || !fake.IsPlayerInGame(entity))
                return FakeTables.Unavailable;
            if (fake.PositionOf(entity, true) is not { } p)
                return FakeTables.NotFound;
            *out_ = new PlayersAbi.Vec3 { X = p.X, Y = p.Y, Z = p.Z };
            return FakeTables.Ok;
        }
        catch
        {
            return FakeTables.Internal;
        }
    }
}

/// <summary>The fake players service: sixteen slots, a snapshot rebuilt on each scan, and a ring of events.</summary>
internal sealed class PlayersFake(KilnHarness harness)
{
    /// <summary>
    /// The low 6 bits of an entity id hold the slot index, and sixteen slots fit well inside that.
    /// </summary>
    public const int Slots = 16;
    /// <summary>
    /// Emit drops the oldest events past this count. A reader more than 64 events behind silently
    /// loses the gap.
    /// </summary>
    private const int Ring = 64;

    private readonly object _lock = new();
    private readonly FakePlayer?[] _slots = new FakePlayer?[Slots];
    /// <summary>
    /// Each join into a slot bumps that slot's counter, so a reused slot yields a new entity id.
    /// </summary>
    private readonly uint[] _generation = new uint[Slots];
    /// <summary>
    /// Players queued by Join; the next Scan brings them in game.
    /// </summary>
    private readonly List<FakePlayer> _joining = [];
    /// <summary>
    /// Players queued by Leave; the next Scan reports them and frees their slots.
    /// </summary>
    private readonly List<FakePlayer> _leaving = [];
    private readonly Queue<PlayersAbi.Event> _ring = new();
    /// <summary>
    /// Scan and Clear replace this array and never change it in place, so an array already handed
    /// out by Snapshot stays as it was.
    /// </summary>
    private PlayersAbi.Player[] _snapshot = [];
    // What the last scan put in the snapshot per entity, so `position` can answer for
    // exactly the connected list; positions read on the tick thread use the live value.
    private readonly Dictionary<uint, WorldPosition?> _snapPositions = new();
    /// <summary>
    /// The next id handed to a join that passes zero. It rises by one per such join.
    /// </summary>
    private ulong _nextSteam = 76561200079896576UL;
    /// <summary>
    /// This counter is static, so every PlayersFake shares one sequence, and Clear does not reset
    /// it.
    /// </summary>
    private static long _seq;
    /// <summary>
    /// Counts calls to Scan and is reported as Scans in the status.
    /// </summary>
    private ulong _scans;

    public static ulong LastSeq => (ulong)Interlocked.Read(ref _seq);

    /// <summary>
    /// InGame and Connected come from the snapshot, so joins and leaves since the last Scan do not
    /// show yet.
    /// </summary>
    public void FillStatus(ref PlayersAbi.Status s)
    {
        lock (_lock)
        {
            s.Source = PlayersAbi.SourceRecords;
            s.Records = 0;
            s.Admin = 1;
            s.Positions = 1;
            s.Log = 0;
            s.MapOk = 0;
            s.LayoutOk = 0;
            s.Simulated = 1;
            s.Slots = Slots;
            s.InGame = (uint)_snapshot.Count(p => p.State == PlayersAbi.StateInGame);
            s.Connected = (uint)_snapshot.Length;
            s.Scans = _scans;
        }
    }

    public FakePlayer Join(string name, ulong steamId, PlayerPermissions rights, bool isAdmin,
        WorldPosition? position, uint userGroupId)
    {
        lock (_lock)
        {
            // Takes the lowest free slot.
            var slot = Array.IndexOf(_slots, null);
            if (slot < 0)
                throw new InvalidOperationException($"the server is full: all {Slots} player slots are taken (a player who leaves frees the slot at the next step)");
            if (steamId == 0)
                steamId = _nextSteam++;
            // A Leaving player still holds its slot until Scan, so rejoining with the same Steam
            // id before the next scan throws.
            foreach (var other in _slots)
                if (other is not null && other.SteamId == steamId)
                    throw new InvalidOperationException($"Steam id {steamId} is on the server already ({other.Name})");
            // Example: the first join into slot 3 gives 3 + (1 << 6) = 67, and the next join into
            // slot 3 gives 3 + 128 = 131.
            var entity = (uint)slot + (++_generation[slot] << 6);
            var player = new FakePlayer(this, name, steamId, slot, entity, rights, isAdmin, userGroupId, position);
            _slots[slot] = player;
            // The player stays Joining, outside the snapshot and with no event, until the next
            // Scan.
            _joining.Add(player);
            return player;
        }
    }

    public bool Leave(FakePlayer player)
    {
        lock (_lock)
        {
            // Leaving twice returns false and changes nothing.
            if (player.Phase is FakePlayer.Stage.Leaving or FakePlayer.Stage.Left)
                return false;
            if (player.Phase == FakePlayer.Stage.Joining)
            {
                // Joined and left between two scans: it emits nothing on either side.
                _joining.Remove(player);
                _slots[player.Slot] = null;
                player.Phase = FakePlayer.Stage.Left;
                return true;
            }
            // An in-game player keeps its slot and its snapshot entry until Scan reports the
            // leave.
            player.Phase = FakePlayer.Stage.Leaving;
            _leaving.Add(player);
            return true;
        }
    }

    public IReadOnlyList<FakePlayer> Present
    {
        // This includes Joining and Leaving players, so it can differ from the snapshot.
        get { lock (_lock) return _slots.Where(p => p is not null && p.Phase is FakePlayer.Stage.Joining or FakePlayer.Stage.InGame or FakePlayer.Stage.Leaving).ToArray()!; }
    }

    internal ulong CurrentStep => harness.CurrentStep;

    /// <summary>
    /// Hands out the same object that every method here locks on.
    /// </summary>
    internal object Lock => _lock;

    /// <summary>Do one scan: leaving players are reported and freed, joining players come in game,
    /// the snapshot is rebuilt, and each join is reported once. Returns the number of leaves.</summary>
    public int Scan(ulong step)
    {
        lock (_lock)
        {
            _scans++;
            var delivered = 0;
            // Leaves are reported first, each carrying state InGame, and their slots are freed
            // before the new snapshot is built.
            foreach (var player in _leaving)
            {
                Emit(PlayersAbi.EventLeft, step, player.Native(PlayersAbi.StateInGame));
                _slots[player.Slot] = null;
                player.Phase = FakePlayer.Stage.Left;
                delivered++;
            }
            _leaving.Clear();
            // The pending joins are copied and cleared so they can be promoted and later reported
            // exactly once.
            var joined = _joining.ToArray();
            _joining.Clear();
            foreach (var player in joined)
            {
                player.Phase = FakePlayer.Stage.InGame;
                player.JoinedStep = step;
            }
            var snapshot = new List<PlayersAbi.Player>();
            _snapPositions.Clear();
            foreach (var player in _slots)
            {
                if (player is null || player.Phase != FakePlayer.Stage.InGame)
                    continue;
                // Freezes the live position as of this scan. Off-thread position reads return this
                // copy.
                player.SeenPosition = player.LivePosition;
                snapshot.Add(player.Native(PlayersAbi.StateInGame));
                // The key here is the slot number plus one.
                _snapPositions[(uint)(player.Slot + 1)] = player.SeenPosition;
            }
            // Join events are emitted after all leaves of the step and under the same lock as the
            // new snapshot. A reader that locks therefore sees both the events and the snapshot
            // together.
            foreach (var player in joined)
            {
                Emit(PlayersAbi.EventJoined, step, player.Native(PlayersAbi.StateInGame));
            }
            _snapshot = snapshot.ToArray();
            // Only leaves are counted; joins are not.
            return delivered;
        }
    }

    /// <summary>
    /// Empties the players, queues, ring and snapshot. The sequence counter, slot generations, scan
    /// count and Steam id counter keep their values, so later ids and sequence numbers keep rising.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            foreach (var player in _slots)
                if (player is not null)
                    player.Phase = FakePlayer.Stage.Left;
            Array.Clear(_slots);
            _joining.Clear();
            _leaving.Clear();
            _ring.Clear();
            _snapshot = [];
            _snapPositions.Clear();
        }
    }

    /// <summary>
    /// Both callers hold _lock. Seq uses Interlocked because the counter is static and shared
    /// across instances.
    /// </summary>
    private void Emit(uint kind, ulong step, PlayersAbi.Player player)
    {
        var ev = new PlayersAbi.Event
        {
            Seq = (ulong)Interlocked.Increment(ref _seq),
            Kind = kind,
            Step = step,
            Player = player,
        };
        _ring.Enqueue(ev);
        while (_ring.Count > Ring)
            _ring.Dequeue();
    }

    public PlayersAbi.Player[] Snapshot(uint flags)
    {
        // Returns the current array itself, so callers share it without a copy.
        lock (_lock) return _snapshot;
    }

    /// <summary>
    /// Walks the ring from oldest to newest and stops at capacity, so capacity 0 returns nothing.
    /// Example: with seqs 10 to 20 held, after 15 and capacity 3 give 16, 17 and 18.
    /// </summary>
    public List<PlayersAbi.Event> EventsAfter(ulong after, uint capacity)
    {
        var list = new List<PlayersAbi.Event>();
        lock (_lock)
            foreach (var ev in _ring)
            {
                if (list.Count >= capacity)
                    break;
                if (ev.Seq > after)
                    list.Add(ev);
            }
        return list;
    }

    public bool IsPlayerInGame(uint entity)
    {
        lock (_lock) return _snapshot.Any(p => p.Entity == entity);
    }

    /// <summary>
    /// Only keys in the last scan's position map are answered. With live set, entity minus one is
    /// taken as a slot index, and that slot's live position is used while it is InGame or Leaving;
    /// otherwise the scan value is returned.
    /// </summary>
    public WorldPosition? PositionOf(uint entity, bool live)
    {
        lock (_lock)
        {
            if (!_snapPositions.TryGetValue(entity, out var snap))
                return null;
            if (!live)
                return snap;
            var i = (int)entity - 1;
            // The unsigned cast turns a negative index into an out-of-range one: entity 0 gives
            // -1, which becomes a huge uint, so the slot is null.
            var slot = (uint)i < Slots ? _slots[i] : null;
            return slot is { Phase: FakePlayer.Stage.InGame or FakePlayer.Stage.Leaving } ? slot.LivePosition : snap;
        }
    }

    public static unsafe string NameOf(PlayersAbi.Player p)
    {
        // At most 127 bytes are decoded as UTF-8, whatever NameLen says.
        var source = new System.ReadOnlySpan<byte>(p.Name, (int)Math.Min(p.NameLen, 127));
        return System.Text.Encoding.UTF8.GetString(source);
    }
}
