namespace Kiln.TestKit;

using global::Kiln;

/// <summary>One scratch-repo mod, as the harness loads it.</summary>
/// <remarks>
/// Resolved at each use rather than captured, so a handle always reflects the harness's current
/// state of the mod.
/// </remarks>
public sealed class ModHandle
{
    private readonly KilnHarness _harness;

    internal ModHandle(KilnHarness harness, string id, string folder)
    {
        _harness = harness;
        Id = id;
        Folder = folder;
    }

    public string Id { get; }

    /// <summary>Where the harness wrote it — a mod sometimes needs its own path back.</summary>
    public string Folder { get; }

    /// <summary>
    /// Nothing is cached here; each read asks the harness again, and an unknown id reads as
    /// Missing.
    /// </summary>
    public ModState State => _harness.EntryOf(Id)?.State ?? ModState.Missing;

    public string Error => _harness.EntryOf(Id)?.Error;

    public bool IsLoaded => State == ModState.Loaded;

    /// <summary>The mod's class — null until it has one.</summary>
    public Mod Instance => _harness.LiveOf(Id).Instance;

    /// <summary>The context the host gave it.</summary>
    public ModContext Context => _harness.LiveOf(Id).ModContext;

    /// <summary>What it declared — the envelope the host recorded before running it.</summary>
    public ModInfo Info =>
        _harness.EntryOf(Id)?.Info
        ?? throw new InvalidOperationException(
            $"mod {Id} has not been read by the loader yet (the server loads its mods at the first step)"
        );

    public override string ToString() => $"{Id} ({State.ToString().ToLowerInvariant()})";
}
