namespace Kiln.TestKit;

using global::Kiln;

/// <summary>
/// One logged line, with its sequence number and the step it was logged at.
/// </summary>
public sealed record LogLine(long Sequence, ulong Step, LogLevel Level, string Source, string Text)
{
    /// <summary>The id of the mod that logged, or null when the host itself logged.</summary>
    public string ModId => Source.StartsWith("mod:", StringComparison.Ordinal) ? Source[4..] : null;

    /// <summary>
    /// Step is padded to six columns and the level to five, so lines in a dump line up.
    /// </summary>
    public override string ToString() => $"{Step,6} {Level.ToString().ToUpperInvariant(),-5} [{Source}] {Text}";
}
