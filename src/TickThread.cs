namespace Kiln.TestKit;

using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using global::Kiln;

/// <summary>
/// One thread that stands in for whichever thread the host calls then — the single thread every mod
/// callback and every backend call runs on.
/// </summary>
internal sealed class TickThread
{
    private readonly TimeSpan _defaultBudget;

    private readonly object _lock = new();

    // Work for the tick thread; calls made on the tick thread itself run inline instead.
    private readonly Queue<WorkItem> _queue = new();

    private readonly ManualResetEventSlim _abandoned = new();

    private readonly Thread _thread;

    private readonly int _threadId;

    private bool _closing;

    /// <summary>
    /// Why the harness gave this thread up, once it has — <c>null</c> while it can still be asked.
    /// </summary>
    private volatile string _abandonReason;

    public TickThread(string name, TimeSpan defaultBudget)
    {
        _defaultBudget = defaultBudget;
        _thread = new Thread(Loop)
        {
            IsBackground = true,
            Name = name,
        };
        _thread.Start();
        // Captured once after start, so IsCurrent is a plain integer compare.
        _threadId = _thread.ManagedThreadId;
    }

    public Thread Thread => _thread;

    /// <summary>Whether the caller IS the tick thread — the condition <see cref="Invoke{T}"/> runs inline on.</summary>
    public bool IsCurrent => Environment.CurrentManagedThreadId == _threadId;

    /// <summary>Why the harness stopped being able to run work here, <c>null</c> while it still can.</summary>
    public string AbandonReason => _abandonReason;

    /// <summary>
    /// The watchdog the next <see cref="Invoke{T}"/> wait is guarded by.
    /// </summary>
    /// <remarks>
    /// Falls back to one with <see cref="_defaultBudget"/> when nothing set one.
    /// </remarks>
    public Watchdog Watchdog { get; set; }

    /// <summary>Run <paramref name="work"/> on the tick thread and return what it returned.</summary>
    public T Invoke<T>(Func<T> work, string subject = "a harness call")
    {
        // Inline on the tick thread: queueing the work here would wait on itself.
        if (IsCurrent)
            return work();
        // Read once into a local so the check and the exception message see the same reason.
        string abandoned = _abandonReason;
        if (abandoned is not null)
            throw new HarnessStoppedException(abandoned);
        // A watchdog set on the thread is reused for every call; otherwise each call gets its own
        // with the default budget.
        Watchdog dog = Watchdog ?? new Watchdog { Budget = _defaultBudget, Subject = subject };
        WorkItem<T> item = new(work, dog);
        lock (_lock)
        {
            // Checked under the lock, so no item can be queued after Close or Abandon has set the
            // flag.
            if (_closing)
                throw new ObjectDisposedException(nameof(KilnHarness), "the harness was disposed");
            _queue.Enqueue(item);
            // Wakes the loop, which waits on this same lock.
            Monitor.Pulse(_lock);
        }
        // Returns when the item finishes, the thread is abandoned, or the watchdog gives up,
        // whichever comes first.
        dog.Await(this, item.Done.WaitHandle, _abandoned.WaitHandle);
        // An abandoned thread fails the call even if the item did finish, so a late result never
        // looks like a success.
        if (!item.Done.IsSet || _abandonReason is not null)
        {
            throw new HarnessStoppedException(
                _abandonReason ?? "the tick thread was given up on"
            );
        }
        // Released once the item has finished, so no call leaves a wait handle to the finalizer.
        item.Done.Dispose();
        // Rethrows the work's exception with its original stack.
        return item.Result();
    }

    /// <summary>
    /// Give the thread up: release every waiter now, and stop the loop from starting any further
    /// work — already-queued items are not run.
    /// </summary>
    /// <remarks>
    /// A runaway body is not killed; it is left behind until it returns.
    /// </remarks>
    public void Abandon(string reason)
    {
        // First reason sticks: the question is which run stopped the thread, not the last word on it.
        _abandonReason ??= reason;
        // Set before taking the lock, so waiters in Invoke are freed even if the loop holds the
        // lock.
        _abandoned.Set();
        lock (_lock)
        {
            _closing = true;
            Monitor.Pulse(_lock);
        }
    }

    /// <summary>End the loop and wait (bounded) for the thread to finish; <c>true</c> when it did.</summary>
    public bool Close(TimeSpan timeout)
    {
        lock (_lock)
        {
            _closing = true;
            Monitor.Pulse(_lock);
        }
        // On the tick thread itself Join would wait on itself, so it reports true at once.
        return IsCurrent || _thread.Join(timeout);
    }

    private void Loop()
    {
        while (true)
        {
            WorkItem item;
            try
            {
                lock (_lock)
                {
                    // Once the harness gives the thread up, what is still queued must not run.
                    while (_queue.Count == 0 && !_closing)
                        Monitor.Wait(_lock);
                    // With the queue drained after closing, the loop ends; after an abandon it
                    // ends even with items still queued.
                    if (_queue.Count == 0 || _abandonReason is not null)
                        break;
                    item = _queue.Dequeue();
                }
            }
            catch (ThreadInterruptedException)
            {
                // A misfired watchdog interrupt landing on the idle wait: absorbed here, where
                // it cannot interrupt a test's assertions.
                continue;
            }
            try
            {
                // The item's own watchdog is passed in; a null one runs the work unguarded.
                RunOne(item, item.Dog);
            }
            catch (ThreadInterruptedException)
            {
                // A late watchdog interrupt for the item that just ran: its waiter was already
                // answered, so it is absorbed before it reaches the idle wait.
            }
            // Drop the reference before parking again.
            item = null;
        }
    }

    // A frame of its own, so the finally below always answers the waiter and clears what the
    // item left behind, whatever ended it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunOne(WorkItem item, Watchdog dog)
    {
        try
        {
            if (dog is null)
            {
                item.Execute();
                return;
            }
            dog.Execute(item.Execute);
        }
        finally
        {
            // Always cleared: the next item must not inherit this one's context.
            HostAccess.Current = null;
            SynchronizationContext.SetSynchronizationContext(null);
            // Set last, after the context is reset, so a released waiter sees clean thread state.
            item.Done.Set();
        }
    }

    // `Done` is the waiter's handle and `Execute` the thread's half.
    private abstract class WorkItem
    {
        public readonly ManualResetEventSlim Done;
        protected WorkItem(Watchdog dog)
        {
            Dog = dog;
            Done = new ManualResetEventSlim(false);
        }
        public Watchdog Dog { get; }
        public abstract void Execute();
    }

    private sealed class WorkItem<T> : WorkItem
    {
        private Func<T> _work;
        private T _result;
        private ExceptionDispatchInfo _error;

        public WorkItem(Func<T> work, Watchdog dog)
            : base(dog) => _work = work;

        public override void Execute()
        {
            try
            {
                // Exceptions are captured rather than thrown, so one failing item never ends the
                // loop.
                _result = _work();
            }
            catch (Exception ex)
            {
                _error = ExceptionDispatchInfo.Capture(ex);
            }
            // Dropped once run, so the item does not keep the work's closure alive.
            _work = null;
        }

        public T Result()
        {
            _error?.Throw();
            T value = _result;
            // Cleared so the item does not hold the result; a second call returns default.
            _result = default;
            return value;
        }
    }
}
