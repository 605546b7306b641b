namespace Kiln.TestKit;

using global::Kiln;

/// <summary>
/// A backend with no game: it records what is logged and answers each service from
/// <see cref="Tables"/>.
/// </summary>
internal class RecordingBackend : IKilnBackend
{
    public readonly List<string> Lines = [];

    /// <summary>
    /// Public and writable so a test can pretend a call comes from another thread.
    /// </summary>
    public bool TickThread = true;

    public string Version => "test";

    public bool IsTickThread => TickThread;

    public readonly Dictionary<string, nint> Tables = [];

    public bool HasFeature(string name) => false;

    // NULL is exactly what the runtime answers for a service it does not have.
    public nint Service(string name, uint minVersion) => Tables.GetValueOrDefault(name, 0);

    /// <summary>
    /// Every owner gets the same fixed handle, whatever the id.
    /// </summary>
    public ulong OwnerCreate(string id) => 777;

    public void Log(ulong owner, LogLevel level, string text)
    {
        // Locked because Log and Logged can run on different threads.
        lock (Lines)
            Lines.Add($"{level}: {text}");
    }

    public bool Logged(string part)
    {
        lock (Lines)
            return Lines.Any(l => l.Contains(part, StringComparison.Ordinal));
    }
}
