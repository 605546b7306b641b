namespace Kiln.TestKit;

/// <summary>Thrown when the harness was stopped and a call can no longer be served.</summary>
public sealed class HarnessStoppedException : Exception
{
    /// <summary>
    /// The reason is appended to a fixed prefix, so it should read as a clause.
    /// </summary>
    internal HarnessStoppedException(string reason)
        : base("the KilnHarness was stopped: " + reason)
    {
    }
}
