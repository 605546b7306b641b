namespace Kiln.TestKit;

/// <summary>
/// One run the harness stopped by force: what ran, against which bound.
/// </summary>
internal sealed record StopReport(string Subject, TimeSpan Budget, StopKind Kind, string Stack, bool ThreadEnded, string How);
