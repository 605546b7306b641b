using Kiln.Api;
using System.Collections.Concurrent;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Kiln.TestKit;

/// <summary>
/// Interrupted is zero, so a default StopKind is not NotStopped.
/// </summary>
internal enum StopKind { Interrupted, Aborted, NotStopped }
