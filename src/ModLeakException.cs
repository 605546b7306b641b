namespace Kiln.TestKit;

/// <summary>Thrown when a mod's load context survives its unload and a full collection.</summary>
public sealed class ModLeakException : Exception
{
    /// <summary>
    /// The message lists the usual roots of a still-alive collectible load context so a test writer
    /// can search for them.
    /// </summary>
    internal ModLeakException(IReadOnlyList<string> modIds)
        : base("the load context of " + string.Join(", ", modIds) + " is still alive after the unload and a full collection. Something outside the mod still references its code or objects: a handler on a process-wide event (AppDomain, TaskScheduler, Console), a static of a shared assembly, a thread or timer of its own, or a test variable holding ModHandle.Instance or ModHandle.Context.")
        => ModIds = modIds;

    public IReadOnlyList<string> ModIds { get; }
}
