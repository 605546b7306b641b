/*
 * Keeps capability reports from several owners per name and publishes one answer row per name,
 * taken from the least available report. Report and Withdraw go through Change, which edits the
 * owner's entries under _lock, then builds a copied dictionary and swaps the volatile _rows.
 * Readers (Is, Get, All) therefore see one whole snapshot without locking. Changed is raised after
 * the lock is released, and only when a name's answer row compares unequal to the previous one. A
 * name with no reports answers with Missing's Unknown row.
 */
namespace Kiln.TestKit;

/// <summary>
/// The kiln.capabilities registry of a harness: the services reported to it, with their own reason
/// where they have one; every name with no report answers as unknown.
/// </summary>
internal sealed class OfflineCapabilities : ICapabilityRegistry
{
    private readonly object _lock = new();
    /// <summary>
    /// Holds one entry per owner under each name, because Report removes the owner's earlier entry
    /// before adding the new one.
    /// </summary>
    private readonly Dictionary<string, List<Entry>> _reports = new(StringComparer.Ordinal);
    /// <summary>
    /// Records names that were ever reported Pending; nothing shown removes a name, so its rows
    /// stay SessionDependent after the pending report is replaced or withdrawn.
    /// </summary>
    private readonly HashSet<string> _session = new(StringComparer.Ordinal);

    // The answer's value; readers take its live reference, writers replace it under the lock
    private volatile Dictionary<string, CapRow> _rows = new(StringComparer.Ordinal);

    public event Action<CapRow, CapRow>? Changed;

    public bool Is(string name) => _rows.TryGetValue(name, out CapRow row) && row.IsAvailable;
    /// <summary>
    /// An unreported name gets a freshly built Missing row, never a stored one.
    /// </summary>
    public CapRow Get(string name) => _rows.TryGetValue(name, out CapRow row) ? row : Missing(name);

    public static CapRow Missing(string name) => new(name, CapState.Unavailable, CapReason.Unknown,
        "no service or feature of this name is known in this process", "");

    public IReadOnlyList<CapRow> All =>
        _rows.Values.OrderBy(static r => r.Name, StringComparer.Ordinal).ToArray();

    public string Why(string name) => Explain(Get(name));

    /// <summary>
    /// Example: a Pending row with reason ServiceMissing and text "x" reads "n is pending
    /// (service-missing): x.". An Unknown row prints its text with no reason name.
    /// </summary>
    public static string Explain(CapRow row) => row.State switch
    {
        CapState.Available => row.Name + " is available" + (row.ReasonText.Length > 0 ? " (" + row.ReasonText + ")" : "") + ".",
        CapState.Pending => $"{row.Name} is pending ({ReasonName(row.Reason)})" +
            (row.ReasonText.Length > 0 ? ": " + row.ReasonText : "") + ".",
        _ when row.Reason == CapReason.Unknown => $"{row.Name} is unavailable: {row.ReasonText}.",
        _ => $"{row.Name} is unavailable ({ReasonName(row.Reason)})" +
            (row.ReasonText.Length > 0 ? ": " + row.ReasonText : "") + ".",
    };

    /// <summary>
    /// Reasons not listed here fall back to the lowercased enum name, for example None becomes
    /// "none".
    /// </summary>
    public static string ReasonName(CapReason reason) => reason switch
    {
        CapReason.SymbolMissing => "symbol-missing",
        CapReason.ServiceMissing => "service-missing",
        CapReason.ServiceOlder => "service-older",
        CapReason.WrongSide => "wrong-side",
        CapReason.NeedsKilnClient => "needs-kiln-client",
        _ => reason.ToString().ToLowerInvariant(),
    };

    public void Report(string owner, string name, CapState state, CapReason reason, string text, string source)
    {
        ArgumentException.ThrowIfNullOrEmpty(owner);
        ArgumentException.ThrowIfNullOrEmpty(name);
        // An Available report always has its reason reset to None before the Unknown check, so an
        // Available call passing Unknown is accepted.
        if (state == CapState.Available) reason = CapReason.None;
        else if (reason == CapReason.None) throw new ArgumentException(name + ": a row that is not available needs a reason", nameof(reason));
        if (reason == CapReason.Unknown) throw new ArgumentException("Unknown is never reported, it is the answer for a name with no row", nameof(reason));
        Change(name, list =>
        {
            list.RemoveAll(r => r.Owner == owner);
            list.Add(new Entry(owner, state, reason, text ?? "", source));
            // Runs inside Change's lock and before the row is rebuilt, so the new row already
            // carries SessionDependent.
            if (state == CapState.Pending) _session.Add(name);
        });
    }

    /// <summary>
    /// Withdrawing an owner with no entry creates an empty list and drops it again; the row stays
    /// the same, so no event fires.
    /// </summary>
    public void Withdraw(string owner, string name) =>
        Change(name, list => list.RemoveAll(r => r.Owner == owner));

    /// <summary>
    /// Builds the answer as if the owner had not reported, without changing any state.
    /// </summary>
    public CapRow GetWithout(string owner, string name)
    {
        lock (_lock)
            return _reports.TryGetValue(name, out List<Entry>? list)
                ? Row(name, list.Where(r => r.Owner != owner).ToList()) ?? Missing(name)
                : Missing(name);
    }

    /// <summary>Swaps one name's row for the answer built from its reports (none left = the miss row).</summary>
    private void Change(string name, Action<List<Entry>> edit)
    {
        CapRow old, now;
        lock (_lock)
        {
            // Reading old under the lock pairs it with now from the same write.
            old = Get(name);
            if (!_reports.TryGetValue(name, out List<Entry>? list))
                _reports[name] = list = [];
            edit(list);
            // Dropping empty lists keeps _reports limited to names that still have reports.
            if (list.Count == 0) _reports.Remove(name);
            // Copy-on-write: a reader holding the previous dictionary never sees it change.
            var next = new Dictionary<string, CapRow>(_rows, StringComparer.Ordinal);
            if (Row(name, list) is { } row) next[name] = row;
            else next.Remove(name);
            _rows = next;
            now = Get(name);
        }
        if (old != now) Changed?.Invoke(old, now);
    }

    /// <summary>The reports' answer: the least available one; null = absent.</summary>
    private CapRow? Row(string name, List<Entry> list) =>
        list.Count == 0 ? null :
        new CapRow(name, list.OrderBy(static r => Rank(r.State)).First().State,
            list.OrderBy(static r => Rank(r.State)).First().Reason,
            list.OrderBy(static r => Rank(r.State)).First().Text,
            list.OrderBy(static r => Rank(r.State)).First().Source) { SessionDependent = _session.Contains(name) };

    /// <summary>
    /// Unavailable ranks 0, Pending 1, Available 2. OrderBy is stable, so among equal ranks the
    /// earliest remaining entry wins. Example: A Available and B Pending give B's Pending row.
    /// </summary>
    internal static int Rank(CapState s) => s switch { CapState.Unavailable => 0, CapState.Pending => 1, _ => 2 };

    private sealed record Entry(string Owner, CapState State, CapReason Reason, string Text, string Source);
}
