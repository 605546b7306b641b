/*
 * Gives capability states, available, unavailable or pending, with reason codes.
 */
namespace Kiln.TestKit;

internal enum CapState { Unavailable, Available, Pending }

internal enum CapReason
{
    None, SymbolMissing, ServiceMissing, ServiceOlder, WrongSide,
    NeedsKilnClient, Policy, Faulted, Offline, Session, Unknown,
}
