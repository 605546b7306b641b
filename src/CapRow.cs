namespace Kiln.TestKit;

/// <summary>One report in the capability registry: the name, its state, the reason and who reported it.</summary>
internal readonly record struct CapRow(string Name, CapState State, CapReason Reason, string? ReasonText, string Source)
{
    /// <summary>Whether the capability depends on a live session.</summary>
    public bool SessionDependent { get; init; }

    /// <summary>Whether the row reports the capability available.</summary>
    public bool IsAvailable => State == CapState.Available;
}
