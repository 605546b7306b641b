/*
 * Exercises the harness's fake world through the managed World object and through the native
 * kiln.saves table reached by raw pointers. It covers persistence across two harnesses that share
 * a server folder, which events trigger saves, the table's status codes and the pump callback.
 * EventsAfter walks the table's event log by sequence number. Pumped is static shared state, so
 * the pump test unregisters its callback and clears the list in finally.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using TestMods;
using Xunit;

namespace Kiln.TestKit.Tests;

/// <summary>The fake world, its saves and the kiln.saves table.</summary>
public sealed unsafe class WorldTests
{
    /// <summary>
    /// Looked up through Services.Get on every access rather than cached.
    /// </summary>
    private static SavesAbi.Table* Table => (SavesAbi.Table*)Services.Get("kiln.saves", 1);

    /// <summary>
    /// NextEvent fills e with the first event after seq, and each pass feeds that event's Seq back
    /// in. The list therefore holds every later event in order, ending at the first result other
    /// than Ok, such as NoEvent.
    /// </summary>
    private static List<SavesAbi.Event> EventsAfter(ulong seq)
    {
        var events = new List<SavesAbi.Event>();
        SavesAbi.Event e;
        while (Table->NextEvent(seq, &e) == SavesAbi.Ok)
        {
            events.Add(e);
            seq = e.Seq;
        }
        return events;
    }

    [Fact]
    public void SavedWorldIsReadBackByTheNextHarnessOnTheFolder()
    {
        // A fresh folder per run, so the second harness only sees what the first one wrote.
        var folder = Path.Combine(Path.GetTempPath(), "kiln-testkit-world-" + Guid.NewGuid().ToString("N"));
        try
        {
            Guid id;
            using (var harness = new KilnHarness(new KilnHarnessOptions { ServerDirectory = folder }))
            {
                // Before any step the server isn't running, so Save throws instead of writing.
                Assert.Contains("a save needs a running server", Assert.Throws<InvalidOperationException>(() => harness.World.Save()).Message);
                harness.Step(2);
                Assert.True(harness.World.Loaded);
                id = harness.World.Id;
                Assert.Equal(Path.Combine(harness.DataDirectory, "worlds", id.ToString()), harness.World.Directory);
                // Each explicit save raises Revision by one, starting from 1 on a new world.
                Assert.Equal(1u, harness.World.Save());
                Assert.Equal(2u, harness.World.Save());
                // Kill leaves Revision at 2 for the next harness; Stop would add a shutdown save,
                // as the autosave test shows.
                harness.Kill();
            }
            using (var harness = new KilnHarness(new KilnHarnessOptions { ServerDirectory = folder }))
            {
                Assert.Equal((id, 2u), (harness.World.Id, harness.World.Revision));
            }
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void AutosavePlayersLeavingAndTheStopSaveTheWorld()
    {
        using var harness = new KilnHarness();
        harness.Step(2);
        // start marks the end of the loading events, so the final check only sees saves made
        // afterwards.
        var start = EventsAfter(0).Last().Seq;
        // Loaded at step 2: 30 s of 40.8 ms steps later the autosave is accepted, and written a step after.
        harness.Step(735);
        // After 737 steps nothing is written yet; two more steps cover acceptance and the write.
        Assert.Equal(0u, harness.World.Revision);
        harness.Step(2);
        Assert.Equal(1u, harness.World.Revision);
        // Two players leave, yet Revision only reaches 2 and a single player-left save appears
        // among the written events.
        harness.Players.Join("alice").Leave();
        harness.Step();
        var player = harness.Players.Join("bob");
        harness.Step();
        player.Leave();
        harness.Step(3);
        Assert.Equal(2u, harness.World.Revision);
        // Stop writes one more save with the shutdown reason, taking Revision to 3.
        harness.Stop();
        Assert.Equal(3u, harness.World.Revision);
        Assert.Equal([SavesAbi.ReasonAutosave, SavesAbi.ReasonPlayerLeft, SavesAbi.ReasonShutdown],
            EventsAfter(start).Where(e => e.Kind == SavesAbi.EvWritten).Select(e => e.Reason));
    }

    [Fact]
    public void TableReportsTheSaveCycleAndItsErrors()
    {
        using var harness = new KilnHarness();
        // A Size of 8 is too small for the struct, so GetStatus answers Argument; Size is set to
        // the real struct size further down.
        var status = new SavesAbi.Status { Size = 8 };
        Assert.Equal(SavesAbi.Argument, Table->GetStatus(&status));
        harness.Step(2);
        var loaded = EventsAfter(0).Last();
        Assert.Equal((SavesAbi.EvLoaded, SavesAbi.FlagNewWorld), (loaded.Kind, loaded.Flags & SavesAbi.FlagNewWorld));
        // Callers may not request the shutdown or autosave reasons; only ReasonRequest is
        // accepted.
        Assert.Equal(SavesAbi.InvalidState, Table->Request(SavesAbi.ReasonShutdown));
        Assert.Equal(SavesAbi.Argument, Table->Request(SavesAbi.ReasonAutosave));
        Assert.Equal(SavesAbi.Ok, Table->Request(SavesAbi.ReasonRequest));
        harness.Step(2);
        var cycle = EventsAfter(loaded.Seq);
        Assert.Equal([SavesAbi.EvSaving, SavesAbi.EvWritten], cycle.Select(e => e.Kind));
        // A Written event's SaveSeq points back at the Saving event that began the same cycle.
        Assert.Equal(cycle[0].Seq, cycle[1].SaveSeq);
        // loaded is reused as the output slot; no event follows Written.
        Assert.Equal(SavesAbi.NoEvent, Table->NextEvent(cycle[1].Seq, &loaded));

        status.Size = (uint)sizeof(SavesAbi.Status);
        Assert.Equal(SavesAbi.Ok, Table->GetStatus(&status));
        Assert.Equal((1u, 1UL, SavesAbi.StateRunning, SavesAbi.ReasonRequest), (status.Revision, status.Written, status.State, status.LastReason));

        nuint length;
        var buffer = stackalloc byte[4];
        // Four bytes can't hold the path, so Path returns BufferTooSmall but still reports the
        // needed length, which sizes the second call's buffer. The decoded string matches exactly,
        // so length counts no trailing zero.
        Assert.Equal(SavesAbi.BufferTooSmall, Table->Path(SavesAbi.PathSaveDir, buffer, 4, &length));
        var path = new byte[(int)length];
        fixed (byte* p = path) Assert.Equal(SavesAbi.Ok, Table->Path(SavesAbi.PathSaveDir, p, length, &length));
        Assert.Equal(Path.Combine(harness.ServerDirectory, "savegame"), Encoding.UTF8.GetString(path));
        // PathWorldFile is a known selector the fake doesn't support, whereas 99 is no selector at
        // all.
        Assert.Equal(SavesAbi.Unsupported, Table->Path(SavesAbi.PathWorldFile, buffer, 4, &length));
        Assert.Equal(SavesAbi.Argument, Table->Path(99, buffer, 4, &length));
        harness.Kill();
        // After Kill the table is still reachable, but requests report NotRunning.
        Assert.Equal(SavesAbi.NotRunning, Table->Request(SavesAbi.ReasonRequest));
    }

    [Fact]
    public void RequestWaitingForNoWorldFailsAfterItsTimeout()
    {
        // With WaitForWorldRunning set and one step taken, the request is accepted before any
        // world runs. Over 1500 steps (about 61 s at 40.8 ms), exactly one event follows: Failed,
        // flagged as a timeout.
        using var harness = new KilnHarness(new KilnHarnessOptions { WaitForWorldRunning = true });
        harness.Step();
        Assert.Equal(SavesAbi.Ok, Table->Request(SavesAbi.ReasonRequest));
        // Marks the log right after the request, so only later events count.
        var mark = WorldFake.LastSeq;
        harness.Step(1500);
        var failed = Assert.Single(EventsAfter(mark));
        Assert.Equal((SavesAbi.EvFailed, SavesAbi.FlagTimeout), (failed.Kind, failed.Flags & SavesAbi.FlagTimeout));
    }

    /// <summary>
    /// Static so the unmanaged callback, which captures nothing, can append to it; it is shared
    /// across tests.
    /// </summary>
    private static readonly List<uint> Pumped = [];

    /// <summary>
    /// UnmanagedCallersOnly with cdecl lets &amp;Pump be passed as a native function pointer; it
    /// records each drain kind.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void Pump(uint kind, void* user) => Pumped.Add(kind);

    [Fact]
    public void PumpRunsOnEachDrainAndOnTheInterval()
    {
        using var harness = new KilnHarness();
        ulong last;
        Assert.Equal(SavesAbi.Ok, Table->SetPump(1, &Pump, null, &last));
        try
        {
            harness.Step(3);
            // Three steps give one scan drain; after a request, two steps add a requests drain and
            // then a scan.
            Assert.Equal([SavesAbi.DrainScan], Pumped);
            Table->Request(SavesAbi.ReasonRequest);
            harness.Step(2);
            Assert.Equal([SavesAbi.DrainScan, SavesAbi.DrainRequests, SavesAbi.DrainScan], Pumped);
            // An interval of 4 over eight steps adds two calls, taking the count from 3 to 5.
            Table->SetPumpInterval(4);
            harness.Step(8);
            Assert.Equal(5, Pumped.Count);
        }
        finally
        {
            // Unregistering and resetting the interval keeps the static callback from firing in
            // later harnesses.
            Table->SetPump(1, null, null, null);
            Table->SetPumpInterval(0);
            Pumped.Clear();
        }
    }
}
