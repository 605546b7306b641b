/*
 * Names two kinds of ask: a service or a feature.
 */
namespace Kiln.TestKit;

internal enum AskKind { Service, Feature }
