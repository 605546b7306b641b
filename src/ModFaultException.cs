namespace Kiln.TestKit;

/// <summary>
/// Thrown by an assertion when the mod under test (or a handler a mod registered, or any mod when the
/// harness's crash policy is throwing) faulted since its load.
/// </summary>
public sealed class ModFaultException : Exception
{
    /// <summary>
    /// A single fault becomes the message unchanged; several get a count line and one fault per
    /// line.
    /// </summary>
    internal ModFaultException(IReadOnlyList<string> faults)
        : base(faults.Count == 1 ? faults[0] : $"{faults.Count} mod faults:\n{string.Join("\n", faults)}")
        => Faults = faults;

    /// <summary>One entry per recorded fault.</summary>
    public IReadOnlyList<string> Faults { get; }
}
