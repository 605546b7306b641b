namespace Kiln.TestKit;

/// <summary>One row of <see cref="Coverage.All"/>: an area, how real it is, the services it names and why.</summary>
public sealed record CoverageRow(string Area, CoverageKind Kind, IReadOnlyList<string> Capabilities, string Note);
