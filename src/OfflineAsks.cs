namespace Kiln.TestKit;

/// <summary>
/// Keeps each interface's LATEST offline answer behind a sequence number, so <see
/// cref="Since"/> answers "what did this step ask for" rather than "what is
/// pending right now".
/// </summary>
/// <remarks>
/// One (kind, name, module) slot per entry: asking the same question again moves it to the newest
/// sequence number, so a script that asks about the same query at two steps sees it at both.
/// </remarks>
internal sealed class OfflineAsks
{
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by (kind, name, module), so a repeated ask overwrites its slot rather than adding one;
    /// the dictionary never holds duplicates.
    /// </summary>
    private readonly Dictionary<(AskKind Kind, string Name, string ModId), long> _last = new();
    private long _sequence;

    /// <summary>The number the last answer got — what a step scopes its asks against.</summary>
    public long Mark()
    {
        lock (_lock) return _sequence;
    }

    public void Record(AskKind kind, string name, string modId)
    {
        // Pre-increment: the first record gets 1, so a mark of 0 taken before any ask returns
        // everything.
        lock (_lock) _last[(kind, name, modId)] = ++_sequence;
    }

    public IReadOnlyList<OfflineAsk> Since(long mark)
    {
        lock (_lock)
            return
            [
                .. _last.Where(kv => kv.Value > mark)
                    .OrderBy(kv => kv.Value)
                    .Select(kv => new OfflineAsk(kv.Key.Kind, kv.Key.Name, kv.Key.ModId, kv.Value)),
            ];
    }
}
