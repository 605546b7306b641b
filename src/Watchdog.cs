using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace Kiln.TestKit;

/// <summary>
/// Guards the wait for one tick-thread item: past <see cref="Budget"/> it interrupts the tick
/// thread, gives the work a short moment to end, records how that went in <see cref="Stopped"/>
/// and abandons the thread, so the waiting call throws <see cref="HarnessStoppedException"/>.
/// </summary>
internal sealed class Watchdog
{
    /// <summary>How long interrupted work gets to end before the thread is abandoned.</summary>
    private static readonly TimeSpan Moment = TimeSpan.FromSeconds(1);

    public TimeSpan Budget { get; init; }

    /// <summary>What the item is, for the reason the thread is abandoned with.</summary>
    public string Subject { get; init; } = "";

    /// <summary>How the watchdog stopped the thread; null while it has not had to.</summary>
    public StopReport? Stopped { get; private set; }

    /// <summary>Run the tick thread's item.</summary>
    public void Execute(Action work) => work();

    /// <summary>Wait until the item is done, the thread is abandoned, or the budget runs out.</summary>
    public void Await(TickThread tick, WaitHandle done, WaitHandle abandoned)
    {
        if (WaitHandle.WaitAny([done, abandoned], Budget) != WaitHandle.WaitTimeout) return;
        string? stack = null;
        // Runs on the thread the interrupt reached, before any catch: its stack is where it blocked.
        void OnFirstChance(object? sender, FirstChanceExceptionEventArgs e)
        {
            if (e.Exception is ThreadInterruptedException && Thread.CurrentThread == tick.Thread)
                Interlocked.CompareExchange(ref stack, new StackTrace(1, true).ToString(), null);
        }
        AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
        bool ended;
        try
        {
            tick.Thread.Interrupt();
            ended = done.WaitOne(Moment);
        }
        finally
        {
            AppDomain.CurrentDomain.FirstChanceException -= OnFirstChance;
        }
        var reached = Volatile.Read(ref stack);
        var how = reached is null ? "not stopped: the interrupt reached nothing, because the thread never blocked in a wait, sleep or join, so it runs on"
            : ended ? "interrupted where it blocked, and its work ended"
            : "interrupted where it blocked, but its work did not end";
        Stopped = new StopReport(Subject, Budget, reached is null ? StopKind.NotStopped : StopKind.Interrupted, reached, ended, how);
        tick.Abandon($"{Subject} did not return within {Budget.TotalSeconds:0.##} s");
    }
}
