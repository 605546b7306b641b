namespace Kiln.TestKit;

/// <summary>Thrown when a mod the test asked for did not reach a loaded state.</summary>
public sealed class ModLoadException : Exception
{
    /// <summary>
    /// The state goes lowercase into the message, as in "(failed)".
    /// </summary>
    internal ModLoadException(string modId, ModState state, string reason)
        : base($"mod {modId} did not load ({state.ToString().ToLowerInvariant()}): {reason}")
    {
        ModId = modId;
        State = state;
        Reason = reason;
    }

    public string ModId { get; }
    public ModState State { get; }
    public string Reason { get; }
}
