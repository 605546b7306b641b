using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Kiln.TestKit;

/// <summary>
/// A stand-in for the native `saves` table the service looks up: its entries are this file's
/// own static [UnmanagedCallersOnly] methods (GetStatus, Request, NextEvent, SetPump, Path,
/// SetPumpInterval). Every entry reads `Fake` fresh on each call; while no fake is active a
/// request gets "not running", NextEvent finds no event and GetStatus leaves the facts empty,
/// and an entry that fails returns FakeTables.Internal without writing its out-parameter.
/// </summary>
internal static unsafe class SavesTable
{
    /// <summary>
    /// Pump state lives in statics, so it outlives any one fake and carries from harness to harness
    /// until SetPump replaces it.
    /// </summary>
    private static SavesAbi.Table* _table;

    // The pump the service registered through SetPump, and its user pointer.
    private static delegate* unmanaged[Cdecl]<uint, void*, void> _pump;
    private static void* _pumpUser;
    private static uint _pumpInterval;

    private static WorldFake Fake => FakeTables.Active(FakeTables.SavesService)?.WorldFake;

    /// <summary>A test's own pacing: while non-zero, a scan with nothing queued pumps only once
    /// at least this many game steps have passed since the last pump.</summary>
    public static uint PumpInterval => Volatile.Read(ref _pumpInterval);

    /// <summary>Whether the service has a pump registered.</summary>
    public static bool HasPump => _pump != null;

    /// <summary>The table, allocated once in native memory with this file's entries.</summary>
    public static nint Create()
    {
        if (_table == null)
        {
            var table = (SavesAbi.Table*)NativeMemory.AllocZeroed((nuint)sizeof(SavesAbi.Table));
            table->Header = new ServiceHeader { Size = (uint)sizeof(SavesAbi.Table), Version = SavesAbi.Version };
            table->GetStatus = &GetStatus;
            table->Request = &Request;
            table->NextEvent = &NextEvent;
            table->SetPump = &SetPump;
            table->Path = &Path;
            table->SetPumpInterval = &SetPumpInterval;
            _table = table;
        }
        return (nint)_table;
    }

    /// <summary>Call the pump the service registered, if any.</summary>
    public static void CallPump(uint kind)
    {
        var pump = _pump;
        if (pump != null) pump(kind, _pumpUser);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int GetStatus(SavesAbi.Status* out_)
    {
        try
        {
            // Size works as a version check: a caller whose struct is smaller than this one is
            // refused rather than overrun.
            if (out_ == null || out_->Size < (uint)sizeof(SavesAbi.Status)) return SavesAbi.Argument;
            // LastSeq is process-wide and filled even with no fake, so the service can see the
            // sequence without a running game.
            var status = new SavesAbi.Status { Size = (uint)sizeof(SavesAbi.Status), LastSeq = WorldFake.LastSeq };
            Fake?.FillStatus(ref status);              // no fake yet: leave the facts empty
            *out_ = status;
            return SavesAbi.Ok;
        }
        catch { return FakeTables.Internal; }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int Request(uint reason)
    {
        try
        {
            var fake = Fake;
            if (fake == null) return SavesAbi.NotRunning;     // no game run
            // Only a request save can be asked for from outside; the shutdown save comes from the
            // kit itself, and any other reason is an argument error.
            return reason switch
            {
                SavesAbi.ReasonRequest => fake.Request(reason),
                SavesAbi.ReasonShutdown => SavesAbi.InvalidState,
                _ => SavesAbi.Argument
            };
        }
        catch { return FakeTables.Internal; }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int NextEvent(ulong afterSeq, SavesAbi.Event* out_)
    {
        try
        {
            if (out_ == null) return SavesAbi.Argument;
            var @event = Fake?.Next(afterSeq);                // none before the fake: an empty queue
            // With no fake or nothing after afterSeq, NoEvent is returned and out_ is not written.
            if (@event is null) return SavesAbi.NoEvent;
            *out_ = @event.Value;
            return SavesAbi.Ok;
        }
        catch { return FakeTables.Internal; }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int SetPump(ulong owner, delegate* unmanaged[Cdecl]<uint, void*, void> fn, void* user, ulong* lastSeq)
    {
        // A null fn clears the pump, so HasPump reads false afterwards.
        _pump = fn;
        _pumpUser = user;
        if (lastSeq != null) *lastSeq = WorldFake.LastSeq;
        return SavesAbi.Ok;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int Path(int kind, byte* buffer, nuint capacity, nuint* outLen)
    {
        try
        {
            // A null buffer is allowed only with zero capacity, which lets a caller ask for the
            // length alone.
            if (outLen == null || (buffer == null && capacity > 0)) return SavesAbi.Argument;
            var fake = Fake;
            if (fake == null) return SavesAbi.NotRunning;     // no world loaded while no game runs
            var path = fake.PathOf(kind, out var rc);
            if (path is null) return rc;
            var utf8 = Encoding.UTF8.GetBytes(path);
            *outLen = (nuint)utf8.Length;                     // the total, whatever ran short
            // When the buffer is too short nothing is copied, but outLen still gives the size
            // needed, so the caller can retry.
            if (capacity < (nuint)utf8.Length) return SavesAbi.BufferTooSmall;
            utf8.CopyTo(new Span<byte>(buffer, utf8.Length));
            // The terminating zero is written only when there is room for it; a buffer of exactly
            // the byte length gets no terminator.
            if (capacity > (nuint)utf8.Length) buffer[utf8.Length] = 0;
            return SavesAbi.Ok;
        }
        catch { return FakeTables.Internal; }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int SetPumpInterval(uint steps)
    {
        Volatile.Write(ref _pumpInterval, steps);
        return SavesAbi.Ok;
    }
}
