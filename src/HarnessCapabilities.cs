using System.Text.RegularExpressions;

namespace Kiln.TestKit;

/// <summary>
/// The capability surface of the host under test: what the host may offer, as the mods see it.
/// A mod reads its gates through these, so the fake must answer with the same truth the host
/// would: a gate must answer from the host's capability map, with the host's reason.
/// </summary>
/// <remarks>
/// A test normally leaves this alone, because the answers here are the ones the host reports.
/// A test that wants a gate answered against a service this kit fakes switches the name on,
/// which this class refuses for a kiln.* name with no fake behind it.
/// </remarks>
public sealed class HarnessCapabilities
{
    /// <summary>Who a test's own calls are reported as in the host's map.</summary>
    internal const string TestOwner = "test";

    /// <summary>Who the harness's own gate is reported as.</summary>
    internal const string HarnessOwner = "testkit-harness";

    /// <summary>
    /// Names of 1 to 96 characters from this set; anything else is rejected before the registry
    /// sees it.
    /// </summary>
    private static readonly Regex NamePattern =
        new("^[A-Za-z0-9._/-]{1,96}$", RegexOptions.CultureInvariant);

    private readonly HashSet<string> _overridden = new(StringComparer.Ordinal);

    /// <summary>Only the harness wires the backend; building one by hand has nothing to read.</summary>
    internal HarnessCapabilities()
    {
    }

    /// <summary>
    /// Read on every call, so the answers always come from the backend's current registry.
    /// </summary>
    private static ICapabilityRegistry Registry => KitBackend.Instance.Capabilities;

    /// <summary>Whether a name is available.</summary>
    public bool Is(string name) => Registry.Is(name);

    /// <summary>The reason text of the row a name answers from.</summary>
    public string Why(string name) => Registry.Why(name);

    /// <summary>Every capability, each with its reason text.</summary>
    public IReadOnlyList<CapabilityRow> All =>
        Registry.All.Select(r => new CapabilityRow(r.Name, r.IsAvailable, r.ReasonText)).ToArray();

    /// <summary>
    /// Switches a name available or unavailable for the rest of the run, reported as the test
    /// rather than the host, so ClearOverride withdraws it without touching the host's own report.
    /// A kiln.* name the kit does not fake cannot be switched on, and neither can a name the
    /// host already reports unavailable for a known reason.
    /// </summary>
    public void Override(string name, bool available, string? reasonText = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!NamePattern.IsMatch(name))
            throw new ArgumentException(
                $"capability name '{name}' must be 1 to 96 characters of [A-Za-z0-9._/-]", nameof(name));

        if (available)
        {
            // Only kiln.* names need a fake behind them; any other name may be switched on with no
            // table check.
            if (name.StartsWith("kiln.", StringComparison.Ordinal) && !KitBackend.Instance.HasTable(name))
                throw new InvalidOperationException(
                    $"{name} cannot be switched on: the test kit has no fake of this service, so its table stays absent " +
                    "and a mod that saw it on would fail inside it. Unfaked services stay unavailable (reason offline).");
            // The row is read without the test's own report, so an earlier override by this test
            // cannot mask a host report of unavailable.
            var row = Registry.GetWithout(TestOwner, name);
            // An unavailable row with an unknown reason may still be switched on; only a known
            // reason blocks it.
            if (row.Reason != CapReason.Unknown && !row.IsAvailable)
                throw new InvalidOperationException(
                    $"{name} cannot be switched on: {OfflineCapabilities.Explain(row)} The worst report wins.");
            Registry.Report(TestOwner, name, CapState.Available, CapReason.None,
                reasonText ?? "switched on by the test", TestOwner);
        }
        else
        {
            // Switching off is never refused, and is reported with the policy reason.
            Registry.Report(TestOwner, name, CapState.Unavailable, CapReason.Policy,
                reasonText ?? "switched off by the test", TestOwner);
        }
        // A name is recorded only after its report succeeds, so a refused switch leaves nothing
        // for Clear to withdraw.
        lock (_overridden) _overridden.Add(name);
    }

    /// <summary>Withdraws a test override, leaving the host's own report standing.</summary>
    public void ClearOverride(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        Registry.Withdraw(TestOwner, name);
        // Removal from an empty set or of an unknown name is a no-op.
        lock (_overridden) _overridden.Remove(name);
    }

    /// <summary>Withdraws every test override, so the next test is not answered by this one's.</summary>
    internal void Clear()
    {
        string[] owned;
        lock (_overridden)
        {
            // The names are copied and the set emptied under the lock, and the registry is called
            // outside it, so a registry call never runs while the lock is held.
            owned = _overridden.ToArray();
            _overridden.Clear();
        }
        // Withdraw runs only as the test owner, so host rows and the harness gate stay as
        // reported.
        foreach (var name in owned) Registry.Withdraw(TestOwner, name);
    }
}

/// <summary>One capability as a test sees it: the name, whether it is available, and why not.</summary>
/// <param name="Name">The capability's name.</param>
/// <param name="Available">Whether a mod's gate on it would pass.</param>
/// <param name="ReasonText">The human reason text of the row.</param>
public readonly record struct CapabilityRow(string Name, bool Available, string? ReasonText);
