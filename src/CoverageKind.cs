/*
 * Public enum naming real, recording-fake or unavailable coverage kinds.
 */
namespace Kiln.TestKit;

public enum CoverageKind { Real, RecordingFake, Unavailable }
