/*
 * Three stop outcomes: interrupted, aborted, or not stopped.
 */
namespace Kiln.TestKit;

internal enum StopKind { Interrupted, Aborted, NotStopped }
