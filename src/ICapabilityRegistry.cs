/*
 * Declares a name-keyed registry of CapRow entries that owners report to or withdraw from; Changed
 * hands handlers two rows.
 */
namespace Kiln.TestKit;

internal interface ICapabilityRegistry
{
    bool Is(string name);
    CapRow Get(string name);
    string Why(string name);
    IReadOnlyList<CapRow> All { get; }
    event Action<CapRow, CapRow> Changed;
    void Report(string owner, string name, CapState state,
                CapReason reason, string text, string source);
    void Withdraw(string owner, string name);
    CapRow GetWithout(string owner, string name);
}
